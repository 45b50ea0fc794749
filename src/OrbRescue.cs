using UnityEngine;

namespace Wendigo;

/// <summary>
/// Keeps the orb a dead enemy drops from being lost: on the master, for a few seconds after the
/// death, an orb that falls below the floor where the body died is put back there.
/// </summary>
public class OrbRescue : MonoBehaviour
{
    private const float Watch = 5f;
    private Enemy enemy;
    private Vector3 spot;
    private float until = -1f;

    /// Once per enemy, on its parent, which stays active after the despawn.
    internal static void Attach(Enemy enemy)
    {
        var parent = enemy ? enemy.GetComponentInParent<EnemyParent>(true) : null;
        var health = enemy ? enemy.GetComponent<EnemyHealth>() : null;
        if (!parent || !health || parent.GetComponent<OrbRescue>()) return;
        var rescue = parent.gameObject.AddComponent<OrbRescue>();
        rescue.enemy = enemy;
        health.onDeath.AddListener(rescue.OnDeath);
    }

    private void OnDeath()
    {
        spot = enemy.transform.position;
        until = Time.time + Watch;
    }

    private void Update()
    {
        if (Time.time > until || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        foreach (var orb in FindObjectsOfType<EnemyValuable>())
        {
            if (orb.transform.position.y > spot.y - 1f) continue;
            orb.transform.position = spot + Vector3.up * 0.5f;
            var rb = orb.GetComponent<Rigidbody>();
            if (rb) rb.linearVelocity = Vector3.zero;
            Plugin.Log.LogInfo("[Wendigo] Orb fell out of the level: put back.");
        }
    }
}
