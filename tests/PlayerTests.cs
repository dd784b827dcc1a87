/*
 * These tests drive a Host with a second character, Player2, through Run strings, including "@p2"
 * lines that stand for events, sync data and pings arriving from that player. Read together, the
 * events 162, 163, 164 and 161 set a frozen body yaw, a ghost view pose, the ghost state and the
 * owner of the next ping. The tests check that such events move another player's body and ghost,
 * that events without the magic value are ignored, and how spectating works by aiming or by the
 * wheel. They also cover pings fired from the ghost and the distance used by nameplates.
 */
using System.Linq;
using Photon.Pun;
using SoulOut;
using UnityEngine;
using Xunit;
using static Setup;
using static SoulOut.SoulOutInputHandler;

// Other players: their ghost events, spectating them, and pings.
public class PlayerTests
{
    /// <summary>
    /// Quaternion.eulerAngles gives yaw in the range 0 to 360, so a look yaw of 200 reads back as
    /// 200, not -160.
    /// </summary>
    static float RigYaw(Character c) => c.refs.rigCreator.transform.rotation.eulerAngles.y;

    [Fact]
    public void GhostEventsFromPlayer2_FreezeItsBody_PlaceAndTurnItsGhost_AndOwnItsPing()
    {
        var h = new Host();
        var p2 = h.Player2;
        h.Run("@p2 ghost");
        h.Run("@p2 event 164 1");
        h.Run("@p2 event 162 90");
        h.Run("@p2 sync look=200,10 zoom=5");
        h.Run("x120");
        // With the ghost state on and a frozen yaw of 90, the body's rig keeps facing 90 even
        // though the synced look yaw is 200.
        Assert.Equal(90f, RigYaw(p2), 1);
        var ghost = p2.Ghost.transform;
        // The ghost sits 5 units (the synced zoom) back from Player2's centre along its look
        // direction, raised 0.5, which is the same mapping as the codec test.
        Near(p2.Center - GhostPositionCodec.DirectionFromLook(new Vector2(200f, 10f)) * 5f + Vector3.up * 0.5f, ghost.position);
        h.Run("@p2 event 163 45 -10");
        h.Run("x120");
        // After the view-pose event (yaw 45, pitch -10) and 120 frames, the ghost's rotation must
        // be within one degree of that pose.
        Assert.True(Quaternion.Angle(Quaternion.Euler(-10f, 45f, 0f), ghost.rotation) < 1f);
        // An event 161 just before the ping makes the ping Player2's own, with no pointing
        // animation.
        h.Run("@p2 event 161 3 0 5");
        h.Run("@p2 ping 3 0 5");
        Assert.Same(p2, Object.FindObjectOfType<PointPing>().character);
        Assert.Null(p2.refs.animations.point);

        h.Run("@p2 event 164 0");
        h.Run("x120");
        // Once the ghost state is off, the rig follows the synced look yaw of 200 again, and the
        // ghost returns to the look-derived pose facing along that direction.
        Assert.Equal(200f, RigYaw(p2), 0);
        var dir = HelperFunctions.LookToDirection(p2.data.lookValues);
        Near(p2.Center - dir * 5f + Vector3.up * 0.5f, ghost.position);
        Assert.True(Quaternion.Angle(Quaternion.LookRotation(dir), ghost.rotation) < 1f);
    }

    [Fact]
    public void AGhostEventWithoutTheMagic_ChangesNothing()
    {
        var h = new Host();
        // Events marked nomagic must be ignored: the rig follows the look yaw of 200 and no ghost
        // is active for 2.
        h.Run("@p2 event 164 1 nomagic");
        h.Run("@p2 event 162 90 nomagic");
        h.Run("@p2 sync look=200,0");
        h.Run("x120");
        Assert.Equal(200f, RigYaw(h.Player2), 0);
        Assert.False(Patch_PingOffsetFromGhost.IsGhostActive(2));
    }

    [Fact]
    public void AimingAtPlayer2_FollowsIt_AndAimingAtTheSkyChangesNothing()
    {
        var h = new Host();
        h.Run("G");
        h.Run("my=10");
        h.Run("Mouse0");
        // Aiming upward and clicking selects nothing; aiming back down at Player2 and clicking
        // makes it the spectate target, the observed character and the ghost's target.
        Assert.Null(CurrentSpectateTarget);
        h.Run("my=-10");
        h.Run("Mouse0");
        Assert.Same(h.Player2, CurrentSpectateTarget);
        Assert.Same(h.Player2, Character.observedCharacter);
        Assert.Same(h.Player2, LocalGhostObj.GetComponent<PlayerGhost>().m_target);
        Assert.Equal("Spectating Player2", Host.Hud());
        h.Run("@p2 sync pos=6,0,10");
        h.Run("mx=20");
        // While spectating, the camera orbits 4 units behind Player2's centre along its own
        // forward, even after Player2 moves and the mouse turns.
        Near(h.Player2.Center - h.Camera.transform.forward * 4f, h.Camera.transform.position);
        // Spectating moves only the camera; others still see the ghost at GhostPos.
        Near(Instance.GhostPos, h.GhostSeenByOthers());
    }

    [Fact]
    public void TheWheel_PicksThePlayerThePointerPointsTo_NotNearTheCentre()
    {
        var h = new Host();
        h.Run("G");
        // Holding R with a small pointer move (mx=2 over three frames) stays near the wheel's
        // centre, so releasing it selects nothing.
        h.Run("R mx=2 x3");
        h.Run("");
        Assert.Null(CurrentSpectateTarget);
        h.Run("R");
        Assert.Equal("Player2", Host.Hud());
        h.Run("R mx=3 my=15");
        // With the pointer moved far enough, Player2 is marked with "> <", and releasing R selects
        // it.
        Assert.Equal("> Player2 <", Host.Hud());
        h.Run("");
        Assert.Same(h.Player2, CurrentSpectateTarget);
        Assert.Equal("Spectating Player2", Host.Hud());
    }

    [Fact]
    public void MoveInputOrTheTargetLeaving_EndsTheSpectate_AndTheGhostFliesOnFromTheCamera()
    {
        var h = new Host();
        h.Run("G");
        h.Run("Mouse0");
        var from = h.Camera.transform.position;
        h.Run("S x30");
        h.Run("");
        Assert.Null(CurrentSpectateTarget);
        Assert.Same(h.Player, Character.observedCharacter);
        Assert.Same(h.Player, LocalGhostObj.GetComponent<PlayerGhost>().m_target);
        // Move input ends the spectate, and the ghost flies on from where the camera was: thirty
        // frames of S put the camera 4 units back along its forward.
        Near(from - h.Camera.transform.forward * 4f, h.Camera.transform.position);
        h.Run("Mouse0");
        Assert.Same(h.Player2, CurrentSpectateTarget);
        // When the target is destroyed, the spectate ends, the ghost's target falls back to the
        // local player and the HUD is cleared.
        Object.Destroy(h.Player2.gameObject);
        h.Run("");
        Assert.Null(CurrentSpectateTarget);
        Assert.Same(h.Player, LocalGhostObj.GetComponent<PlayerGhost>().m_target);
        Assert.Equal("", Host.Hud());
    }

    [Fact]
    public void AGhostPing_LandsOnTheFarWallAsThePlayersOwn_NotPointing_OncePerCooldown()
    {
        var h = new Host();
        h.Run("G");
        h.Run("Mouse2");
        var ping = Object.FindObjectOfType<PointPing>();
        // A ghost ping lands on the far wall at z 249.5 and belongs to the local player, with no
        // pointing animation, and it is announced with event 161.
        Assert.Equal(249.5f, ping.transform.position.z, 2);
        Assert.Same(h.Player, ping.character);
        Assert.Same(h.Player2, h.Player2.GetComponent<PointPinger>().character);
        Assert.Null(h.Player.refs.animations.point);
        Assert.Contains(PhotonNetwork.Sent, s => s.StartsWith("event 161"));
        // Seen head-on on the wall, the marker turns from the surface toward the viewer.
        Near(Vector3.down, ping.transform.forward);
        h.Run("");
        h.Run("Mouse2");
        h.Run("my=30 x60");
        h.Run("Mouse2");
        // Whatever the repeated Mouse2 presses do, only one PointPing exists afterwards.
        Assert.Single(Object.FindObjectsOfType<PointPing>());
    }

    [Fact]
    public void OutsideGhostMode_ThePingIsTheGames()
    {
        var h = new Host();
        h.Run("my=-10");
        h.Run("Mouse2");
        var ping = Object.FindObjectOfType<PointPing>();
        // Outside ghost mode the ping is the ordinary one: a ray from height 1.6 pitched 10
        // degrees down meets the ground at z = 1.6 / tan 10° ≈ 9.07.
        Near(new Vector3(0f, 0f, 1.6f / Mathf.Sin(10f * Mathf.Deg2Rad) * Mathf.Cos(10f * Mathf.Deg2Rad)), ping.transform.position);
        Assert.Same(ping, h.Player.refs.animations.point);
        Assert.DoesNotContain(PhotonNetwork.Sent, s => s.StartsWith("event 161"));
    }

    [Fact]
    public void TheNameplateDistance_IsFromTheCameraInGhostMode_FromTheBodyOtherwise()
    {
        var h = new Host();
        h.Run("G");
        h.Run("S x30");
        // In ghost mode the distance is taken from the camera; after Esc it is taken from the
        // body's centre.
        Assert.Equal(Vector3.Distance(h.Camera.transform.position, h.Player2.Center), OverheadStaminaNameplate.GetDistanceToViewer(h.Player2), 3);
        h.Run("Esc");
        Assert.Equal(Vector3.Distance(h.Player.Center, h.Player2.Center), OverheadStaminaNameplate.GetDistanceToViewer(h.Player2), 3);
    }
}
