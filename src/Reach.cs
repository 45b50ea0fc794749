using UnityEngine;

namespace Wendigo;

/// <summary>
/// Lines of sight and strike through the level's geometry; players, grabbable objects and
/// enemies never block them.
/// </summary>
internal static class Reach
{
    private static int Mask =>
        SemiFunc.LayerMaskGetVisionObstruct().value & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

    internal static bool Solid(Vector3 a, Vector3 b) => Physics.Linecast(a, b, Mask);

    internal static bool Sees(Vector3 from, PlayerAvatar p) => !Solid(from, U.Body(p));

    internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range)
    {
        var body = U.Body(p);
        return Vector3.Distance(from, body) <= range && !Solid(from, body);
    }
}
