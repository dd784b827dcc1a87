/*
 * Harmony patches that, while SoulOutInputHandler.IsGhostMode is set, copy the local player's
 * sampled input into the handler and blank it on the character, place the main camera at the
 * handler's ghost pose, block item switching and the pause menu, and let pinging run on cooldown
 * alone. observedCharacter is redirected whenever a spectate target exists, regardless of ghost
 * mode. For remote characters that Patch_PingOffsetFromGhost reports as frozen by actor number,
 * look data is flattened to the frozen yaw on receive and every Update, and the body rig is turned
 * to that yaw after SetRotation. Their PlayerGhost is repositioned from the remote's live look,
 * falling back to the RawLook dictionary filled on receive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoulOut
{
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    public static class Patch_BlockInputAtSource
    {
        /// <summary>
        /// Runs after CharacterInput.Sample has filled this frame's fields, so it can read them and
        /// overwrite them before game code consumes them; any character other than the local one is
        /// left untouched.
        /// </summary>
        static void Postfix(CharacterInput __instance)
        {
            if (__instance == null) return;

            var c = __instance.GetComponent<Character>();
            if (c == null || c != Character.localCharacter) return;

            // Outside ghost mode the mirrored values are zeroed so the handler never sees movement
            // left over from the last ghost frame, while the character keeps its real input.
            if (!SoulOutInputHandler.IsGhostMode)
            {
                SoulOutInputHandler.GameMoveInput      = Vector2.zero;
                SoulOutInputHandler.GameJumpHeld       = false;
                SoulOutInputHandler.GameCrouchHeld     = false;

                // Pause presses are dropped up to and including EscMenuSuppressFrame: with it set
                // to 500, frames 1 to 500 discard the press and frame 501 keeps it, the same
                // boundary Patch_BlockPauseMenu uses.
                if (Time.frameCount <= SoulOutInputHandler.EscMenuSuppressFrame)
                    __instance.pauseWasPressed = false;

                return;
            }

            // The copy has to come before the clearing below, since afterwards these fields are
            // all zero or false.
            SoulOutInputHandler.SprintHeldThisFrame = __instance.sprintIsPressed;
            SoulOutInputHandler.GameMoveInput       = __instance.movementInput;
            SoulOutInputHandler.GameJumpHeld        = __instance.jumpIsPressed;
            SoulOutInputHandler.GameCrouchHeld      = __instance.crouchIsPressed;

            // Every listed field is cleared, so the body gets no movement, look, scroll, item,
            // emote, pause or spectate-switch input while the player is a ghost.
            __instance.movementInput          = Vector2.zero;
            __instance.lookInput              = Vector2.zero;
            __instance.scrollInput            = 0f;
            __instance.jumpWasPressed         = false;
            __instance.jumpIsPressed          = false;
            __instance.sprintWasPressed       = false;
            __instance.sprintIsPressed        = false;
            __instance.crouchWasPressed       = false;
            __instance.crouchIsPressed        = false;
            __instance.interactWasPressed     = false;
            __instance.interactIsPressed      = false;
            __instance.dropWasPressed         = false;
            __instance.dropIsPressed          = false;
            __instance.usePrimaryWasPressed   = false;
            __instance.usePrimaryIsPressed    = false;
            __instance.useSecondaryWasPressed = false;
            __instance.useSecondaryIsPressed  = false;
            __instance.emoteIsPressed         = false;
            __instance.pauseWasPressed        = false;

            __instance.selectSlotForwardWasPressed  = false;
            __instance.selectSlotBackwardWasPressed = false;
            __instance.unselectSlotWasPressed       = false;
            __instance.selectBackpackWasPressed     = false;
            __instance.scrollBackwardWasPressed     = false;
            __instance.scrollForwardWasPressed      = false;
            __instance.spectateLeftWasPressed       = false;
            __instance.spectateRightWasPressed      = false;
        }
    }

    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    public static class Patch_Camera_GhostFollow
    {
        /// <summary>
        /// As a LateUpdate postfix this runs after the game's own camera code, so the pose set here
        /// is the one kept for this frame.
        /// </summary>
        static void Postfix()
        {

            if (!SoulOutInputHandler.IsGhostMode) return;


            // The handler's ghost transform is written to the ghost body object, when one exists,
            // before the HUD is synced and the camera is placed.
            var body = SoulOutInputHandler.LocalGhostObj;
            if (body != null)
                SoulOutInputHandler.WriteGhostTransform(body.transform);


            var h = SoulOutInputHandler.Instance;
            if (h == null) return;

            h.SyncSpectateHUD();

            var cam = Camera.main;
            if (cam == null) return;
            // If there is no handler or no main camera, the camera keeps whatever pose the game
            // gave it.
            cam.transform.SetPositionAndRotation(h.GhostPos, h.GhostRot);
        }
    }

    [HarmonyPatch(typeof(Character), "get_observedCharacter")]
    public static class Patch_ObservedCharacter
    {
        /// <summary>
        /// Returning false skips the original getter, so every caller of observedCharacter gets the
        /// spectate target; with no target the game's own result stands.
        /// </summary>
        static bool Prefix(ref Character __result)
        {
            var t = SoulOutInputHandler.CurrentSpectateTarget;
            if (t == null) return true;
            __result = t;
            return false;
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DoSwitching")]
    public static class Patch_BlockItemSwitching
    {
        /// <summary>
        /// Resolved once by reflection over public and non-public instance fields; if it is not
        /// found, the prefix lets switching run as normal.
        /// </summary>
        static readonly FieldInfo _characterField =
            typeof(CharacterItems).GetField("character",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Switching is skipped only for the local character in ghost mode; remote characters or a
        /// null owner fall through to the original.
        /// </summary>
        static bool Prefix(CharacterItems __instance)
        {
            if (!SoulOutInputHandler.IsGhostMode) return true;
            if (_characterField == null) return true;
            var owner = (Character)_characterField.GetValue(__instance);
            if (owner == null || owner != Character.localCharacter) return true;
            return false;
        }
    }

    [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
    public static class Patch_BlockPauseMenu
    {
        /// <summary>
        /// In ghost mode the pause update never runs; otherwise it runs only once the frame count
        /// passes EscMenuSuppressFrame.
        /// </summary>
        static bool Prefix()
        {
            if (SoulOutInputHandler.IsGhostMode) return false;
            return Time.frameCount > SoulOutInputHandler.EscMenuSuppressFrame;
        }
    }

    /// <summary>
    /// Re-apply the frozen yaw to the rig right after Character.SetRotation,
    /// for frozen remotes that are neither carried nor climbing.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SetRotation")]
    public static class Patch_LockBodyDirWhenGhosted
    {
        /// <summary>
        /// Last raw look received per owner actor number, stored only while that owner is frozen
        /// and removed once they are not; Patch_GhostPositionWhenOwnerFrozen reads it when the live
        /// remote look can't be read.
        /// </summary>
        internal static readonly Dictionary<int, Vector2> RawLook =
            new Dictionary<int, Vector2>();

        /// <summary>
        /// Applies only to remote characters with a rig and a photon view; the local character is
        /// never turned here.
        /// </summary>
        static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            if (__instance == Character.localCharacter) return;

            if (__instance.refs == null || __instance.refs.rigCreator == null) return;
            if (__instance.photonView == null) return;

            var d = __instance.data;
            // Allow yaw-only after climb/carry ends — otherwise stuck facing old climb yaw.
            if (d != null && (d.carrier != null || d.isClimbing || d.isRopeClimbing))
                return;

            float yaw;
            if (!Patch_PingOffsetFromGhost.TryGetFrozenYaw(__instance.photonView.OwnerActorNr, out yaw))
                return;

            // Pitch and roll are set to zero, so the rig faces the frozen yaw on a level plane.
            __instance.refs.rigCreator.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Same rules as the postfix, plus non-null data; returns false with yaw 0 for the local
        /// character, null input, or while carried or climbing.
        /// </summary>
        internal static bool TryGetFreezeYaw(Character c, out float yaw)
        {
            yaw = 0f;
            if (c == null || c == Character.localCharacter) return false;
            if (c.photonView == null) return false;
            var d = c.data;
            if (d == null) return false;
            if (d.carrier != null || d.isClimbing || d.isRopeClimbing)
                return false;

            return Patch_PingOffsetFromGhost.TryGetFrozenYaw(c.photonView.OwnerActorNr, out yaw);
        }

        /// <summary>
        /// Receives the raw look decoded from the network packet; when frozen it keeps that raw
        /// value and overwrites lookValues with (yaw, 0), so remote pitch is flattened to zero.
        /// </summary>
        internal static void FreezeLookData(Character c, Vector2 rawLook)
        {
            float yaw;
            if (!TryGetFreezeYaw(c, out yaw))
            {
                // Dropping the entry stops the ghost fallback from using a stale raw look once the
                // owner is no longer frozen or is climbing or carried.
                if (c != null && c.photonView != null)
                    RawLook.Remove(c.photonView.OwnerActorNr);

                // Do not restore continuous net lookValues here.
                return;
            }

            RawLook[c.photonView.OwnerActorNr] = rawLook;
            c.data.lookValues = new Vector2(yaw, 0f);
        }

        // Frozen yaw each frame without waiting for OnDataReceived (reduces spin jolt).
        internal static void FreezeLookDataOnly(Character c)
        {
            float yaw;
            if (!TryGetFreezeYaw(c, out yaw)) return;
            c.data.lookValues = new Vector2(yaw, 0f);
        }
    }

    [HarmonyPatch(typeof(CharacterSyncer), "OnDataReceived")]
    public static class Patch_FreezeLookOnReceive
    {
        static readonly FieldInfo _mCharacterField =
            typeof(CharacterSyncer).GetField("m_character",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static readonly FieldInfo _lookValuesField =
            typeof(CharacterSyncData).GetField("lookValues",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Runs after the syncer has applied received data; any reflection or cast failure is
        /// swallowed so syncing itself is not disturbed.
        /// </summary>
        static void Postfix(CharacterSyncer __instance, CharacterSyncData data)
        {
            try
            {
                if (_mCharacterField == null || _lookValuesField == null)
                    return;

                var c = _mCharacterField.GetValue(__instance) as Character;
                var lv = _lookValuesField.GetValue(data);

                var raw = Vector2.zero;
                if (lv != null)
                {
                    // x and y are read as public fields of lookValues' runtime type, with an
                    // unboxed Vector2 as the other path; if neither fits, raw stays zero.
                    var t = lv.GetType();
                    FieldInfo fx = t.GetField("x",
                        BindingFlags.Instance | BindingFlags.Public);
                    FieldInfo fy = t.GetField("y",
                        BindingFlags.Instance | BindingFlags.Public);

                    if (fx != null && fy != null)
                        raw = new Vector2((float)fx.GetValue(lv), (float)fy.GetValue(lv));
                    else if (lv is Vector2 v)
                        raw = v;
                }

                // c may be null here; FreezeLookData then returns without touching RawLook.
                Patch_LockBodyDirWhenGhosted.FreezeLookData(c, raw);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(CharacterSyncer), "Update")]
    public static class Patch_FreezeLookOnUpdate
    {
        static readonly FieldInfo _mCharacterField =
            typeof(CharacterSyncer).GetField("m_character",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Reapplies the frozen yaw each Update so lookValues can't drift between packets; RawLook
        /// is left unchanged.
        /// </summary>
        static void Postfix(CharacterSyncer __instance)
        {
            try
            {
                if (_mCharacterField == null) return;
                var c = _mCharacterField.GetValue(__instance) as Character;
                Patch_LockBodyDirWhenGhosted.FreezeLookDataOnly(c);
            }
            catch { }
        }
    }

    /// <summary>
    /// While a remote is client-frozen they can still pan the camera; freezing
    /// lookValues then makes the local ghost stuck on the same yaw. Prefix
    /// PlayerGhost.Update and mirror pan from raw look.
    /// </summary>
    [HarmonyPatch(typeof(PlayerGhost), "Update")]
    public static class Patch_GhostPositionWhenOwnerFrozen
    {
        // Cached reflected members.
        static FieldInfo _remoteValueField;
        /// <summary>
        /// These are resolved lazily on first use and kept for all later calls.
        /// </summary>
        static PropertyInfo _rvValueProp;
        static PropertyInfo _rvIsNoneProp;
        static FieldInfo _lookValuesField;

        static readonly FieldInfo _mOwnerField =
            typeof(PlayerGhost).GetField("m_owner",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static bool TryGetRemoteLookDir(Character owner, out Vector3 dir)
        {
            dir = Vector3.zero;
            try
            {
                var syncer = owner.GetComponent<CharacterSyncer>();
                if (syncer == null) return false;

                if (_remoteValueField == null)
                {
                    Type t = typeof(CharacterSyncer);
                    // RemoteValue is searched up the base-type chain, starting at CharacterSyncer,
                    // until a declaring type is found.
                    while (t != null && _remoteValueField == null)
                    {
                        _remoteValueField = t.GetField("RemoteValue",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        t = t.BaseType;
                    }
                    if (_remoteValueField == null) return false;
                }

                // The Value getter throws if IsNone.
                if (_rvIsNoneProp == null)
                    _rvIsNoneProp = _remoteValueField.FieldType.GetProperty("IsNone",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_rvValueProp == null)
                    _rvValueProp = _remoteValueField.FieldType.GetProperty("Value",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_rvValueProp == null) return false;

                var rv = _remoteValueField.GetValue(syncer);
                if (rv == null) return false;
                if (_rvIsNoneProp != null && (bool)_rvIsNoneProp.GetValue(rv, null)) return false;

                var dataObj = _rvValueProp.GetValue(rv, null);
                if (dataObj == null) return false;

                // Resolve lookValues on the runtime type.
                if (_lookValuesField == null)
                    _lookValuesField = dataObj.GetType().GetField("lookValues",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // lookValues is resolved on the first runtime data type seen and reused for every
                // later object.
                if (_lookValuesField == null) return false;

                var lv = _lookValuesField.GetValue(dataObj);
                if (lv == null) return false;

                var raw = Vector2.zero;
                var fx = lv.GetType().GetField("x", BindingFlags.Instance | BindingFlags.Public);
                var fy = lv.GetType().GetField("y", BindingFlags.Instance | BindingFlags.Public);
                if (fx != null && fy != null)
                    raw = new Vector2((float)fx.GetValue(lv), (float)fy.GetValue(lv));
                else if (lv is Vector2 v)
                    raw = v;

                var look = GhostPositionCodec.DirectionFromLook(raw);
                // Rejects non-finite results and directions shorter than 0.001 (squared length
                // under 0.000001), so the ghost is never placed along a degenerate direction.
                if (!GhostPositionCodec.IsFinite(look) || look.sqrMagnitude < 0.000001f) return false;
                dir = look;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces PlayerGhost.Update only while the owner has a frozen yaw and some look
        /// direction is known; otherwise, or on any exception, the original Update runs.
        /// </summary>
        static bool Prefix(PlayerGhost __instance)
        {
            try
            {
                if (_mOwnerField == null) return true;

                var owner  = _mOwnerField.GetValue(__instance) as Character;
                var target = __instance.m_target;
                if (owner == null || target == null) return true;
                if (owner.photonView == null || target.data == null) return true;

                int actorNr = owner.photonView.OwnerActorNr;
                float yaw;
                if (!Patch_PingOffsetFromGhost.TryGetFrozenYaw(actorNr, out yaw))
                    return true;

                Vector3 lookDir;
                if (!TryGetRemoteLookDir(owner, out lookDir))
                {
                    // With neither the live remote look nor a stored raw look, the original Update
                    // handles the ghost.
                    if (!Patch_LockBodyDirWhenGhosted.RawLook.TryGetValue(actorNr, out Vector2 raw))
                        return true;
                    lookDir = GhostPositionCodec.DirectionFromLook(raw);
                    if (!GhostPositionCodec.IsFinite(lookDir)) return true;
                }

                // Places the ghost behind the target along the look direction, raised by 0.5. With
                // Center (0,1,0), look direction (0,0,1) and spectateZoom 4, this gives (0,1.5,-4).
                Vector3 pos = target.Center
                              - lookDir * owner.data.spectateZoom
                              + Vector3.up * 0.5f;

                // Lerp factor is deltaTime times 3: at 60 fps that is 0.05, so the ghost covers 5%
                // of the remaining gap per frame; Lerp clamps the factor at 1, so a frame of a
                // third of a second or longer snaps it into place.
                __instance.transform.position = Vector3.Lerp(
                    __instance.transform.position, pos, Time.deltaTime * 3f);

                // A view pose from Patch_PingOffsetFromGhost wins over the look direction; both
                // rotations ease in at deltaTime times 5 per frame.
                if (Patch_PingOffsetFromGhost.TryGetViewPose(actorNr, out float poseYaw, out float posePitch))
                {
                    Quaternion poseRot = Quaternion.Euler(posePitch, poseYaw, 0f);
                    __instance.transform.rotation = Quaternion.Slerp(
                        __instance.transform.rotation, poseRot, Time.deltaTime * 5f);
                }
                else
                {
                    Quaternion rot = Quaternion.LookRotation(lookDir, Vector3.up);
                    __instance.transform.rotation = Quaternion.Slerp(
                        __instance.transform.rotation, rot, Time.deltaTime * 5f);
                }
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PointPinger), "canPing", MethodType.Getter)]
    public static class Patch_PingAllowWhenGhosted
    {
        /// <summary>
        /// For the local player in ghost mode, canPing becomes a pure cooldown check and the
        /// original getter is skipped.
        /// </summary>
        static bool Prefix(PointPinger __instance, ref bool __result)
        {
            if (!SoulOutInputHandler.IsGhostMode) return true;
            if (__instance == null) return true;

            // The owner comes from the reflected pinger field when it exists, else from a
            // Character component on the pinger itself.
            Character owner = Patch_PingOffsetFromGhost.PingerCharacterField != null
                ? Patch_PingOffsetFromGhost.PingerCharacterField.GetValue(__instance) as Character
                : __instance.GetComponent<Character>();
            if (owner == null || owner != Character.localCharacter) return true;

            // If the last-ping field is missing or its read fails, lastPinged stays 0, so with
            // Time.time 12 and coolDown 2 the result is true.
            float lastPinged = 0f;
            if (Patch_PingOffsetFromGhost.LastPingedField != null)
            {
                try { lastPinged = (float)Patch_PingOffsetFromGhost.LastPingedField.GetValue(__instance); }
                catch { }
            }
            __result = Time.time - lastPinged >= __instance.coolDown;
            return false;
        }
    }
}
