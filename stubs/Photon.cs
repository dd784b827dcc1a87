// Stand-in for Photon (PUN and Realtime) with one client: what this client sends to others is recorded in PhotonNetwork.Sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        // An event arriving at this client, from the room or from itself.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    public static class PhotonNetwork
    {
        public static int LocalActorNr = 1;
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static readonly List<string> Sent = new List<string>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            Sent.Add("event " + eventCode + " " + Describe(eventContent));
            // Receivers All reaches this client's listeners inside this call, unlike PUN, where
            // the server echoes the event back later.
            if (raiseEventOptions != null && raiseEventOptions.Receivers == ReceiverGroup.All)
                NetworkingClient.OnEvent(new EventData { Code = eventCode, CustomData = eventContent });
            return true;
        }

        // A prefab is the game's type of that name on an object with a view owned by this client.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(prefabName);
            go.transform.SetPositionAndRotation(position, rotation);
            go.AddComponent<PhotonView>();
            // No prefab is loaded as in PUN; a name that matches no type here throws.
            go.AddComponent(typeof(PhotonNetwork).Assembly.GetType(prefabName, true));
            Sent.Add("instantiate " + prefabName);
            return go;
        }

        public static void Destroy(GameObject targetGo)
        {
            Sent.Add("destroy " + targetGo.name);
            UnityEngine.Object.Destroy(targetGo);
        }

        internal static string Describe(object o) =>
            o is IDictionary d ? "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => k + ":" + Describe(d[k]))) + "}"
            : o is Component c ? c.name : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; } = PhotonNetwork.LocalActorNr;
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalActorNr;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add("rpc " + methodName + " " + target + " on " + name + " (" + string.Join(", ", parameters.Select(PhotonNetwork.Describe)) + ")");
            // This client is part of All.
            if (target == RpcTarget.Others) return;
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // Unlike PUN, the method needs no PunRPC attribute; only the first component with
                // a method of that name and argument count runs.
                if (m != null && m.GetParameters().Length == parameters.Length) { m.Invoke(c, parameters); return; }
            }
        }
    }
}
