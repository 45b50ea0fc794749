using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Wendigo;

/// <summary>
/// Receives the striking PhysGrabObject, its speed and the contact point.
/// </summary>
internal interface IHeavyHit
{
    void HeavyHit(PhysGrabObject by, float speed, Vector3 point);
}
