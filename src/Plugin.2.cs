/*
 * Part pairs a mesh with material indices. Sounds holds static Sound slots, and Frost supplies the
 * looping clip used by the frost overlay.
 */
using UnityEngine;

namespace Wendigo;

internal struct Part
{
    public Mesh Mesh;
    public int[] MatIds;
}

internal static class Sounds
{
    public static Sound Wind;
    public static Sound Step;
    public static Sound Growl;
    public static Sound Bite;
    public static Sound Freeze;
    public static Sound Crack;
    public static Sound Shatter;
    public static Sound Frost;
    public static Sound Hurt;
    public static Sound Death;
    public static Sound Stun;
}
