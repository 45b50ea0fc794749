/*
 * Lets a type react when a grabbed physics object hits it hard.
 */
using UnityEngine;

namespace Wendigo;

internal interface IHeavyHit
{
    void HeavyHit(PhysGrabObject by, float speed, Vector3 point);
}
