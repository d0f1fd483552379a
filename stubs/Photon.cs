// Stand-in for Photon PUN, the game's networking: one machine's view of a room. The host sets
// who is in the room and who is master; an RPC that this machine would not run waits in a list
// until the host delivers it as the other machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender)
        {
            Sender = sender;
        }

        public Player Sender { get; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<Action> Waiting = new List<Action>();

        public static bool InRoom { get; set; }
        public static Player LocalPlayer { get; set; } = new Player(1);
        public static Player MasterClient { get; set; } = LocalPlayer;
        public static bool IsMasterClient => LocalPlayer == MasterClient;

        /// <summary>RPCs that another machine should run, each still carrying its sender.</summary>
        public static int WaitingRpcCount => Waiting.Count;

        /// <summary>Runs the waiting RPCs here, as the machine they were sent to.</summary>
        public static void DeliverWaiting()
        {
            var calls = Waiting.ToArray();
            Waiting.Clear();
            foreach (var call in calls) call();
        }

        internal static void Wait(Action call) => Waiting.Add(call);
    }

    public class PhotonView : MonoBehaviour
    {
        public Player Owner;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            var sender = PhotonNetwork.LocalPlayer;
            if (target == RpcTarget.All || PhotonNetwork.IsMasterClient)
            {
                Run(methodName, parameters, sender);
                return;
            }
            PhotonNetwork.Wait(() => Run(methodName, parameters, sender));
        }

        // Runs the named [PunRPC] method on this object's behaviours, with the info as its last argument.
        private void Run(string methodName, object[] parameters, Player sender)
        {
            if (this == null) return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                var method = behaviour.GetType().GetMethods(flags)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true));
                if (method == null) continue;
                var args = parameters.ToList();
                if (method.GetParameters().Length == args.Count + 1) args.Add(new PhotonMessageInfo(sender));
                StubScene.Invoke(method, behaviour, args.ToArray());
            }
        }
    }
}
