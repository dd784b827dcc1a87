/*
 * Runs the mod's ghost mode as a MonoBehaviour. Every Update first ages the probe waves. Outside
 * ghost mode it only watches for the key that enters it; in ghost mode it reads keys to leave,
 * pick a spectate target by aim or with a hold-and-release wheel, run probes and fly. Entering
 * captures the camera pose, may take over or spawn a networked PlayerGhost, and broadcasts through
 * Patch_PingOffsetFromGhost. Leaving reverses those steps. Static fields share state with the
 * patches and the host. Incoming Photon events that carry the magic number are decoded in OnEvent
 * and passed to that same patch class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace SoulOut
{
    /// <summary>
    /// The one input object Plugin.Awake creates: leaves and returns to the body, flies the ghost,
    /// spectates, probes, and applies the ghost events that other modded players send.
    /// </summary>
    public class SoulOutInputHandler : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object.
        /// WriteGhostTransform does nothing when it is null.
        /// </summary>
        public static SoulOutInputHandler Instance;
        public static bool IsGhostMode;
        // Patch_BlockInputAtSource copies these from the body's sampled input before zeroing it.
        public static Vector2 GameMoveInput;
        public static bool GameJumpHeld;
        public static bool GameCrouchHeld;
        public static bool SprintHeldThisFrame;
        /// <summary>
        /// The frame number of the Esc press that ended ghost mode. The starting value of -1
        /// matches no frame.
        /// </summary>
        public static int EscMenuSuppressFrame = -1;
        /// <summary>
        /// The network ghost this player drives. It is set only when ghost mode starts with the
        /// ghost visible, and it is null again after ExitGhost.
        /// </summary>
        public static GameObject LocalGhostObj;
        public static Character CurrentSpectateTarget;

        /// <summary>
        /// The ghost camera's pose. WriteGhostTransform copies it onto the network ghost.
        /// </summary>
        public Vector3 GhostPos;
        public Quaternion GhostRot = Quaternion.identity;

        /// <summary>
        /// The fly speed is 8 m/s, and sprinting triples it to 24 m/s. The mouse turns the view 2
        /// degrees per axis unit. Pitch is held within 89 degrees, short of straight up or down.
        /// </summary>
        const float FlySpeed = 8f, SprintFactor = 3f, TurnSpeed = 2f, PitchLimit = 89f;
        /// <summary>
        /// The view yaw is broadcast at most five times a second.
        /// </summary>
        const float ViewPoseInterval = 0.2f;
        /// <summary>
        /// Spectating orbits 4 m from the target. Aiming needs a target within 5 degrees. Wheel
        /// labels sit 200 units from the centre, and a pointer within 10 units picks nothing.
        /// </summary>
        const float SpectateDistance = 4f, AimDegrees = 5f, WheelRadius = 200f, WheelDeadZone = 10f;
        /// <summary>
        /// A probe reaches 60 m. Its ring reaches full size after 1.5 s, and the whole wave is
        /// removed at 3.5 s.
        /// </summary>
        const float ProbeRange = 60f, WaveGrowSeconds = 1.5f, WaveLifeSeconds = 3.5f;

        float _yaw, _pitch, _nextViewPose;
        /// <summary>
        /// The owner actor number, recorded on entry so that exit can clear the per-actor records
        /// even after the body is gone. It is -1 when there is no photon view.
        /// </summary>
        int _actor = -1;
        readonly GhostTakeover _takeover = new GhostTakeover();
        /// <summary>
        /// True only when this handler spawned the network ghost. Only then does ExitGhost destroy
        /// it; a ghost the game already had goes back through _takeover.
        /// </summary>
        bool _ghostIsOurs;
        TextMeshProUGUI _spectateLabel, _probeLabel;

        bool _wheelOpen;
        Vector2 _wheelPointer;
        /// <summary>
        /// An index into _wheelPlayers and _wheelLabels, which OpenWheel fills in the same order.
        /// -1 means nothing is picked.
        /// </summary>
        int _wheelPick = -1;
        readonly List<Character> _wheelPlayers = new List<Character>();
        readonly List<TextMeshProUGUI> _wheelLabels = new List<TextMeshProUGUI>();

        /// <summary>
        /// One probe's visuals. Pending holds the found targets, nearest first, still waiting for
        /// an outline. Made holds every object created for the wave, so all of them are destroyed
        /// together.
        /// </summary>
        class Wave
        {
            public float Start, GroundDepth;
            public GameObject Ring, Ripple;
            public List<KeyValuePair<float, Transform>> Pending;
            public readonly List<GameObject> Made = new List<GameObject>();
        }
        readonly List<Wave> _waves = new List<Wave>();

        /// <summary>
        /// Looks up the game's item and chest types off the main thread, so startup doesn't wait on
        /// the scan of every assembly.
        /// </summary>
        public static class SoulScanBoot
        {
            static Task<Type[]> _boot;

            public static void BootAsync()
            {
                // Only the first call starts the lookup; later calls do nothing.
                if (_boot == null)
                    _boot = Task.Run(() => new[] { GameType("Item"), GameType("Luggage") });
            }

            // The game's own assembly first: a runtime assembly loaded earlier can hold a nested type
            // of the same simple name, which FindTypeByName would return.
            static Type GameType(string name)
            {
                return typeof(Character).Assembly.GetType(name) ?? ReflectionHelper.FindTypeByName(name);
            }

            // A probe before the lookup has finished waits for it.
            internal static Type ItemType { get { return _boot != null ? _boot.Result[0] : null; } }
            /// <summary>
            /// Both types are null until BootAsync has run. Probe then searches nothing and reports
            /// nothing in range.
            /// </summary>
            internal static Type ChestType { get { return _boot != null ? _boot.Result[1] : null; } }
        }

        void Awake()
        {
            Instance = this;
            _spectateLabel = MakeLabel("SoulOut_Spectate");
            _probeLabel = MakeLabel("SoulOut_Probe");
            // Unsubscribed in OnDestroy, so a destroyed handler receives no more events.
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        void OnDestroy()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Each label is parented to the handler and starts hidden; the caller shows it.
        /// </summary>
        TextMeshProUGUI MakeLabel(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.SetActive(false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        void Update()
        {
            // Runs before the ghost-mode check, so waves started before leaving still grow and are
            // removed.
            UpdateWaves();
            var self = Character.localCharacter;
            if (!IsGhostMode)
            {
                // No local character means no level is loaded.
                if (self != null && Input.GetKeyDown(Plugin.SoulOutKey.Value)) EnterGhost(self);
                return;
            }
            // The level unloaded and took the body with it.
            if (self == null) { ExitGhost(null); return; }

            bool esc = Input.GetKeyDown(KeyCode.Escape);
            // Esc, the soul-out key pressed again, or the return key ends ghost mode.
            if (esc || Input.GetKeyDown(Plugin.SoulOutKey.Value) || Input.GetKeyDown(Plugin.ReturnBodyKey.Value))
            {
                // The same Esc press must not open the pause menu as well.
                if (esc) EscMenuSuppressFrame = Time.frameCount;
                ExitGhost(self);
                return;
            }

            // The wheel is handled first because Fly reads _wheelOpen to decide whether the mouse
            // turns the view.
            UpdateWheel();
            if (Input.GetKeyDown(Plugin.SpectateKey.Value))
            {
                var aimed = AimedCharacter();
                if (aimed != null) SetSpectateTarget(aimed);
            }
            if (Input.GetKeyDown(Plugin.ProbeItemKey.Value)) Probe("Items", SoulScanBoot.ItemType);
            if (Input.GetKeyDown(Plugin.ProbeChestKey.Value)) Probe("Chests", SoulScanBoot.ChestType);
            if (Input.GetKeyDown(Plugin.ProbePlayerKey.Value)) Probe("Players", typeof(Character));
            if (Input.GetKeyDown(Plugin.ProbeTerrainKey.Value)) ProbeTerrain();

            // Move input or a target that has gone away ends a spectate; the ghost flies on from
            // where the camera is.
            if ((object)CurrentSpectateTarget != null && (CurrentSpectateTarget == null || GameMoveInput != Vector2.zero))
                SetSpectateTarget(null);
            Fly();

            if (Time.time >= _nextViewPose)
            {
                _nextViewPose = Time.time + ViewPoseInterval;
                Patch_PingOffsetFromGhost.BroadcastViewYaw(self);
            }
        }

        void EnterGhost(Character self)
        {
            var cam = Camera.main;
            // Without a main camera, the ghost starts at the body's centre with no rotation.
            GhostPos = cam != null ? cam.transform.position : self.Center;
            GhostRot = cam != null ? cam.transform.rotation : Quaternion.identity;
            Vector3 e = GhostRot.eulerAngles;
            _yaw = e.y;
            // eulerAngles.x runs from 0 to 360, so a pitch above 180 is made negative. For
            // example, 350 becomes -10, which keeps Fly's clamp to ±89 working.
            _pitch = e.x > 180f ? e.x - 360f : e.x;
            IsGhostMode = true;
            _actor = self.photonView != null ? self.photonView.OwnerActorNr : -1;
            if (Plugin.GhostVisible) TakeOverGhost(self);
            Patch_PingOffsetFromGhost.BroadcastFreezeYaw(self);
            Patch_PingOffsetFromGhost.BroadcastGhostState(self, true);
            // Zero makes the first ghost frame broadcast the view yaw at once.
            _nextViewPose = 0f;
        }

        void TakeOverGhost(Character self)
        {
            PlayerGhost pg = self.Ghost;
            // The game's own ghost is reused when there is one; otherwise a new one is spawned and
            // this handler owns it.
            _ghostIsOurs = pg == null;
            if (_ghostIsOurs)
            {
                // Made the way the game makes a ghost, so players without the mod see it too.
                var go = PhotonNetwork.Instantiate("PlayerGhost", GhostPos, GhostRot);
                pg = go.GetComponent<PlayerGhost>();
                // RpcTarget.All includes this client, so the ghost is initialised here as well as
                // on every peer.
                go.GetComponent<PhotonView>().RPC("RPCA_InitGhost", RpcTarget.All, self.photonView, self.photonView);
            }
            _takeover.TakeOver(pg);
            LocalGhostObj = pg.gameObject;
            // The ghost starts at the captured camera pose.
            WriteGhostTransform(LocalGhostObj.transform);
        }

        void ExitGhost(Character self)
        {
            if (_wheelOpen) CloseWheel();
            if ((object)CurrentSpectateTarget != null) SetSpectateTarget(null);
            IsGhostMode = false;
            Patch_PingOffsetFromGhost.BroadcastGhostState(self, false);
            // Also when the body is gone and nothing could be sent.
            Patch_PingOffsetFromGhost.ClearGhostActive(_actor);
            Patch_PingOffsetFromGhost.ClearFrozenYaw(_actor);
            VanillaSyncBridge.ResetSession();
            _takeover.Restore();
            // Only a ghost this handler spawned is destroyed; LocalGhostObj is cleared in either
            // case.
            if (_ghostIsOurs && LocalGhostObj != null) PhotonNetwork.Destroy(LocalGhostObj);
            _ghostIsOurs = false;
            LocalGhostObj = null;
            // Hides the last probe result, so it does not show on the next entry.
            _probeLabel.gameObject.SetActive(false);
        }

        public static void WriteGhostTransform(Transform t)
        {
            var h = Instance;
            if (h == null || t == null) return;
            t.SetPositionAndRotation(h.GhostPos, h.GhostRot);
        }

        void Fly()
        {
            // While the wheel is open the mouse points at the wheel instead.
            if (!_wheelOpen)
            {
                // Mouse motion turns the view only while the wheel is closed.
                _yaw += Input.GetAxis("Mouse X") * TurnSpeed;
                _pitch = Mathf.Clamp(_pitch - Input.GetAxis("Mouse Y") * TurnSpeed, -PitchLimit, PitchLimit);
            }
            GhostRot = Quaternion.Euler(_pitch, _yaw, 0f);
            if (CurrentSpectateTarget != null)
            {
                // Orbits the target, so the mouse turns the view around it.
                GhostPos = CurrentSpectateTarget.Center - GhostRot * Vector3.forward * SpectateDistance;
                return;
            }
            // Input x strafes and y moves forward, both rotated by the full view rotation
            // including pitch, so looking down and pressing forward descends. Jump and crouch add
            // straight up or down in world space.
            Vector3 move = GhostRot * new Vector3(GameMoveInput.x, 0f, GameMoveInput.y);
            if (GameJumpHeld) move += Vector3.up;
            if (GameCrouchHeld) move -= Vector3.up;
            // At a 1/60 s frame, 8 m/s moves the ghost about 0.13 m per frame, or 0.4 m when
            // sprinting.
            GhostPos += move * FlySpeed * (SprintHeldThisFrame ? SprintFactor : 1f) * Time.deltaTime;
        }

        void SetSpectateTarget(Character target)
        {
            CurrentSpectateTarget = target;
            // Other players place the network ghost relative to its target, else the player's own body.
            var self = Character.localCharacter;
            PhotonView view = target != null ? target.photonView : self != null ? self.photonView : null;
            if (LocalGhostObj != null && view != null)
                LocalGhostObj.GetComponent<PhotonView>().RPC("RPCA_SetTarget", RpcTarget.All, view);
            SyncSpectateHUD();
        }

        public void SyncSpectateHUD()
        {
            var t = CurrentSpectateTarget;
            _spectateLabel.gameObject.SetActive(t != null);
            if (t != null) _spectateLabel.text = "Spectating " + t.characterName;
        }

        // The other player nearest the centre of the view, within a few degrees of it.
        Character AimedCharacter()
        {
            Character best = null;
            // Starting at AimDegrees and lowering on each match gives the character at the
            // smallest angle no wider than 5 degrees. On equal angles the later one in
            // AllCharacters wins, and null means none was close enough.
            float bestAngle = AimDegrees;
            Vector3 forward = GhostRot * Vector3.forward;
            foreach (var c in Character.AllCharacters)
            {
                if (c == null || c == Character.localCharacter) continue;
                float angle = Vector3.Angle(forward, c.Center - GhostPos);
                if (angle <= bestAngle) { bestAngle = angle; best = c; }
            }
            return best;
        }

        void UpdateWheel()
        {
            KeyCode key = Plugin.WheelKey.Value;
            if (!_wheelOpen && Input.GetKeyDown(key)) OpenWheel();
            if (!_wheelOpen) return;
            if (!Input.GetKey(key))
            {
                // The pick is read before CloseWheel empties _wheelPlayers; releasing the key over
                // the centre picks no one.
                Character pick = _wheelPick >= 0 ? _wheelPlayers[_wheelPick] : null;
                CloseWheel();
                if (pick != null) SetSpectateTarget(pick);
                return;
            }
            // The pointer adds up all mouse motion since the wheel opened.
            _wheelPointer += new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            _wheelPick = -1;
            // Near the centre nothing is picked; further out, the label in the pointer's direction.
            float best = -2f;
            if (_wheelPointer.magnitude >= WheelDeadZone)
            {
                for (int i = 0; i < _wheelLabels.Count; i++)
                {
                    // The dot product of two unit vectors is the cosine of the angle between them,
                    // so the largest value marks the label nearest the pointer's direction. A
                    // pointer of (0, 15) picks the top label, whose dot is 1.
                    float d = Vector2.Dot(_wheelPointer.normalized, ((Vector2)_wheelLabels[i].transform.localPosition).normalized);
                    if (d > best) { best = d; _wheelPick = i; }
                }
            }
            for (int i = 0; i < _wheelLabels.Count; i++)
                _wheelLabels[i].text = i == _wheelPick ? "> " + _wheelPlayers[i].characterName + " <" : _wheelPlayers[i].characterName;
        }

        void OpenWheel()
        {
            _wheelOpen = true;
            _wheelPointer = Vector2.zero;
            _wheelPick = -1;
            foreach (var c in Character.AllCharacters)
                if (c != null && c != Character.localCharacter) _wheelPlayers.Add(c);
            for (int i = 0; i < _wheelPlayers.Count; i++)
            {
                // Clockwise from the top, around the centre of the screen.
                float a = (90f - 360f * i / _wheelPlayers.Count) * Mathf.Deg2Rad;
                var label = MakeLabel("SoulOut_Wheel");
                label.transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * WheelRadius;
                label.gameObject.SetActive(true);
                _wheelLabels.Add(label);
            }
        }

        void CloseWheel()
        {
            foreach (var label in _wheelLabels) Destroy(label.gameObject);
            _wheelLabels.Clear();
            _wheelPlayers.Clear();
            _wheelOpen = false;
        }

        void Probe(string what, Type type)
        {
            var found = new List<KeyValuePair<float, Transform>>();
            if (type != null)
            {
                foreach (Component c in FindObjectsOfType(type))
                {
                    // The player's own body never counts as a find.
                    if (c == Character.localCharacter) continue;
                    float d = Vector3.Distance(GhostPos, c.transform.position);
                    if (d <= ProbeRange) found.Add(new KeyValuePair<float, Transform>(d, c.transform));
                }
            }
            // Nearest first, so found[0] names the nearest find and UpdateWaves can take outlines
            // off the front as the ring grows.
            found.Sort((a, b) => a.Key.CompareTo(b.Key));
            Report(found.Count == 0 ? what + ": nothing in range"
                : what + ": " + found.Count + " found, nearest " + found[0].Value.name + " " + found[0].Key.ToString("F1") + " m");
            StartWave(found);
        }

        void ProbeTerrain()
        {
            RaycastHit ground;
            Report(Physics.Raycast(GhostPos, Vector3.down, out ground, ProbeRange)
                ? "Terrain: " + ground.distance.ToString("F1") + " m above ground" : "Terrain: nothing in range");
            // A terrain probe shows the ring and ripple but outlines nothing.
            StartWave(new List<KeyValuePair<float, Transform>>());
        }

        void Report(string text)
        {
            _probeLabel.text = text;
            _probeLabel.gameObject.SetActive(true);
        }

        // The settings are read as each probe starts; probing itself never depends on them.
        void StartWave(List<KeyValuePair<float, Transform>> found)
        {
            // With waves off, a probe still reports; only its visuals are skipped.
            if (!Plugin.WaveVisible.Value) return;
            var w = new Wave { Start = Time.time, Pending = found };
            w.Ring = Visual("SoulOut_WaveRing", null, GhostPos, w);
            RaycastHit ground;
            // A ripple needs ground within 60 m straight below the ghost.
            if (Plugin.RippleVisible.Value && Physics.Raycast(GhostPos, Vector3.down, out ground, ProbeRange))
            {
                w.GroundDepth = ground.distance;
                w.Ripple = Visual("SoulOut_Ripple", null, ground.point, w);
            }
            _waves.Add(w);
        }

        // Placeholder art: a plain object with a renderer.
        static GameObject Visual(string name, Transform parent, Vector3 position, Wave w)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.AddComponent<MeshRenderer>();
            w.Made.Add(go);
            return go;
        }

        void UpdateWaves()
        {
            // Walks backward, so RemoveAt does not skip the next wave.
            for (int i = _waves.Count - 1; i >= 0; i--)
            {
                var w = _waves[i];
                float age = Time.time - w.Start;
                // A level change may already have taken the ring.
                if (age >= WaveLifeSeconds || w.Ring == null)
                {
                    foreach (var go in w.Made) if (go != null) Destroy(go);
                    _waves.RemoveAt(i);
                    continue;
                }
                // The ring's radius grows linearly to 60 m over 1.5 s; at 0.75 s it is 30 m, so
                // the scale is 60 across.
                float radius = Mathf.Clamp01(age / WaveGrowSeconds) * ProbeRange;
                w.Ring.transform.localScale = Vector3.one * (2f * radius);
                // The ripple is where the growing sphere meets the ground below the ghost.
                if (w.Ripple != null)
                    w.Ripple.transform.localScale = Vector3.one * (2f * Mathf.Sqrt(Mathf.Max(0f, radius * radius - w.GroundDepth * w.GroundDepth)));
                // Because Pending is sorted, every target inside the current radius sits at its
                // front.
                while (w.Pending.Count > 0 && w.Pending[0].Key <= radius)
                {
                    var t = w.Pending[0].Value;
                    // A target destroyed since the probe is null, and gets no outline.
                    if (t != null) Visual("SoulOut_Outline", t, t.position, w);
                    w.Pending.RemoveAt(0);
                }
            }
        }

        // Ghost events that other modded players raise through Patch_PingOffsetFromGhost; any other
        // event, or a payload without the magic, is left alone.
        void OnEvent(EventData ev)
        {
            // Only codes from PingOwnerEventCode to GhostStateEventCode go further. Any code in
            // that range other than the three named below falls to the ghost-state default.
            if (ev.Code < Patch_PingOffsetFromGhost.PingOwnerEventCode || ev.Code > Patch_PingOffsetFromGhost.GhostStateEventCode) return;
            var p = ev.CustomData as Dictionary<byte, object>;
            object magic;
            // The payload must carry the magic int in key 0; anything else is left for other
            // handlers.
            if (p == null || !p.TryGetValue(0, out magic) || !(magic is int) || (int)magic != Patch_PingOffsetFromGhost.PingOwnerMagic) return;
            try
            {
                switch (ev.Code)
                {
                    case Patch_PingOffsetFromGhost.PingOwnerEventCode:
                        Patch_PingOffsetFromGhost.RegisterPingOwner((Vector3)p[1], (int)p[2]);
                        break;
                    case Patch_PingOffsetFromGhost.FreezeYawEventCode:
                        Patch_PingOffsetFromGhost.SetFrozenYaw((int)p[1], (float)p[2]);
                        break;
                    case Patch_PingOffsetFromGhost.ViewYawEventCode:
                        Patch_PingOffsetFromGhost.SetViewPose((int)p[1], (float)p[2], (float)p[3]);
                        break;
                    default:
                        // 1 marks the actor's ghost active. 0 clears all three of the actor's
                        // records. Any other value is ignored.
                        int actor = (int)p[1], active = (int)p[2];
                        if (active == 1) Patch_PingOffsetFromGhost.SetGhostActive(actor);
                        else if (active == 0)
                        {
                            Patch_PingOffsetFromGhost.ClearGhostActive(actor);
                            Patch_PingOffsetFromGhost.ClearFrozenYaw(actor);
                            Patch_PingOffsetFromGhost.ClearViewPose(actor);
                        }
                        break;
                }
            }
            catch { } // a payload of another shape
        }
    }
}
