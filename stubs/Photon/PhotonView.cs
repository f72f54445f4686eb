// Stand-in for Photon PUN's Photon.Pun (PhotonView, PunRPC, RpcTarget): no networking, it prints what
// would be sent to the others and runs RPCs meant for this client at once.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        private static int nextId = 1;
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        [NonSerialized] private int viewId;

        // Each view gets its own id on first use, as the network would give it on instantiation.
        public int ViewID
        {
            get
            {
                if (viewId == 0) { viewId = nextId++; views[viewId] = this; }
                return viewId;
            }
            set { viewId = value; views[value] = this; }
        }

        public static PhotonView Find(int viewID)
        {
            return views.TryGetValue(viewID, out var v) && v != null ? v : null;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters = parameters ?? new object[0];
            // Others only goes out; All goes out to the others too, and runs here.
            bool others = target == RpcTarget.Others || target == RpcTarget.OthersBuffered;
            if (others || target == RpcTarget.All || target == RpcTarget.AllBuffered)
                Console.WriteLine($"[photon] RPC {methodName}({string.Join(", ", parameters)}) to {(others ? "others" : "all")}");
            if (others) return;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null && m.GetCustomAttribute<PunRPC>() != null) m.Invoke(mb, parameters);
            }
        }
    }
}
