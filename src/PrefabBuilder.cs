/*
 * Builds the Wendigo enemy prefab: it configures spawn timing, health and body motion on a shell,
 * loads embedded meshes into a model under the visuals, adds an eye light on the head joint and a
 * wind sound source, then attaches the AI and impact components. Sounds are prepared first, and a
 * failure there only logs a warning. The built ice part is exposed through a static field.
 * IceBlock turns fast physics objects hitting its trigger into hits reported to the AI for one
 * victim id.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Wendigo
{
    static class PrefabBuilder
    {
        /// <summary>
        /// These indices follow the order of the Kit.Materials array set in Build, so reordering
        /// that array changes which material each constant names.
        /// </summary>
        internal const int M_SKIN = 0, M_BONE = 1, M_DARK = 2, M_EYE = 3, M_FUR = 4, M_ICE = 5;
        internal static Part IcePart;

        public static GameObject Build()
        {
            var s = Shell.Make("Wendigo");
            CollectSounds();
            s.Parent.SpawnedTimeMin = 240;
            s.Parent.SpawnedTimeMax = 360;
            s.Parent.DespawnedTimeMin = 60;
            s.Parent.DespawnedTimeMax = 120;
            s.Enemy.Type = EnemyType.Heavy;
            s.Health.health = Plugin.CfgHealth.Value;
            s.Health.objectHurtStun = false;
            s.Erb.grabStun = false;
            s.Erb.positionSpeedIdle = 5f;      s.Erb.positionSpeedChase = 5f;
            s.Erb.distanceWarpIdle = 1.5f;     s.Erb.distanceWarpChase = 1.5f;
            s.Erb.rotationSpeedIdle = 0.6f;    s.Erb.rotationSpeedChase = 0.6f;
            s.Body(0.26f, 0f, 1.85f, 1.05f);
            s.ParticleColors(new Color(0.75f, 0.88f, 1f), new Color(0.35f, 0.3f, 0.28f));

            var parts = Kit.LoadMeshes(Resource.Embedded("Wendigo.wendigo.mesh"));
            // Array order must stay in step with the M_ constants: Skin at 0 through Ice at 5.
            Kit.Materials = new Material[]{
                Kit.Mat("Skin", .4f, 0, Color.black, 1f),
                Kit.Mat("Bone", .55f, 0, Color.black, 1f),
                Kit.Mat("Dark", .5f, 0, Color.black, 1f),
                Kit.Mat("Eye", .8f, 0, new Color(2.4f, 3.4f, 4f), 1f),
                Kit.Mat("Fur", .05f, 0, Color.black, 1f),
                Kit.Mat("Ice", .95f, 0, new Color(.25f, .32f, .38f), .6f) };

            var model = new GameObject("WendigoModel").transform;
            model.SetParent(s.Visuals, false);
            model.localPosition = new Vector3(0, -.5f, 0);
            var built = new Dictionary<string, Part>();
            var joints = Kit.Build(model, parts, built);
            // Indexing throws if the mesh file has no part named "ice"; the lookup for "head"
            // below behaves the same way.
            IcePart = built["ice"];
            s.Health.meshParent = model;

            // The vision transform is optional on the shell, so it is only repositioned when
            // present.
            if (s.VisionT)
            {
                s.VisionT.localPosition = new Vector3(0, 1.45f, .2f);
                s.VisionT.localRotation = Quaternion.identity;
            }

            var le = new GameObject("EyeLight");
            le.transform.SetParent(joints["head"], false);
            le.transform.localPosition = new Vector3(0, .02f, .18f);
            var el = le.AddComponent<Light>();
            el.type = LightType.Point;
            el.color = new Color(.6f, .85f, 1f);
            el.range = 3.5f;
            el.intensity = 1.2f;
            el.shadows = LightShadows.None;

            Snd.Source(model, "Wendigo Wind", 2f, 16f);
            s.Controller.gameObject.AddComponent<WendigoAI>();
            s.Rigidbody.gameObject.AddComponent<HeavyImpact>();
            return s.Prefab;
        }

        /// <summary>
        /// Snd.Make calls run in sequence, so an exception keeps the sounds already assigned and
        /// skips the rest.
        /// </summary>
        static void CollectSounds()
        {
            try
            {
                Sounds.Wind = Snd.Make("Wind", .5f, 1f, 0f, "wind");
                Sounds.Step = Snd.Make("Step", .5f, 1f, .15f, "step_1", "step_2", "step_3");
                Sounds.Growl = Snd.Make("Growl", .8f, 1f, .1f, "growl_1", "growl_2");
                Sounds.Bite = Snd.Make("Bite", 1f, 1f, .08f, "bite");
                Sounds.Freeze = Snd.Make("Freeze", .9f, 1f, .05f, "freeze");
                Sounds.Crack = Snd.Make("Crack", 1f, 1f, .1f, "crack");
                Sounds.Shatter = Snd.Make("Shatter", 1f, 1f, .05f, "shatter");
                Sounds.Frost = Snd.Make("Frost", .6f, 0f, 0f, "frost");
                Sounds.Hurt = Snd.Make("Hurt", .9f, 1f, .1f, "hurt");
                Sounds.Death = Snd.Make("Death", 1f, 1f, 0f, "death");
                Sounds.Stun = Snd.Make("Stun", .9f, 1f, .05f, "stun");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Could not prepare sounds: " + e.Message); }
        }
    }

    public class IceBlock : MonoBehaviour
    {
        internal WendigoAI ai;
        internal int victimId;
        readonly Dictionary<Rigidbody, float> last = new Dictionary<Rigidbody, float>();

        void OnTriggerEnter(Collider c)
        {
            // Only the host or a singleplayer game evaluates hits, so IceHit is raised once rather
            // than on every client.
            if (!ai || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            var rb = c.attachedRigidbody;
            // Only non-kinematic, grabbable bodies count, and players or tumbling players are
            // excluded next.
            if (!rb || rb.isKinematic || !rb.GetComponent<PhysGrabObject>()) return;
            if (rb.GetComponent<PlayerAvatar>() || rb.GetComponentInParent<PlayerTumble>()) return;
            if (rb.linearVelocity.magnitude < Plugin.CfgIceHitSpeed.Value) return;
            // Per-body cooldown of 0.4 s: a hit at 10.0 s blocks one at 10.3 s, but one at 10.5 s
            // counts and resets the timer.
            if (last.TryGetValue(rb, out var t) && Time.time - t < .4f) return;
            last[rb] = Time.time;
            ai.IceHit(victimId);
        }
    }
}
