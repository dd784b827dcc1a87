/*
 * Installs a Harmony prefix on a static GetDistanceToViewer method of a type looked up by name at
 * run time, so nothing is patched when that type is not loaded. While ghost mode is on, the prefix
 * returns the distance from the main camera to the target character's center and skips the
 * original.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SoulOut
{
    public static class Patch_OverheadStaminaCompat
    {
        static bool _installed;
        const string TypeName = "OverheadStaminaNameplate";
        const string MethodName = "GetDistanceToViewer";

        public static void Install(Harmony harmony)
        {
            if (_installed || harmony == null) return;
            try
            {
                Type t = ReflectionHelper.FindTypeByName(TypeName);
                if (t == null) return;
                MethodInfo m = t.GetMethod(MethodName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (m == null) return;
                MethodInfo pre = AccessTools.Method(typeof(Patch_OverheadStaminaCompat), "Prefix");
                if (pre == null) return;
                harmony.Patch(m, prefix: new HarmonyMethod(pre));
                // Set only after Patch succeeds, so a call that found no type or method, or threw,
                // leaves it false and a later Install tries again.
                _installed = true;
            }
            catch { }
        }

        static bool Prefix(Character targetCharacter, ref float __result)
        {
            if (!SoulOutInputHandler.IsGhostMode) return true;
            if (targetCharacter == null) return true;
            Camera cam = Camera.main;
            if (cam == null) return true;
            __result = Vector3.Distance(cam.transform.position, targetCharacter.Center);
            return false;
        }
    }
}
