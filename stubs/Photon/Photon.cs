// Stand-in for Photon (Photon.Pun, Photon.Realtime). There is one process: an RPC to All or to
// the MasterClient calls the named [PunRPC] method on its object, with the local player as sender;
// one to Others sends nothing.
using System;
using System.Collections.Generic;
using System.Reflection;
using StandIn;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Realtime.Player Sender;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Realtime.Player Owner;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others) return;
            var info = new PhotonMessageInfo { Sender = Host.LocalPlayer };
            foreach (var c in gameObject.components.ToArray())
            {
                var m = c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null || m.GetCustomAttribute<PunRPC>() == null) continue;
                var args = new List<object>(parameters);
                if (m.GetParameters().Length > args.Count) args.Add(info);
                m.Invoke(c, args.ToArray());
            }
        }
    }
}
