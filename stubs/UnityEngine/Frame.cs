// Stand-in for the Unity engine's clock and keyboard (UnityEngine.Time, Input, KeyCode), driven
// by the host controls of StandIn.Host: one call runs one frame.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, Space, Return, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}

namespace StandIn
{
    /// The host's controls, used by the example and the tests: frames, keys and a clean scene.
    public static partial class Host
    {
        private static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();

        /// The key counts as pressed during the next frame.
        public static void Press(KeyCode key) => next.Add(key);

        /// One frame: the clock, Start for new behaviours, FixedUpdate and physics, Update,
        /// LateUpdate, then the destroys.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(next);
            next.Clear();
            foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Scene.Send(b, "Start"); }
            Broadcast("FixedUpdate");
            Physics.Step(dt);
            Broadcast("Update");
            Broadcast("LateUpdate");
            Scene.EndOfFrame();
        }

        /// Runs frames for the given game time.
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (var t = 0f; t < seconds; t += dt) Frame(dt);
        }

        private static List<MonoBehaviour> Live()
        {
            var all = new List<MonoBehaviour>();
            foreach (var go in Scene.Objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour m && m.awoken) all.Add(m);
            return all;
        }

        private static void Broadcast(string message)
        {
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Scene.Send(b, message);
        }

        /// A fresh scene: every object destroyed, no key pressed, the game's state reset. The clock
        /// goes on, as it does across scenes.
        public static void Clear()
        {
            Scene.Clear();
            Physics.Reset();
            next.Clear();
            Input.Down.Clear();
            ResetGame();
        }

        static partial void ResetGame();
    }
}
