/*
 * These xUnit tests build a Host, drive it frame by frame through Run strings and check the ghost
 * mode seen from the local player. They cover what loading sets up, every way of entering and
 * leaving ghost mode, free flight, the sync data sent while flying, the setting that hides the
 * ghost, and the GhostPositionCodec on its own. The tests share static state (IsGhostMode,
 * Instance, LocalGhostObj, PhotonNetwork.Sent, the Plugin settings and VanillaSyncBridge), so a
 * test that changes a setting puts it back in a finally block.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Photon.Pun;
using SoulOut;
using UnityEngine;
using Xunit;
using static Setup;
using static SoulOut.SoulOutInputHandler;

public class GhostModeTests
{
    [Fact]
    public void Load_WritesTheSettings_AppliesEveryPatch_AndKeepsTheInputAcrossLevels()
    {
        new Host();
        var cfg = File.ReadAllText(ConfigPath);
        // The pattern counts lines that start with neither '#' nor '[' and contain " = ", which
        // are the setting assignments, so exactly eleven settings must be written.
        Assert.Equal(11, Regex.Matches(cfg, "^[^#\\[].* = ", RegexOptions.Multiline).Count);
        Assert.Contains("## 按住打开观战轮盘，松开选定。| Hold to open the spectate wheel.\n# Default value: R\n观战轮盘/SpectateWheel = R", cfg);
        // Each patched method is named by its declaring type and method name, so patched property
        // getters appear as get_X, as in "Character.get_observedCharacter".
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var m in new[] { "CharacterInput.Sample", "MainCameraMovement.LateUpdate", "Character.get_observedCharacter",
            "Character.SetRotation", "CharacterItems.DoSwitching", "GUIManager.UpdatePaused", "CharacterSyncer.OnDataReceived",
            "CharacterSyncer.Update", "CharacterSyncer.GetDataToWrite", "PlayerGhost.Update", "PointPinger.DoPing",
            "PointPinger.get_canPing", "PointPinger.ReceivePoint_Rpc", "PointPing.Go", "OverheadStaminaNameplate.GetDistanceToViewer" })
            Assert.Contains(m, patched);
        Assert.True(VanillaSyncBridge.Installed);
        // Building a second Host must still leave an Instance named SoulOut_Input.
        new Host();
        Assert.Equal("SoulOut_Input", Instance.name);
    }

    [Fact]
    public void SoulOutKey_ReturnKeyAndEsc_EachBringTheCameraBack_EscWithoutThePauseMenu()
    {
        var h = new Host();
        // All three ways back are checked in turn: pressing G again, Mouse1 and Esc.
        foreach (var back in new[] { "G", "Mouse1", "Esc" })
        {
            h.Run("G");
            Assert.True(IsGhostMode);
            h.Run("W x10");
            // After ten frames of W the camera must have left the head, so the later return to the
            // head is a real change.
            Assert.NotEqual(h.Player.Head, h.Camera.transform.position);
            h.Run(back);
            Assert.False(IsGhostMode);
            Near(h.Player.Head, h.Camera.transform.position);
            // Esc that ends ghost mode must not also open the pause menu.
            Assert.False(h.Gui.pauseMenuOpen);
            // An empty run separates the rounds, so the next G does not follow straight on from
            // the previous key.
            h.Run("");
        }
        // Modded peers were told: the frozen yaw, the ghost state on and off, and the view pose meanwhile.
        var sent = string.Join("; ", PhotonNetwork.Sent);
        // Each expected string is matched as a substring of the joined log; the third one has no
        // closing brace, so further payload entries after it are allowed.
        foreach (var e in new[] { "event 162 {0:1397706581, 1:1, 2:0}", "event 164 {0:1397706581, 1:1, 2:1}", "event 163 {0:1397706581, 1:1, 2:0", "event 164 {0:1397706581, 1:1, 2:0}" })
            Assert.Contains(e, sent);
        // Outside ghost mode Esc keeps its usual job and opens the pause menu.
        h.Run("Esc");
        Assert.True(h.Gui.pauseMenuOpen);
    }

    [Fact]
    public void WithoutALocalCharacter_GDoesNothing_AndLosingItEndsGhostMode()
    {
        var h = new Host();
        h.Run("G");
        // Destroying the body during ghost mode must end ghost mode and clear LocalGhostObj by the
        // next frame, and G must then do nothing.
        Object.Destroy(h.Player.gameObject);
        h.Run("");
        Assert.False(IsGhostMode);
        Assert.Null(LocalGhostObj);
        h.Run("G");
        Assert.False(IsGhostMode);
    }

    [Fact]
    public void Flight_MovesAndTurnsTheGhostAndTheCamera_NotTheBody()
    {
        var h = new Host();
        h.Run("G");
        var start = Instance.GhostPos;
        h.Run("W x30");
        h.Run("");
        // Thirty frames of W move the ghost 4 units along +z from its start.
        Near(start + new Vector3(0f, 0f, 4f), Instance.GhostPos);
        h.Run("Space LeftShift x30");
        h.Run("");
        // Thirty frames of Space with LeftShift add 12 units of height on top of the earlier (0,
        // 0, 4).
        Near(start + new Vector3(0f, 12f, 4f), Instance.GhostPos);
        h.Run("LeftControl x30");
        h.Run("mx=45");
        h.Run("W x30");
        h.Run("");
        // Thirty frames of LeftControl take 4 units off the height (12 to 8), and after mx=45
        // thirty frames of W move 4 units along +x instead of +z.
        Near(start + new Vector3(4f, 8f, 4f), Instance.GhostPos);
        Near(Instance.GhostPos, h.Camera.transform.position);
        Near(Vector3.right, h.Camera.transform.forward);
        // The body stays at the origin and its look values stay at zero, so flight changes only
        // the ghost and the camera.
        Near(Vector3.zero, h.Player.transform.position);
        Assert.Equal(Vector2.zero, h.Player.data.lookValues);
    }

    [Fact]
    public void InGhostMode_TheSyncDataPlacesTheGhostForPlayersWithoutTheMod()
    {
        var h = new Host();
        h.Run("mx=10");
        var look = h.Player.data.lookValues;
        h.Run("G");
        h.Run("W D Space x30");
        h.Run("");
        Assert.True(LocalGhostObj != null);
        Near(Instance.GhostPos, LocalGhostObj.transform.position);
        // The ghost object and the position other players decode from the sync data both match
        // GhostPos, while the body's own look values stay as they were before G.
        Near(Instance.GhostPos, h.GhostSeenByOthers());
        Assert.Equal(look, h.Player.data.lookValues);
        Assert.NotEqual(look, CharacterSyncer.LastWritten.lookValues);
        // Far off, it is sent MaxDistance from the point above the body, in the same direction.
        Instance.GhostPos = new Vector3(900f, 1.5f, 1200f);
        h.Run("");
        Near(new Vector3(600f, 1.5f, 800f), h.GhostSeenByOthers());
        h.Run("Esc");
        // After Esc the sync data again carries the body's real look values and spectate zoom.
        Assert.Equal(h.Player.data.lookValues, CharacterSyncer.LastWritten.lookValues);
        Assert.Equal(h.Player.data.spectateZoom, CharacterSyncer.LastWritten.spectateZoom);
    }

    [Fact]
    public void WithGhostVisibilityOff_GhostModeWorksWithoutAGhostObject()
    {
        var h = new Host();
        // As Awake takes the setting at the next start.
        Plugin.VanillaGhostVisible.Value = false;
        VanillaSyncBridge.Enabled = false;
        try
        {
            h.Run("G");
            h.Run("W x30");
            Assert.True(IsGhostMode);
            Assert.Null(LocalGhostObj);
            // With the setting off no PlayerGhost exists and nothing is instantiated over the
            // network, yet the camera still follows GhostPos and the sync data keeps the body's
            // look values.
            Assert.Equal(0, Host.Count("PlayerGhost"));
            Assert.DoesNotContain(PhotonNetwork.Sent, s => s.StartsWith("instantiate"));
            Near(Instance.GhostPos, h.Camera.transform.position);
            Assert.Equal(h.Player.data.lookValues, CharacterSyncer.LastWritten.lookValues);
        }
        finally
        {
            Plugin.VanillaGhostVisible.Value = true;
            VanillaSyncBridge.Enabled = true;
        }
    }

    [Fact]
    public void Codec_RefusesWhatItCannotEncode()
    {
        var center = new Vector3(0f, 1f, 0f);
        // Three refusals: a NaN position, a goal exactly at the point 0.5 above the centre, which
        // gives no direction, and an infinite goal.
        Assert.False(GhostPositionCodec.TrySolveDirection(new Vector3(float.NaN, 0f, 0f), center, out _));
        Assert.False(GhostPositionCodec.TrySolveDirection(center, center + Vector3.up * 0.5f, out _));
        Assert.False(GhostPositionCodec.TryEncodeLook(center, new Vector3(float.PositiveInfinity, 0f, 0f), Vector2.zero, false, Vector2.zero, out _));
    }

    [Fact]
    public void Codec_KeepsTheYawNearTheLastOne_AndTheGhostOnItsGoal()
    {
        var center = new Vector3(0f, 1f, 0f);
        // The goal is built with the codec's own mapping: 5 units back from the point 0.5 above
        // the centre, along the direction of look (-10, 20).
        var goal = center + Vector3.up * 0.5f - GhostPositionCodec.DirectionFromLook(new Vector2(-10f, 20f)) * 5f;
        Assert.True(GhostPositionCodec.TrySolveDirection(center, goal, out var dir));
        var look = GhostPositionCodec.DirectionToLook(dir);
        Assert.Equal(-10f, look.x, 3);
        Assert.Equal(20f, look.y, 3);
        // With the previous yaw at 700 the encoder picks the equivalent yaw nearest to it: -10 +
        // 720 = 710 is 10 away, while -10 + 360 = 350 would be 350 away.
        Assert.True(GhostPositionCodec.TryEncodeLook(center, goal, new Vector2(look.x, look.y), true, new Vector2(700f, 0f), out var e));
        Assert.Equal(710f, e.LookValues.x, 3);
        // Yaw 710 gives the same direction as -10, so the encoded look and zoom rebuild the goal
        // to within 0.001.
        Near(goal, center + Vector3.up * 0.5f - GhostPositionCodec.DirectionFromLook(e.LookValues) * e.Zoom, 0.001f);
    }
}
