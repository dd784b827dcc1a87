/*
 * These tests put the Host into ghost mode and press the probe keys 1 to 4, checking the HUD
 * report for items, chests, players and terrain, and that a probe key does not change the body's
 * selected item slot. They also check that the wave, outline and ripple objects appear and later
 * go away as the two Plugin settings allow.
 */
using SoulOut;
using UnityEngine;
using Xunit;

public class ProbeTests
{
    // From the camera's pose at (0, 1.6, 0): the items at (3,0,5) and (-6,0,20), the chest at (10,0,-8), player 2 at (0,0,10).
    [Theory]
    [InlineData("1", "Items: 2 found, nearest Rope 6.0 m")]
    [InlineData("2", "Chests: 1 found, nearest Chest 12.9 m")]
    [InlineData("3", "Players: 1 found, nearest Player2 10.1 m")]
    public void AProbe_ReportsWhatIsAroundTheGhost_AndKeepsTheBodysSlot(string key, string report)
    {
        var h = new Host();
        h.Run("G");
        h.Run(key);
        Assert.Equal(report, Host.Hud());
        Assert.Equal(0, h.Player.GetComponent<CharacterItems>().currentSelectedSlot);
        h.Run("Esc");
        h.Run(key);
        // Outside ghost mode the same key selects a slot: '1' to '3' give slots 0 to 2.
        Assert.Equal(key[0] - '1', h.Player.GetComponent<CharacterItems>().currentSelectedSlot);
    }

    [Fact]
    public void TheTerrainProbe_GivesTheHeightAboveGround_OrNothingInRange()
    {
        var h = new Host();
        h.Run("G");
        h.Run("4");
        Assert.Equal("Terrain: 1.6 m above ground", Host.Hud());
        // Raised to height 100, the ghost is out of the probe's range.
        SoulOutInputHandler.Instance.GhostPos = new Vector3(0f, 100f, 0f);
        h.Run("");
        h.Run("4");
        Assert.Equal("Terrain: nothing in range", Host.Hud());
    }

    [Fact]
    public void TheWave_ShowsAndGoes_AndItsSettingsHideIt()
    {
        var h = new Host();
        h.Run("G");
        try
        {
            foreach (var (wave, ripple) in new[] { (true, true), (true, false), (false, true) })
            {
                Plugin.WaveVisible.Value = wave;
                Plugin.RippleVisible.Value = ripple;
                h.Run("1");
                h.Run("x90");
                Assert.Equal("Items: 2 found, nearest Rope 6.0 m", Host.Hud());
                // With the wave on there is one ring and an outline for each of the two items; the
                // ripple shows only when both settings are on.
                Assert.Equal(wave ? 1 : 0, Host.Count("SoulOut_WaveRing"));
                Assert.Equal(wave ? 2 : 0, Host.Count("SoulOut_Outline"));
                Assert.Equal(wave && ripple ? 1 : 0, Host.Count("SoulOut_Ripple"));
                h.Run("x150");
                // After 150 more frames every wave, outline and ripple object has gone.
                Assert.Equal(0, Host.Count("SoulOut_WaveRing") + Host.Count("SoulOut_Outline") + Host.Count("SoulOut_Ripple"));
            }
        }
        finally
        {
            Plugin.WaveVisible.Value = true;
            Plugin.RippleVisible.Value = true;
        }
    }
}
