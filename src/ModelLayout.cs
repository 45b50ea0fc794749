/*
 * Describes the creature's body as three arrays kept in step by index: Parts names each piece,
 * Parents names the piece it hangs from, and Pivots gives its point.
 */
using UnityEngine;

namespace Wendigo
{
    internal static class ModelLayout
    {
        /// <summary>
        /// Seventeen entries, and a name's index here is its index in Parents and Pivots, so
        /// adding, removing or reordering a part means editing all three arrays together.
        /// </summary>
        public static readonly string[] Parts = new[] {
            "pelvis", "torso", "head", "jaw",
            "upperarm_l", "forearm_l", "hand_l", "upperarm_r", "forearm_r", "hand_r",
            "thigh_l", "shin_l", "meta_l", "thigh_r", "shin_r", "meta_r", "ice",
        };
        /// <summary>
        /// Each entry is a name from Parts, or empty for no parent (pelvis at 0, ice at 16). Every
        /// parent comes before its child in this order, e.g. forearm_l (5) hangs from upperarm_l
        /// (4).
        /// </summary>
        public static readonly string[] Parents = new[] {
            "", "pelvis", "torso", "head", "torso",
            "upperarm_l", "forearm_l", "torso", "upperarm_r", "forearm_r",
            "pelvis", "thigh_l", "shin_l", "pelvis", "thigh_r", "shin_r", "",
        };
        /// <summary>
        /// Left-side parts have negative x and are mirrored on the right, e.g. upperarm_l at -0.23
        /// and upperarm_r at 0.23. The ice shell sits at the origin.
        /// </summary>
        public static readonly Vector3[] Pivots = new[] {
            new Vector3(0, 1.10f, 0), new Vector3(0, 1.16f, 0), new Vector3(0, 1.98f, 0.06f),
            new Vector3(0, 1.95f, 0.14f),
            new Vector3(-0.23f, 1.82f, 0), new Vector3(-0.25f, 1.40f, 0), new Vector3(-0.26f, 0.98f, 0),
            new Vector3(0.23f, 1.82f, 0), new Vector3(0.25f, 1.40f, 0), new Vector3(0.26f, 0.98f, 0),
            new Vector3(-0.12f, 1.07f, 0), new Vector3(-0.13f, 0.68f, 0.10f), new Vector3(-0.13f, 0.33f, -0.13f),
            new Vector3(0.12f, 1.07f, 0), new Vector3(0.13f, 0.68f, 0.10f), new Vector3(0.13f, 0.33f, -0.13f),
            new Vector3(0, 0, 0),
        };
        // The ice shell has no parent bone.
        public static readonly string[] Detached = new[] { "ice" };
    }
}
