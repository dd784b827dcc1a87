// The host's part: a small level, the plug-in loaded as the loader loads it, frames run from typed input, and what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using SoulOut;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Host
{
    /// <summary>
    /// Every frame advances by this fixed step of one sixtieth of a second, so a run of typed lines
    /// gives the same result whatever the wall-clock speed.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Static, so it outlives one Host: a second Host builds a new level but does not load the
    /// plug-in a second time.
    /// </summary>
    static bool _pluginLoaded;

    public readonly Camera Camera;
    public readonly Character Player, Player2;
    public readonly GUIManager Gui;
    /// <summary>
    /// Player 2's last sent sync state, starting where player 2 spawns, 10 m along +z, with yaw 180
    /// so it faces back toward the origin. A "sync" line overwrites only the fields it names and
    /// keeps the rest.
    /// </summary>
    readonly CharacterSyncData _p2 = new CharacterSyncData { position = new Vector3(0f, 0f, 10f), lookValues = new Vector2(180f, 0f), spectateZoom = 4f };
    /// <summary>
    /// PointPings already printed. Report passes HashSet.Add as its filter, and Add returns false
    /// for a ping that is already in the set, so each ping is printed once.
    /// </summary>
    readonly HashSet<PointPing> _pingsShown = new HashSet<PointPing>();

    // Loads a fresh level: ground, a far wall, the local player at the origin looking along +z at player 2
    // (actor 2) 10 m ahead, two items and a chest. The plug-in is loaded once, as at the game's start.
    public Host()
    {
        SceneManager.LoadScene("Level");
        // Unity completes a LoadScene only in the following frame, so one frame runs before any
        // object is made. Without it, the objects would belong to the scene that is being
        // replaced.
        IdleFrame();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        Camera = cam.AddComponent<Camera>();
        cam.AddComponent<MainCameraMovement>();
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Box("Wall", new Vector3(0f, 50f, 250f), new Vector3(400f, 100f, 1f));
        Player = Character.Spawn("Player1", PhotonNetwork.LocalActorNr, Vector3.zero);
        Player2 = Character.Spawn("Player2", 2, _p2.position);
        Player2.data.lookValues = _p2.lookValues;
        // Seeds player 2's syncer with the same state that later "sync" lines change.
        Player2.GetComponent<CharacterSyncer>().OnDataReceived(_p2);
        Gui = new GameObject("GUIManager").AddComponent<GUIManager>();
        Place<Item>("Rope", new Vector3(3f, 0f, 5f));
        Place<Item>("Lantern", new Vector3(-6f, 0f, 20f));
        Place<Luggage>("Chest", new Vector3(10f, 0f, -8f));
        if (!_pluginLoaded)
        {
            _pluginLoaded = true;
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        }
        // One frame runs with the plug-in present. Clearing Sent afterwards means the first Report
        // lists no sends from setup.
        IdleFrame();
        PhotonNetwork.Sent.Clear();
    }

    static void Box(string name, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
    }

    static void Place<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<T>();
    }

    // A line is one frame: the keys held (KeyCode names, 1-4 for the number keys, Esc), mx=/my= mouse motion
    // each frame, xN to run it N times. "@p2 ..." is what player 2's client sends, then one idle frame.
    public void Run(string line)
    {
        // An empty line gives no tokens, so it falls through and runs one frame with nothing held
        // and no mouse motion.
        var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Only "@p2" followed by a verb is routed to player 2.
        if (tokens.Length > 1 && tokens[0] == "@p2")
        {
            FromPlayer2(tokens);
            IdleFrame();
            return;
        }
        var keys = new List<KeyCode>();
        float mx = 0f, my = 0f;
        int count = 1;
        foreach (var t in tokens)
        {
            // For example, "W LeftShift mx=5 x3" holds W and LeftShift with 5 units of mouse X for
            // three frames. "3" becomes Alpha3. A lone "x" is the X key, because a count needs
            // digits after the x. Key names are matched without regard to case.
            if (t.StartsWith("mx=")) mx = Num(t.Substring(3));
            else if (t.StartsWith("my=")) my = Num(t.Substring(3));
            else if (t.Length > 1 && t[0] == 'x' && int.TryParse(t.Substring(1), out var n)) count = n;
            else keys.Add(t == "Esc" ? KeyCode.Escape : t.Length == 1 && char.IsDigit(t[0]) ? KeyCode.Alpha0 + (t[0] - '0') : (KeyCode)Enum.Parse(typeof(KeyCode), t, true));
        }
        RunFrames(keys, mx, my, count);
    }

    /// <summary>
    /// Each of the count frames gets the same keys and mouse motion. A count of zero or less runs
    /// no frame.
    /// </summary>
    static void RunFrames(IEnumerable<KeyCode> keys, float mx, float my, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Input.SetFrame(keys, mx, my);
            EngineLoop.RunFrame(FrameSeconds);
        }
    }

    static void IdleFrame() => RunFrames(new KeyCode[0], 0f, 0f, 1);

    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same on a machine whose locale uses a
    /// decimal comma.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // sync pos=x,y,z look=yaw,pitch zoom=z | event <code> <values> [nomagic] | ghost | ping x y z
    void FromPlayer2(string[] t)
    {
        // A verb that none of the cases names does nothing.
        switch (t[1])
        {
            case "sync":
                foreach (var kv in t.Skip(2))
                {
                    // The text after the first '=' is split on commas. For example, "pos=1,2,3"
                    // gives [1, 2, 3] and "zoom=6" gives [6].
                    var v = kv.Substring(kv.IndexOf('=') + 1).Split(',').Select(Num).ToArray();
                    if (kv.StartsWith("pos=")) _p2.position = new Vector3(v[0], v[1], v[2]);
                    else if (kv.StartsWith("look=")) _p2.lookValues = new Vector2(v[0], v[1]);
                    else if (kv.StartsWith("zoom=")) _p2.spectateZoom = v[0];
                }
                // CharacterSyncData is a class, so a new object is sent each time. The syncer
                // therefore never holds the object in _p2 that later lines go on changing.
                Player2.GetComponent<CharacterSyncer>().OnDataReceived(new CharacterSyncData { position = _p2.position, lookValues = _p2.lookValues, spectateZoom = _p2.spectateZoom });
                break;
            case "event":
                byte code = byte.Parse(t[2]);
                // The numbers after the event code, with "nomagic" dropped wherever it appears in
                // the line.
                var a = t.Skip(3).Where(s => s != "nomagic").Select(Num).ToArray();
                var payload = new Dictionary<byte, object>();
                // Without the magic number in key 0, the handler's OnEvent ignores the payload.
                // "nomagic" tests exactly that.
                if (!t.Contains("nomagic")) payload[0] = Patch_PingOffsetFromGhost.PingOwnerMagic;
                // A ping-owner payload is {1: point, 2: actor 2}. The other codes send {1: actor
                // 2, 2: first value}, and a view-yaw payload adds {3: second value}. For example,
                // a view-yaw event with "90 -10" gives {0: magic, 1: 2, 2: 90f, 3: -10f}.
                if (code == Patch_PingOffsetFromGhost.PingOwnerEventCode) { payload[1] = new Vector3(a[0], a[1], a[2]); payload[2] = 2; }
                else
                {
                    payload[1] = 2;
                    // The ghost state must be boxed as an int, because OnEvent unboxes it as one.
                    // A boxed float would throw inside OnEvent's try, and the event would be
                    // dropped.
                    if (code == Patch_PingOffsetFromGhost.GhostStateEventCode) payload[2] = (int)a[0];
                    else payload[2] = a[0];
                    if (code == Patch_PingOffsetFromGhost.ViewYawEventCode) payload[3] = a[1];
                }
                // Handed straight to the client's OnEvent, as an event arriving from the network
                // would be.
                PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, CustomData = payload });
                break;
            case "ghost":
                // Player 2's game ghost arrives over the network.
                var go = new GameObject("PlayerGhost");
                go.AddComponent<PhotonView>().OwnerActorNr = 2;
                // Owned by actor 2, so this ghost is player 2's and not the local player's.
                go.AddComponent<PlayerGhost>().RPCA_InitGhost(Player2.photonView, Player2.photonView);
                break;
            case "ping":
                // Player 2's ping arrives through the view of the character nearest the point, as its plug-in sends it.
                var point = new Vector3(Num(t[2]), Num(t[3]), Num(t[4]));
                // Picks the character whose Center is nearest the point by squared distance.
                // OrderBy is stable, so on a tie the one listed first in AllCharacters wins.
                var nearest = Character.AllCharacters.OrderBy(c => (c.Center - point).sqrMagnitude).First();
                nearest.GetComponent<PointPinger>().ReceivePoint_Rpc(point, Vector3.up);
                break;
        }
    }

    // Where a player without the plug-in puts this player's ghost, from the sync data last written.
    public Vector3 GhostSeenByOthers()
    {
        // LastWritten is null until sync data has been written. Report calls this only after
        // checking for that.
        var d = CharacterSyncer.LastWritten;
        var ghost = SoulOutInputHandler.LocalGhostObj != null ? SoulOutInputHandler.LocalGhostObj.GetComponent<PlayerGhost>() : null;
        // If the local network ghost has a target, the ghost is placed relative to that target;
        // otherwise it is placed relative to the player's own body.
        var target = ghost != null && ghost.m_target != null ? ghost.m_target : Player;
        // The ghost sits zoom metres from the target centre, against the look's direction, and 0.5
        // m up. For example, zoom 4 puts it 4 m behind the centre along the view line and half a
        // metre higher.
        return target.Center - HelperFunctions.LookToDirection(d.lookValues) * d.spectateZoom + Vector3.up * 0.5f;
    }

    public static int Count(string objectName) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == objectName);

    /// <summary>
    /// Only labels active in the hierarchy are joined, so hidden ones such as an unused spectate
    /// label add nothing.
    /// </summary>
    public static string Hud() => string.Join(" | ", UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().Where(l => l.gameObject.activeInHierarchy).Select(l => l.text));

    static string Name(Character c) => c == null ? "-" : c.characterName;

    /// <summary>
    /// Building the report also clears Sent, so each report lists only what was sent since the
    /// previous one.
    /// </summary>
    public string Report()
    {
        var sb = new StringBuilder();
        sb.Append($"frame {Time.frameCount} | ghost {(SoulOutInputHandler.IsGhostMode ? "on" : "off")} | body {Player.transform.position} | camera {Camera.transform.position}")
          .Append($" | spectating {Name(SoulOutInputHandler.CurrentSpectateTarget)} | slot {Player.GetComponent<CharacterItems>().currentSelectedSlot + 1} | pause {(Gui.pauseMenuOpen ? "open" : "shut")}\n");
        sb.Append($"  HUD: {Hud()}\n");
        // Identical sends are grouped: the same message sent three times prints once with " x3".
        if (PhotonNetwork.Sent.Count > 0)
            sb.Append("  sent: ").Append(string.Join("; ", PhotonNetwork.Sent.GroupBy(s => s).Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key))).Append('\n');
        PhotonNetwork.Sent.Clear();
        var d = CharacterSyncer.LastWritten;
        if (d != null) sb.Append($"  sync written: look {d.lookValues} zoom {d.spectateZoom:F2} -> others see the ghost at {GhostSeenByOthers()}\n");
        if (SoulOutInputHandler.LocalGhostObj != null) sb.Append($"  network ghost at {SoulOutInputHandler.LocalGhostObj.transform.position}\n");
        sb.Append($"  player 2: body {Player2.transform.position} rig yaw {Player2.refs.rigCreator.transform.rotation.eulerAngles.y:F1} look {Player2.data.lookValues}");
        if (Player2.Ghost != null) sb.Append($" | its ghost at {Player2.Ghost.transform.position} yaw {Player2.Ghost.transform.rotation.eulerAngles.y:F1} pitch {Player2.Ghost.transform.rotation.eulerAngles.x:F1}");
        sb.Append($" | nameplate distance {OverheadStaminaNameplate.GetDistanceToViewer(Player2):F2}\n");
        foreach (var p in UnityEngine.Object.FindObjectsOfType<PointPing>().Where(_pingsShown.Add))
            sb.Append($"  ping at {p.transform.position} by {Name(p.character)}, arm pointing: {(p.character.refs.animations.point == p ? "yes" : "no")}, marker forward {p.transform.forward}\n");
        // Counts objects by the names the handler gives its wave visuals.
        int ring = Count("SoulOut_WaveRing"), outlines = Count("SoulOut_Outline"), ripple = Count("SoulOut_Ripple");
        if (ring + outlines + ripple > 0) sb.Append($"  scan wave: ring {ring}, outlines {outlines}, ripple {ripple}\n");
        return sb.ToString();
    }
}
