/*
 * Handles pings made in ghost mode and shares ghost state over Photon. The DoPing prefix takes a
 * hit under the cursor, or screen center on gamepad, records the point's owner actor, broadcasts
 * it as a custom event and sends ReceivePoint_Rpc through the view of the character nearest the
 * hit. The ReceivePoint_Rpc prefix looks the owner up by exact point and swaps the pinger's
 * character to that ghost for the call; its finalizer swaps it back. Two postfixes on PointPing.Go
 * turn the marker toward the surface and clear the point animation for ghosts. Per-actor ghost
 * state, frozen yaw and view pose live in static dictionaries.
 */
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace SoulOut
{
    [HarmonyPatch(typeof(PointPinger), "DoPing")]
    public static class Patch_PingOffsetFromGhost
    {
        /// <summary>
        /// When false, the DoPing prefix always lets the original run.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Custom Photon event codes; every payload built in this class is a byte-keyed dictionary
        /// with PingOwnerMagic at key 0.
        /// </summary>
        public const byte PingOwnerEventCode = 161;
        public const byte FreezeYawEventCode = 162;
        public const byte ViewYawEventCode = 163;
        public const byte GhostStateEventCode = 164;
        internal const int PingOwnerMagic = 0x534F4F55;

        static readonly Dictionary<int, float> _frozenYaw = new Dictionary<int, float>();
        /// <summary>
        /// Only key presence matters here; the stored bool is never read, and removal is how ghost
        /// state is cleared.
        /// </summary>
        static readonly Dictionary<int, bool> _ghostActive = new Dictionary<int, bool>();
        static readonly Dictionary<int, ViewPose> _viewPose = new Dictionary<int, ViewPose>();
        /// <summary>
        /// Keyed by the exact hit point: Dictionary uses Vector3.Equals, which compares components
        /// exactly, so only an identical point finds its owner.
        /// </summary>
        static readonly Dictionary<Vector3, int> _pingOwnerMap = new Dictionary<Vector3, int>();
        /// <summary>
        /// These reflection lookups yield null if the named field does not exist; each use below
        /// checks for null first.
        /// </summary>
        internal static readonly FieldInfo LastPingedField = typeof(PointPinger)
            .GetField("_timeLastPinged", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static readonly FieldInfo PingerCharacterField = typeof(PointPinger)
            .GetField("character", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        static readonly FieldInfo _photonViewField = typeof(PointPinger)
            .GetField("photonView", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Filled by the first call that finds a matching RaiseEvent overload and reused
        /// afterwards; while it stays null every call repeats the search.
        /// </summary>
        static MethodInfo _raiseEventMethod;
        static object _raiseEventOptionsAll;
        static object _sendOptionsReliable;

        /// <summary>
        /// Finds PhotonNetwork.RaiseEvent by reflection as the first public static overload with
        /// four parameters whose first is a byte, builds receiver options of the third parameter's
        /// type with Receivers set to All, and reads the static SendReliable value from the fourth
        /// parameter's type. Any exception is swallowed, so a failed send is silent.
        /// </summary>
        internal static void RaisePingOwnerEvent(byte eventCode, object evData)
        {
            try
            {
                if (_raiseEventMethod == null)
                {
                    foreach (var m in typeof(PhotonNetwork).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (m.Name != "RaiseEvent") continue;
                        var ps = m.GetParameters();
                        if (ps.Length == 4 && ps[0].ParameterType == typeof(byte))
                        {
                            _raiseEventMethod = m;
                            var optsType = ps[2].ParameterType;
                            var sendType = ps[3].ParameterType;
                            _raiseEventOptionsAll = System.Activator.CreateInstance(optsType);
                            var rcv = optsType.GetProperty("Receivers", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                            if (rcv != null)
                            {
                                // ReceiverGroup is looked up in the assembly that defines the
                                // options type; if it is absent the options keep their default
                                // receivers.
                                var rcvType = optsType.Assembly.GetType("Photon.Realtime.ReceiverGroup");
                                if (rcvType != null) rcv.SetValue(_raiseEventOptionsAll, System.Enum.Parse(rcvType, "All"), null);
                            }
                            _sendOptionsReliable = sendType.GetField("SendReliable", BindingFlags.Public | BindingFlags.Static).GetValue(null);
                            break;
                        }
                    }
                    if (_raiseEventMethod == null) return;
                }
                _raiseEventMethod.Invoke(null, new object[] { eventCode, evData, _raiseEventOptionsAll, _sendOptionsReliable });
            }
            catch { }
        }

        /// <summary>
        /// Key 1 holds the ping point and key 2 the owning actor number.
        /// </summary>
        static object MakeOwnerEventData(Vector3 point, int ownerActor)
        {
            var h = new Dictionary<byte, object>();
            h[0] = PingOwnerMagic;
            h[1] = point;
            h[2] = ownerActor;
            return h;
        }

        internal static bool IsGhostActive(int actorNr) { return _ghostActive.ContainsKey(actorNr); }
        internal static void SetGhostActive(int actorNr) { _ghostActive[actorNr] = true; }
        internal static void ClearGhostActive(int actorNr) { _ghostActive.Remove(actorNr); }

        internal static bool TryGetFrozenYaw(int actorNr, out float yaw) { return _frozenYaw.TryGetValue(actorNr, out yaw); }
        internal static void SetFrozenYaw(int actorNr, float yaw) { _frozenYaw[actorNr] = yaw; }
        internal static void ClearFrozenYaw(int actorNr) { _frozenYaw.Remove(actorNr); }

        /// <summary>
        /// Pitch is stored in signed degrees as produced by BroadcastViewYaw.
        /// </summary>
        struct ViewPose { public float Yaw; public float Pitch; }

        /// <summary>
        /// On a miss both outputs are zero and false is returned.
        /// </summary>
        internal static bool TryGetViewPose(int actorNr, out float yaw, out float pitch)
        {
            ViewPose v;
            if (_viewPose.TryGetValue(actorNr, out v)) { yaw = v.Yaw; pitch = v.Pitch; return true; }
            yaw = 0f; pitch = 0f; return false;
        }

        internal static void SetViewPose(int actorNr, float yaw, float pitch) { _viewPose[actorNr] = new ViewPose { Yaw = yaw, Pitch = pitch }; }
        internal static void ClearViewPose(int actorNr) { _viewPose.Remove(actorNr); }

        /// <summary>
        /// Stores the yaw locally before broadcasting, so the sender holds the same value it sends.
        /// Yaw comes from the main camera, or from the rig when there is no main camera; actor
        /// numbers of zero or below are skipped.
        /// </summary>
        internal static void BroadcastFreezeYaw(Character self)
        {
            try
            {
                if (self == null || self.photonView == null) return;
                int actor = self.photonView.OwnerActorNr;
                if (actor <= 0) return;
                float yaw = Camera.main != null ? Camera.main.transform.rotation.eulerAngles.y : self.refs.rigCreator.transform.rotation.eulerAngles.y;
                SetFrozenYaw(actor, yaw);
                var payload = new Dictionary<byte, object>();
                payload[0] = PingOwnerMagic;
                payload[1] = actor;
                payload[2] = yaw;
                RaisePingOwnerEvent(FreezeYawEventCode, payload);
            }
            catch { }
        }

        /// <summary>
        /// Local ghost state is updated first, then sent with key 2 as the int 1 or 0 rather than a
        /// bool.
        /// </summary>
        internal static void BroadcastGhostState(Character self, bool active)
        {
            try
            {
                if (self == null || self.photonView == null) return;
                int actor = self.photonView.OwnerActorNr;
                if (actor <= 0) return;
                if (active) SetGhostActive(actor); else ClearGhostActive(actor);
                var payload = new Dictionary<byte, object>();
                payload[0] = PingOwnerMagic;
                payload[1] = actor;
                payload[2] = active ? 1 : 0;
                RaisePingOwnerEvent(GhostStateEventCode, payload);
            }
            catch { }
        }

        internal static void BroadcastViewYaw(Character self)
        {
            try
            {
                if (self == null || self.photonView == null) return;
                int actor = self.photonView.OwnerActorNr;
                if (actor <= 0) return;
                float yaw, pitch;
                if (Camera.main != null)
                {
                    var euler = Camera.main.transform.rotation.eulerAngles;
                    yaw = euler.y;
                    pitch = euler.x;
                    // eulerAngles.x lies in 0 to 360, so values above 180 become negative: 350
                    // turns into -10, then the clamp keeps pitch within plus or minus 89.5.
                    if (pitch > 180f) pitch -= 360f;
                    pitch = Mathf.Clamp(pitch, -89.5f, 89.5f);
                }
                else
                {
                    yaw = self.refs.rigCreator.transform.rotation.eulerAngles.y;
                    pitch = 0f;
                }
                var payload = new Dictionary<byte, object>();
                payload[0] = PingOwnerMagic;
                payload[1] = actor;
                payload[2] = yaw;
                payload[3] = pitch;
                RaisePingOwnerEvent(ViewYawEventCode, payload);
            }
            catch { }
        }

        /// <summary>
        /// A found entry is removed, so each registered point answers one lookup; a miss sets -1
        /// and returns false.
        /// </summary>
        internal static bool TryGetPingOwner(Vector3 point, out int actorNr)
        {
            if (_pingOwnerMap.TryGetValue(point, out actorNr))
            {
                _pingOwnerMap.Remove(point);
                return true;
            }
            actorNr = -1;
            return false;
        }

        internal static void RegisterPingOwner(Vector3 point, int actorNr) { _pingOwnerMap[point] = actorNr; }

        /// <summary>
        /// Returning false skips the original DoPing; any early exit or exception returns true and
        /// lets it run. Only the local character's pings in ghost mode are handled.
        /// </summary>
        static bool Prefix(PointPinger __instance)
        {
            if (!Enabled) return true;
            if (!SoulOutInputHandler.IsGhostMode) return true;
            if (__instance == null) return true;

            try
            {
                Character c = PingerCharacterField != null
                    ? PingerCharacterField.GetValue(__instance) as Character
                    : __instance.GetComponent<Character>();
                if (c == null || c != Character.localCharacter) return true;

                var handler = SoulOutInputHandler.Instance;
                if (handler == null) return true;

                // The hit is an out parameter, so it is written into args[0] by Invoke and read
                // back from there.
                var tryHit = typeof(PointPinger).GetMethod("TryGetPingHit", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (tryHit == null) return true;

                var cursor = Input.mousePosition;
                // Integer division gives screen center, e.g. 1920 by 1080 becomes (960, 540).
                if (TryGetGamepadScheme())
                    cursor = new Vector3(Screen.width / 2, Screen.height / 2);
                var args = new object[] { default(RaycastHit), cursor };
                bool ok;
                try { ok = (bool)tryHit.Invoke(null, args); }
                catch { return true; }
                // Fallback ray of unlimited length from the main camera; if that throws, ok stays
                // false.
                if (!ok)
                {
                    try
                    {
                        var ray = Camera.main.ScreenPointToRay(cursor);
                        RaycastHit hit2;
                        if (Physics.Raycast(ray, out hit2, Mathf.Infinity))
                        {
                            args[0] = hit2;
                            ok = true;
                        }
                    }
                    catch { }
                }
                // With no hit at all, false is returned so no ping happens and the original does
                // not run either.
                if (!ok) return false;

                var hit = (RaycastHit)args[0];

                if (LastPingedField != null)
                    LastPingedField.SetValue(__instance, Time.time);

                Vector3 pt = hit.point;

                // The owner is registered locally before the RPC is sent, so the ReceivePoint_Rpc
                // prefix on this client can match the point.
                int senderActor = c.photonView != null ? c.photonView.OwnerActorNr : -1;
                if (senderActor > 0)
                {
                    RegisterPingOwner(pt, senderActor);
                    RaisePingOwnerEvent(PingOwnerEventCode, MakeOwnerEventData(pt, senderActor));
                }

                PhotonView target = null;
                float best = float.MaxValue;
                // Chooses the character whose Center is closest to the hit by squared distance,
                // e.g. 4 beats 9, so the RPC may travel through another character's view rather
                // than the pinger's.
                foreach (var ch in Character.AllCharacters)
                {
                    if (ch == null) continue;
                    if (ch.photonView == null) continue;
                    float d = Vector3.SqrMagnitude(ch.Center - pt);
                    if (d < best) { best = d; target = ch.photonView; }
                }

                // With no character to use, falls back to the pinger's own photonView field, then
                // to a PhotonView component on it.
                if (target == null)
                {
                    try
                    {
                        if (_photonViewField != null) target = _photonViewField.GetValue(__instance) as PhotonView;
                        if (target == null) target = __instance.GetComponent<PhotonView>();
                    }
                    catch { }
                }
                if (target == null) return true;

                // Sends the point and surface normal to all clients and skips the original.
                target.RPC("ReceivePoint_Rpc", RpcTarget.All, pt, hit.normal);
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Resolves InputHandler.GetCurrentUsedInputScheme by name once and caches it, then
        /// compares the returned enum's name to Gamepad; any failure counts as not gamepad.
        /// </summary>
        static bool TryGetGamepadScheme()
        {
            try
            {
                if (_gamepadSchemeMethod == null)
                {
                    var t = ReflectionHelper.FindTypeByName("InputHandler");
                    if (t == null) return false;
                    _gamepadSchemeMethod = t.GetMethod("GetCurrentUsedInputScheme", BindingFlags.Public | BindingFlags.Static);
                    if (_gamepadSchemeMethod == null || _gamepadSchemeMethod.ReturnType == null) return false;
                }
                var val = _gamepadSchemeMethod.Invoke(null, null);
                if (val == null || !_gamepadSchemeMethod.ReturnType.IsEnum) return false;
                return val.ToString() == "Gamepad";
            }
            catch { return false; }
        }

        static MethodInfo _gamepadSchemeMethod;
    }

    /// <summary>
    /// Runs after PointPing.Go and turns the marker toward a wall-like surface, blending by view
    /// angle.
    /// </summary>
    [HarmonyPatch(typeof(PointPing), "Go")]
    public static class Patch_PointPingPerpendicular
    {
        public static bool Enabled = true;
        static readonly FieldInfo _cameraField = typeof(PointPing)
            .GetField("camera", BindingFlags.Instance | BindingFlags.NonPublic);

        static void Postfix(PointPing __instance)
        {
            if (!Enabled || __instance == null) return;

            try
            {
                Vector3 n = __instance.hitNormal;
                if (n == Vector3.zero) return;
                if (float.IsNaN(n.x) || float.IsNaN(n.y) || float.IsNaN(n.z)) return;
                n.Normalize();
                // Surfaces whose normal is nearly vertical, such as floors and ceilings, keep the
                // rotation Go gave them.
                if (Mathf.Abs(n.y) > 0.95f) return;

                Camera cam = _cameraField != null ? _cameraField.GetValue(__instance) as Camera : null;
                if (cam == null) cam = Camera.main;
                if (cam == null) return;

                Vector3 viewDir = __instance.transform.position - cam.transform.position;
                if (viewDir == Vector3.zero) return;

                // t is the angle between the inverted normal and the view direction divided by
                // angleThing (90 when that is not positive), clamped to 0..1; e.g. 45 over 90
                // gives 0.5, a halfway blend from straight down to the inverted normal.
                Vector3 faceUp = -n;
                float fade = __instance.angleThing;
                if (fade <= 0f) fade = 90f;
                float t = Mathf.Clamp01(Vector3.Angle(faceUp, viewDir) / fade);
                Vector3 upTarget = Vector3.Lerp(-Vector3.up, faceUp, t);
                if (upTarget == Vector3.zero) return;

                __instance.transform.rotation = Quaternion.LookRotation(upTarget, Vector3.up);
            }
            catch { }
        }
    }

    /// <summary>
    /// After PointPing.Go, clears the pinging character's point animation when that character is a
    /// ghost.
    /// </summary>
    [HarmonyPatch(typeof(PointPing), "Go")]
    public static class Patch_PingNoPointAnim
    {
        static readonly FieldInfo _characterField = typeof(PointPing)
            .GetField("character", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static void Postfix(PointPing __instance)
        {
            if (__instance == null) return;

            try
            {
                Character c = null;
                if (_characterField != null)
                    c = _characterField.GetValue(__instance) as Character;
                if (c == null && __instance.pointPinger != null)
                    c = __instance.pointPinger.character;
                if (c == null) return;

                bool ghost = false;
                var g = c.Ghost; if (g != null && g.gameObject != null && g.gameObject.activeInHierarchy) ghost = true;
                // A character counts as a ghost if its Ghost object is active in the hierarchy or
                // its owner actor is marked in the ghost-state map.
                if (!ghost && c.photonView != null) ghost = Patch_PingOffsetFromGhost.IsGhostActive(c.photonView.OwnerActorNr);
                if (!ghost) return;

                if (c.refs != null && c.refs.animations != null)
                    c.refs.animations.point = null;
            }
            catch { }
        }
    }

    /// <summary>
    /// Around ReceivePoint_Rpc, points the pinger at the ghost that owns the point for the duration
    /// of the call and restores the previous character afterwards.
    /// </summary>
    [HarmonyPatch(typeof(PointPinger), "ReceivePoint_Rpc")]
    public static class Patch_BPingDistanceCompat
    {
        /// <summary>
        /// One static slot shared by Prefix and Finalizer of the same call; it is reset at the
        /// start and end of each call so a stale value is never restored.
        /// </summary>
        static Character _savedCharacter;

        static void Prefix(PointPinger __instance, Vector3 point)
        {
            _savedCharacter = null;
            if (__instance == null || __instance.character == null) return;

            try
            {
                int ownerActor;
                // Owner lookup consumes the entry, so only the first RPC with this exact point
                // gets swapped.
                if (!Patch_PingOffsetFromGhost.TryGetPingOwner(point, out ownerActor)) return;

                Character c = null;
                foreach (var ch in Character.AllCharacters)
                {
                    if (ch == null || ch.photonView == null) continue;
                    if (ch.photonView.OwnerActorNr != ownerActor) continue;
                    var g = ch.Ghost;
                    bool ghost = g != null && g.gameObject != null && g.gameObject.activeInHierarchy;
                    if (!ghost && !Patch_PingOffsetFromGhost.IsGhostActive(ownerActor)) continue;
                    c = ch; break;
                }
                if (c == null) return;
                // No swap when the pinger already uses the owner's character, leaving the slot
                // null so the finalizer does nothing.
                if (__instance.character == c) return;

                _savedCharacter = __instance.character;
                __instance.character = c;
            }
            catch { _savedCharacter = null; }
        }

        /// <summary>
        /// Harmony runs finalizers even when the original throws, so the saved character is put
        /// back in either case.
        /// </summary>
        static void Finalizer(PointPinger __instance)
        {
            try
            {
                if (_savedCharacter != null && __instance != null)
                    __instance.character = _savedCharacter;
            }
            catch { }
            _savedCharacter = null;
        }
    }
}
