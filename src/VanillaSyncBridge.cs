/*
 * Patches a syncer method found by name so that, only for the local character in ghost mode, the
 * serialized look and zoom carry an encoded ghost position. A Harmony prefix and postfix share
 * static state: the prefix saves the original field values into the pending fields, and the
 * postfix writes them back and clears them. TryInstall must succeed before anything is changed,
 * and the data fields are resolved lazily from the first data object seen. _lastEncodedLook
 * carries the previous encoding into the next call, and ResetSession and EnsureNoPendingRestore
 * clear that carried state between sessions.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoulOut
{
    // While the local character is in ghost mode, CharacterSyncer.GetDataToWrite()
    // is wrapped: the Prefix temporarily writes an encoding of the ghost position
    // into the character data's lookValues/spectateZoom before serialization, and
    // the Postfix restores the original values.
    //
    // The syncer type and the data fields are resolved by name at runtime.
    public static class VanillaSyncBridge
    {
        /// <summary>
        /// Covers public and non-public instance members and is used for both method and field
        /// lookups.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static MethodInfo _getDataToWrite;
        private static FieldInfo _mCharacterField;
        private static FieldInfo _lookField;
        private static FieldInfo _zoomField;
        private static MethodInfo _gameDirectionToLook;
        private static bool _converterResolved;
        /// <summary>
        /// The pending fields form a single snapshot taken between one prefix and its postfix, and
        /// _hasPending guards whether it is valid.
        /// </summary>
        private static object _pendingData;
        private static object _pendingLook;
        private static object _pendingZoom;
        private static bool _hasPending;
        /// <summary>
        /// The previous encoding is handed back to the codec on the next call; ResetSession clears
        /// it.
        /// </summary>
        private static bool _hasLastEncodedLook;
        private static Vector2 _lastEncodedLook;
        public static bool Installed { get; private set; }

        /// <summary>
        /// Checked on every prefix call, so changing it takes effect at the next serialization.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Values below 1 are treated as 1 when the cap is applied.
        /// </summary>
        public static float MaxDistance = 1000f;

        /// <summary>
        /// Returns false at the first piece it cannot find and, after a failure, repeats every
        /// lookup on the next call; once install has succeeded, later calls return true at once.
        /// </summary>
        public static bool TryInstall(Harmony harmony)
        {
            if (Installed) return true;
            if (harmony == null) return false;
            try
            {
                Type syncerType = ReflectionHelper.FindTypeByName("CharacterSyncer");
                if (syncerType == null) return false;

                // Pick the parameterless GetDataToWrite overload.
                foreach (MethodInfo m in syncerType.GetMethods(Flags))
                {
                    if (m.Name != "GetDataToWrite") continue;
                    // Only the parameterless overload is patched, and the first one found wins.
                    if (m.GetParameters().Length != 0) continue;
                    _getDataToWrite = m;
                    break;
                }
                if (_getDataToWrite == null) return false;

                _mCharacterField = ReflectionHelper.FindFieldRecursive(
                    syncerType, "m_character", Flags);
                if (_mCharacterField == null) return false;

                MethodInfo prefix = AccessTools.Method(typeof(VanillaSyncBridge), nameof(SyncPrefix));
                MethodInfo postfix = AccessTools.Method(typeof(VanillaSyncBridge), nameof(SyncPostfix));
                if (prefix == null || postfix == null) return false;

                harmony.Patch(original: _getDataToWrite, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix));

                // Installed is set only after Harmony reports the method as patched, so SyncPrefix
                // stays inert if patching did not register.
                bool patched = false;
                foreach (var m in harmony.GetPatchedMethods())
                {
                    if (m == _getDataToWrite) { patched = true; break; }
                }
                if (!patched) return false;

                Installed = true;
                // The converter lookup happens only after a successful install.
                ResolveDirectionConverter();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Caches the game's static HelperFunctions.DirectionToLook(Vector3) if
        // present; GhostPositionCodec.DirectionToLook is the fallback.
        private static void ResolveDirectionConverter()
        {
            if (_converterResolved) return;
            // Set before the search, so a missing HelperFunctions type is not searched for again.
            _converterResolved = true;
            try
            {
                Type helperType = ReflectionHelper.FindTypeByName("HelperFunctions");
                if (helperType == null) return;
                MethodInfo[] methods = helperType.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                foreach (var m in methods)
                {
                    if (m.Name != "DirectionToLook") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // The signature must match exactly: one Vector3 parameter and a Vector3 return
                    // value.
                    if (ps.Length == 1
                        && ps[0].ParameterType == typeof(Vector3)
                        && m.ReturnType == typeof(Vector3))
                    {
                        _gameDirectionToLook = m;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A non-finite result from the game's method falls through to the codec for this one call;
        /// only an exception turns the game's method off for good.
        /// </summary>
        private static Vector3 DirectionToLook(Vector3 dir)
        {
            if (_gameDirectionToLook != null)
            {
                try
                {
                    object result = _gameDirectionToLook.Invoke(null, new object[] { dir });
                    if (result is Vector3 v && GhostPositionCodec.IsFinite(v)) return v;
                }
                catch
                {
                    // One throwing call disables the game's converter for the
                    // session; the codec's converter is used from here on.
                    _gameDirectionToLook = null;
                }
            }
            return GhostPositionCodec.DirectionToLook(dir);
        }

        private static void SyncPrefix(object __instance)
        {
            // Cleared first, so the postfix restores only what this call wrote.
            _hasPending = false;
            if (!Enabled || !Installed || !SoulOutInputHandler.IsGhostMode || __instance == null) return;
            try
            {
                Character character = _mCharacterField.GetValue(__instance) as Character;
                // Only the local character's syncer is altered, and other characters' data
                // serializes unchanged.
                if (character == null || character != Character.localCharacter || character.data == null) return;

                object data = character.data;
                if (!EnsureDataFields(data)) return;
                GhostPositionCodec.GhostEncoding encoding;
                if (!TryEncodeForLocalGhost(character, out encoding)) return;

                // The original values are captured before anything is written, which is what lets
                // the postfix undo the change after serialization.
                _pendingData = data;
                _pendingLook = _lookField.GetValue(data);
                _pendingZoom = _zoomField.GetValue(data);
                _hasPending = true;

                WriteLook(data, encoding.LookValues);
                WriteFloat(data, _zoomField, encoding.Zoom);
                // Recorded only after both writes, so a failed encode leaves the previous look in
                // place.
                _lastEncodedLook = encoding.LookValues;
                _hasLastEncodedLook = true;
            }
            catch
            {
                // The postfix then has nothing to restore for this call.
                _hasPending = false;
            }
        }

        private static void SyncPostfix(object __instance)
        {
            RestorePending();
        }

        /// <summary>
        /// The finally block clears the snapshot even if a write-back throws, so the same values
        /// are never restored twice.
        /// </summary>
        private static void RestorePending()
        {
            if (!_hasPending) return;
            try
            {
                if (_pendingData != null && _lookField != null && _zoomField != null)
                {
                    // A null original is skipped rather than written back.
                    if (_pendingLook != null) _lookField.SetValue(_pendingData, _pendingLook);
                    if (_pendingZoom != null) _zoomField.SetValue(_pendingData, _pendingZoom);
                }
            }
            catch { }
            finally
            {
                _hasPending = false;
                _pendingData = null;
                _pendingLook = null;
                _pendingZoom = null;
            }
        }

        // Restores any values still pending from an unfinished serialization.
        public static void EnsureNoPendingRestore() { if (_hasPending) RestorePending(); }

        // Clears the last encoded look so a new session starts fresh.
        public static void ResetSession()
        {
            // Any pending values are restored before the carried look is cleared.
            RestorePending();
            _hasLastEncodedLook = false;
            _lastEncodedLook = Vector2.zero;
        }

        // Encodes the ghost position relative to the spectated target (or the
        // local character) as look values and zoom. Returns false, leaving the
        // data untouched, when any input is missing or not finite.
        private static bool TryEncodeForLocalGhost(Character character, out GhostPositionCodec.GhostEncoding encoding)
        {
            encoding = default(GhostPositionCodec.GhostEncoding);
            SoulOutInputHandler ctrl = SoulOutInputHandler.Instance;
            GameObject ghostObj = SoulOutInputHandler.LocalGhostObj;
            if (ctrl == null || ghostObj == null) return false;
            PlayerGhost pg = ghostObj.GetComponent<PlayerGhost>();
            if (pg == null) return false;

            // When no spectate target is set, the local character serves as the reference point.
            Character target = pg.m_target != null ? pg.m_target : character;
            if (target == null) return false;
            Vector3 targetCenter = target.Center;
            Vector3 goalEye = ctrl.GhostPos;
            if (!GhostPositionCodec.IsFinite(targetCenter) || !GhostPositionCodec.IsFinite(goalEye)) return false;

            // Cap the goal at MaxDistance from a point 0.5 m above the target center.
            Vector3 cappedFromTarget = goalEye - targetCenter - Vector3.up * 0.5f;
            // Example: with MaxDistance 1000 and a ghost 1500 m from the anchor, the offset is
            // scaled by 1000/1500, placing the goal 1000 m away in the same direction.
            float cappedDist = cappedFromTarget.magnitude;
            // Keeps the cap at 1 or more, so a zero or negative setting does not collapse the goal
            // onto the anchor.
            float capMax = Mathf.Max(1f, MaxDistance);
            if (cappedDist > capMax)
                goalEye = targetCenter + Vector3.up * 0.5f + cappedFromTarget * (capMax / cappedDist);

            Vector3 lookDir;
            if (!GhostPositionCodec.TrySolveDirection(targetCenter, goalEye, out lookDir)) return false;

            Vector3 look = DirectionToLook(lookDir);
            // Only the x and y parts of the converted look are passed on to the codec.
            Vector2 pitchYaw = new Vector2(look.x, look.y);
            return GhostPositionCodec.TryEncodeLook(
                targetCenter, goalEye, pitchYaw,
                _hasLastEncodedLook, _lastEncodedLook,
                out encoding);
        }

        /// <summary>
        /// Resolved on the first data object's runtime type and cached; while unresolved, a null
        /// data object returns false.
        /// </summary>
        private static bool EnsureDataFields(object data)
        {
            if (_lookField != null && _zoomField != null) return true;
            if (data == null) return false;
            try
            {
                Type dataType = data.GetType();
                _lookField = ReflectionHelper.FindFieldRecursive(dataType, "lookValues", Flags);
                _zoomField = ReflectionHelper.FindFieldRecursive(dataType, "spectateZoom", Flags);
                return _lookField != null && _zoomField != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// GetValue returns a boxed copy, so x and y are set on that box and the box is written
        /// back, since changing a struct copy alone would not reach the data.
        /// </summary>
        private static void WriteLook(object data, Vector2 value)
        {
            object look = _lookField.GetValue(data);
            // A null value is possible only for a reference-typed field, and it gets a fresh
            // instance.
            if (look == null) look = Activator.CreateInstance(_lookField.FieldType);
            Type lookType = _lookField.FieldType;
            FieldInfo xField = lookType.GetField("x", Flags);
            FieldInfo yField = lookType.GetField("y", Flags);
            if (xField != null && yField != null)
            {
                xField.SetValue(look, value.x);
                yField.SetValue(look, value.y);
                _lookField.SetValue(data, look);
                return;
            }
            // Fallback for a plain Vector2 field without x/y fields found.
            if (lookType == typeof(Vector2)) _lookField.SetValue(data, value);
        }

        /// <summary>
        /// A field that is not a float is left unwritten, while its saved original is still
        /// restored by the postfix.
        /// </summary>
        private static void WriteFloat(object data, FieldInfo field, float value)
        {
            if (field != null && field.FieldType == typeof(float)) field.SetValue(data, value);
        }
    }
}
