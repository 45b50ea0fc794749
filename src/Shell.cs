/*
 * Make builds the enemy's object tree under Plugin.Holder: the root with its EnemyParent, an
 * "Enable" branch of Controller (enemy, health, spawn and stun states, nav agent, PhotonView and a
 * Vision child), Rigidbody on the Enemy layer with its capsule, and Visuals, plus a "Particles"
 * branch with two particle systems. Body and ParticleColors then tune that capsule and those
 * particles through private fields that only Make fills, so a Shell must come from Make.
 */
using Photon.Pun;
using UnityEngine;

namespace Wendigo;

/// <summary>
/// The enemy's shell as the game expects it, parked under Plugin.Holder: the root (EnemyParent)
/// with "Enable" (Controller, Rigidbody, Visuals) and "Particles".
/// </summary>
internal class Shell
{
    internal GameObject Prefab;
    internal EnemyParent Parent;
    internal Enemy Enemy;
    internal EnemyHealth Health;
    internal EnemyRigidbody Erb;
    internal Transform Controller, Rigidbody, Visuals, VisionT;
    private CapsuleCollider body;
    private Transform particles;

    internal static Shell Make(string name)
    {
        var s = new Shell { Prefab = new GameObject(name) };
        s.Prefab.transform.SetParent(Plugin.Holder.transform, false);
        s.Parent = s.Prefab.AddComponent<EnemyParent>();
        s.Parent.enemyName = name;
        // The setting counts from 1 and the enum from 0, so a setting of 2 becomes index 1; the
        // cast checks no range.
        s.Parent.difficulty = (EnemyParent.Difficulty)(Plugin.CfgDifficulty.Value - 1);
        var enable = Child(s.Prefab.transform, "Enable");

        s.Controller = Child(enable, "Controller");
        var c = s.Controller.gameObject;
        s.Enemy = c.AddComponent<Enemy>();
        s.Health = c.AddComponent<EnemyHealth>();
        c.AddComponent<EnemyStateSpawn>();
        c.AddComponent<EnemyStateStunned>();
        c.AddComponent<EnemyNavMeshAgent>();
        c.AddComponent<PhotonView>();
        s.VisionT = Child(s.Controller, "Vision");

        s.Rigidbody = Child(enable, "Rigidbody");
        var r = s.Rigidbody.gameObject;
        r.layer = LayerMask.NameToLayer("Enemy");
        s.Erb = r.AddComponent<EnemyRigidbody>();
        s.Erb.rb = r.AddComponent<Rigidbody>();
        s.Erb.physGrabObject = r.AddComponent<PhysGrabObject>();
        s.body = r.AddComponent<CapsuleCollider>();

        s.Visuals = Child(enable, "Visuals");
        s.particles = Child(s.Prefab.transform, "Particles");
        Child(s.particles, "Frost").gameObject.AddComponent<ParticleSystem>();
        Child(s.particles, "Bits").gameObject.AddComponent<ParticleSystem>();
        return s;
    }

    private static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        return t;
    }

    /// The body's collider: a capsule of that radius and height, its centre moved forward and up.
    internal void Body(float radius, float forward, float height, float up)
    {
        body.radius = radius;
        body.height = height;
        // A capsule added this way runs along local Y, so up moves its centre vertically and
        // forward moves it along local Z.
        body.center = new Vector3(0f, up, forward);
    }

    /// The death particles take colours between a and b.
    internal void ParticleColors(Color a, Color b)
    {
        foreach (var ps in particles.GetComponentsInChildren<ParticleSystem>(true))
        {
            // main is a copy of a module handle, yet setting startColor on it writes through to
            // the system; the true above also reaches inactive systems.
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        }
    }
}
