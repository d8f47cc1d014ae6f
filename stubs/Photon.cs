// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime), the game's networking: every peer is this
// process, so an RPC calls the method of that name on the components of the view's GameObject here.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; set; }

        public string UserId { get; set; } = string.Empty;

        public string NickName { get; set; } = string.Empty;

        public bool IsMasterClient { get; set; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget
    {
        All
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }

        public static bool IsMasterClient { get; set; }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public Player? Owner { get; set; }

        public int OwnerActorNr => Owner?.ActorNumber ?? 0;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (var component in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                method?.Invoke(component, parameters);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
