using System.Collections.Generic;
using UnityEngine;

namespace Wendigo;

/// <summary>
/// Small helpers over the game's API: who decides, the players, and a few maths shortcuts.
/// </summary>
internal static class U
{
    /// This client decides: master or singleplayer.
    internal static bool Master => SemiFunc.IsMasterClientOrSingleplayer();
    internal static bool MP => SemiFunc.IsMultiplayer();
    internal static List<PlayerAvatar> Players() => SemiFunc.PlayerGetList();
    internal static bool Valid(PlayerAvatar p) => p && !p.isDisabled;
    internal static int Id(PlayerAvatar p) => p && p.photonView ? p.photonView.ViewID : -1;

    internal static PlayerAvatar Find(int id)
    {
        if (id < 0) return null;
        foreach (var p in Players()) if (Id(p) == id) return p;
        return null;
    }

    /// The centre of the player's body, where the senses aim.
    internal static Vector3 Body(PlayerAvatar p) => p.transform.position + Vector3.up;
    internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    /// Eases current toward target the same way at any frame rate.
    internal static float Damp(float current, float target, float speed, float dt) =>
        Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * dt));

    /// 0 up to a, 1 from b, a smooth step between.
    internal static float Smooth(float a, float b, float x)
    {
        var t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    /// The bite's damage through the game's player health.
    internal static void Hurt(PlayerAvatar p, int damage, Enemy enemy) => p.playerHealth.Hurt(damage, false);

    /// The game's camera shake, felt by the local player near the position.
    internal static void Shake(Vector3 position, float strength, float time, float minDistance, float maxDistance)
    {
        if (GameDirector.instance && GameDirector.instance.CameraShake)
            GameDirector.instance.CameraShake.ShakeDistance(strength, minDistance, maxDistance, position, time);
    }

    /// Every player holding the object lets go; returns the first of them, or null.
    internal static PlayerAvatar BreakGrabs(PhysGrabObject o)
    {
        PlayerAvatar first = null;
        foreach (var g in o.playerGrabbing.ToArray())
        {
            if (!g) continue;
            if (!first) first = g.playerAvatar;
            g.ReleaseObject();
        }
        return first;
    }
}
