using UnityEngine;

namespace Wendigo;

/// <summary>
/// On the enemy's body: a grabbable object heavy and fast enough hitting it is reported to the ai.
/// Plugin copies the thresholds from the settings; only the master judges hits.
/// </summary>
public class HeavyImpact : MonoBehaviour
{
    internal static float MinMass, MinSpeed;
    internal IHeavyHit ai;

    private void OnCollisionEnter(Collision c)
    {
        if (ai == null || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        var rb = c.rigidbody;
        if (!rb || rb.isKinematic || rb.GetComponent<PlayerAvatar>() || rb.GetComponentInParent<PlayerTumble>()) return;
        var item = rb.GetComponent<PhysGrabObject>();
        var speed = c.relativeVelocity.magnitude;
        if (!item || rb.mass < MinMass || speed < MinSpeed) return;
        ai.HeavyHit(item, speed, c.GetContact(0).point);
    }
}
