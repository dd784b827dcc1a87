/*
 * Acts as the BepInEx entry point. It binds the key and visibility settings into static
 * ConfigEntry fields that other classes read, starts the scan boot, applies this assembly's
 * Harmony patches, installs the sync bridge and the stamina compatibility patch, and then creates
 * a persistent GameObject that hosts SoulOutInputHandler. The patches go in before the input
 * handler exists.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SoulOut
{
    [BepInPlugin("SoulOut", "SoulOut", "1.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so that the input handler and the patches can read the bound keys without holding
        /// a reference to the plugin.
        /// </summary>
        internal static ConfigEntry<KeyCode> SoulOutKey;
        internal static ConfigEntry<KeyCode> SpectateKey;
        internal static ConfigEntry<KeyCode> ReturnBodyKey;
        internal static ConfigEntry<KeyCode> WheelKey;

        internal static ConfigEntry<KeyCode> ProbeItemKey;
        internal static ConfigEntry<KeyCode> ProbeChestKey;
        internal static ConfigEntry<KeyCode> ProbePlayerKey;
        internal static ConfigEntry<KeyCode> ProbeTerrainKey;

        internal static ConfigEntry<bool> VanillaGhostVisible;
        internal static ConfigEntry<bool> WaveVisible;   // scan-wave visual master toggle (ring/outline/ripple)
        internal static ConfigEntry<bool> RippleVisible; // ground-ripple stripes toggle

        internal static bool GhostVisible
        {
            // Reads as false until Awake has bound the entry, so code that runs earlier treats the
            // ghost as hidden.
            get => VanillaGhostVisible != null && VanillaGhostVisible.Value;
        }

        private void Awake()
        {
            var cfg = Config;

            // When the config file already holds a value for this section and key, BepInEx uses
            // the saved value instead of the default given here.
            VanillaGhostVisible = cfg.Bind("通用/General", "幽灵可见性/GhostVisibility", true,
                "关闭后幽灵模型对所有人隐藏（含未装Mod玩家），功能不受影响。| Hide the ghost model from everyone (incl. vanilla players) when off. Functions unaffected.");

            WaveVisible = cfg.Bind("通用/General", "波可见性/WaveVisibility", true,
                "关闭后扫描波所有视觉效果（亮环/描边/波纹）不显示，探查功能不受影响。| Hide all scan-wave visuals.");
            RippleVisible = cfg.Bind("通用/General", "波纹可见性/RippleVisibility", true,
                "单独开关地面波纹（等高线条纹）；密集恐惧可关。| Toggle ground ripple stripes.");
            SoulOutKey = cfg.Bind("通用/General", "灵魂出窍/SoulOut", KeyCode.G, "灵魂出窍/SoulOut。");
            WheelKey = cfg.Bind("通用/General", "观战轮盘/SpectateWheel", KeyCode.R, "按住打开观战轮盘，松开选定。| Hold to open the spectate wheel.");

            ProbeItemKey = cfg.Bind("通用/General", "物品探查/ProbeItems", KeyCode.Alpha1, "探查物品。| Probe items.");
            ProbeChestKey = cfg.Bind("通用/General", "宝箱探查/ProbeChests", KeyCode.Alpha2, "探查宝箱。| Probe chests.");
            ProbePlayerKey = cfg.Bind("通用/General", "玩家探查/ProbePlayers", KeyCode.Alpha3, "探查玩家。| Probe players.");
            ProbeTerrainKey = cfg.Bind("通用/General", "地形探查/ProbeTerrain", KeyCode.Alpha4, "探查地形。| Probe terrain.");

            // The defaults are the left and right mouse buttons, and they act only while ghost
            // mode is on.
            SpectateKey = cfg.Bind("通用/General", "观战玩家/SpectatePlayer", KeyCode.Mouse0, "幽灵模式下对着谁按此键就观战谁。| Aim-spectate key in ghost mode.");
            ReturnBodyKey = cfg.Bind("通用/General", "回到本体/ReturnToBody", KeyCode.Mouse1, "幽灵模式下一键回到本体。| Return-to-body key in ghost mode.");

            // Wrapped so that a failure here never aborts the plugin's Awake.
            try { SoulOutInputHandler.SoulScanBoot.BootAsync(); } catch { }

            // PatchAll and the manual patches that follow share this one Harmony instance and id.
            var harmony = new Harmony("SoulOut");
            harmony.PatchAll();
            VanillaSyncBridge.TryInstall(harmony);
            // The bridge's Enabled flag is copied from the setting once, at startup, and is set
            // whether or not TryInstall succeeded.
            VanillaSyncBridge.Enabled = VanillaGhostVisible.Value;

            Patch_OverheadStaminaCompat.Install(harmony);

            var go = new GameObject("SoulOut_Input");
            // DontDestroyOnLoad keeps the input handler alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SoulOutInputHandler>();
        }
    }
}
