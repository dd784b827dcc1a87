// Stand-in for the game's own types that the plug-in names, each with a plain behaviour; the methods the plug-in patches are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class CharacterData
{
    public Vector2 lookValues; // x yaw, y pitch (up positive), degrees
    public float spectateZoom = 4f;
    public Character carrier;
    public bool isClimbing, isRopeClimbing;
}

public class RigCreator : MonoBehaviour { }

public class CharacterAnimations
{
    public PointPing point; // the arm points at this ping
}

public class CharacterRefs
{
    public RigCreator rigCreator;
    public CharacterAnimations animations = new CharacterAnimations();
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();
    public static Character observedCharacter { [MethodImpl(MethodImplOptions.NoInlining)] get => localCharacter; }

    public string characterName;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input;
    public PhotonView photonView;
    public PlayerGhost Ghost;
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.6f;

    // The player prefab: the body with its rig, view, input, sync, items and pinger.
    public static Character Spawn(string name, int actorNr, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = actorNr;
        var c = go.AddComponent<Character>();
        c.input = go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterSyncer>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<PointPinger>();
        return c;
    }

    void Awake()
    {
        characterName = name;
        photonView = GetComponent<PhotonView>();
        var rig = new GameObject("Rig");
        rig.transform.SetParent(transform, false);
        refs.rigCreator = rig.AddComponent<RigCreator>();
        AllCharacters.Add(this);
        if (photonView.IsMine) localCharacter = this;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    void Update()
    {
        if (this == localCharacter)
        {
            input.Sample();
            data.lookValues.x += input.lookInput.x;
            data.lookValues.y = Mathf.Clamp(data.lookValues.y + input.lookInput.y, -85f, 85f);
            float speed = input.sprintIsPressed ? 8f : 4f;
            transform.position += Quaternion.Euler(0f, data.lookValues.x, 0f) * new Vector3(input.movementInput.x, 0f, input.movementInput.y) * speed * Time.deltaTime;
        }
        SetRotation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation() => refs.rigCreator.transform.rotation = Quaternion.Euler(0f, data.lookValues.x, 0f);
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput, lookInput;
    public float scrollInput;
    public bool jumpWasPressed, jumpIsPressed, sprintWasPressed, sprintIsPressed, crouchWasPressed, crouchIsPressed;
    public bool interactWasPressed, interactIsPressed, dropWasPressed, dropIsPressed, emoteIsPressed, pauseWasPressed;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, useSecondaryWasPressed, useSecondaryIsPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed, unselectSlotWasPressed, selectBackpackWasPressed;
    public bool scrollBackwardWasPressed, scrollForwardWasPressed, spectateLeftWasPressed, spectateRightWasPressed;

    static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        movementInput = new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
        lookInput = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        jumpWasPressed = Input.GetKeyDown(KeyCode.Space); jumpIsPressed = Input.GetKey(KeyCode.Space);
        sprintWasPressed = Input.GetKeyDown(KeyCode.LeftShift); sprintIsPressed = Input.GetKey(KeyCode.LeftShift);
        crouchWasPressed = Input.GetKeyDown(KeyCode.LeftControl); crouchIsPressed = Input.GetKey(KeyCode.LeftControl);
        interactWasPressed = Input.GetKeyDown(KeyCode.E); interactIsPressed = Input.GetKey(KeyCode.E);
        dropWasPressed = Input.GetKeyDown(KeyCode.Q); dropIsPressed = Input.GetKey(KeyCode.Q);
        usePrimaryWasPressed = Input.GetKeyDown(KeyCode.Mouse0); usePrimaryIsPressed = Input.GetKey(KeyCode.Mouse0);
        useSecondaryWasPressed = Input.GetKeyDown(KeyCode.Mouse1); useSecondaryIsPressed = Input.GetKey(KeyCode.Mouse1);
        pauseWasPressed = Input.GetKeyDown(KeyCode.Escape);
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public int currentSelectedSlot;

    void Awake() => character = GetComponent<Character>();
    void Update() { if (character == Character.localCharacter) DoSwitching(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSwitching()
    {
        for (int i = 0; i < 4; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) currentSelectedSlot = i;
    }
}

public class CharacterSyncData
{
    public Vector3 position;
    public Vector2 lookValues;
    public float spectateZoom;
}

public struct Optionable<T>
{
    bool _some;
    T _value;
    public static Optionable<T> Some(T value) => new Optionable<T> { _some = true, _value = value };
    public bool IsNone => !_some;
    public T Value => _some ? _value : throw new InvalidOperationException("None");
}

public class CharacterSyncer : MonoBehaviour
{
    public static CharacterSyncData LastWritten; // what this client last sent for its own character
    Character m_character;
    public Optionable<CharacterSyncData> RemoteValue;

    void Awake() => m_character = GetComponent<Character>();

    // A remote character's look eases toward the last received value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_character.photonView.IsMine || RemoteValue.IsNone) return;
        m_character.data.lookValues = Vector2.Lerp(m_character.data.lookValues, RemoteValue.Value.lookValues, Time.deltaTime * 10f);
    }

    // The view is serialized after the frame's updates.
    void LateUpdate() { if (m_character.photonView.IsMine) LastWritten = GetDataToWrite(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CharacterSyncData GetDataToWrite() => new CharacterSyncData
    {
        position = transform.position, lookValues = m_character.data.lookValues, spectateZoom = m_character.data.spectateZoom
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDataReceived(CharacterSyncData data)
    {
        RemoteValue = Optionable<CharacterSyncData>.Some(data);
        transform.position = data.position;
        m_character.data.spectateZoom = data.spectateZoom;
    }
}

public static class HelperFunctions
{
    public static Vector3 LookToDirection(Vector2 look) => Quaternion.Euler(-look.y, look.x, 0f) * Vector3.forward;

    public static Vector3 DirectionToLook(Vector3 dir) =>
        new Vector3(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, 0f);
}

public class MainCameraMovement : MonoBehaviour
{
    // The camera sits at the observed character's head, looking along its look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        var c = Character.observedCharacter;
        if (c != null) transform.SetPositionAndRotation(c.Head, Quaternion.Euler(-c.data.lookValues.y, c.data.lookValues.x, 0f));
    }
}

public class GUIManager : MonoBehaviour
{
    public bool pauseMenuOpen;

    void Update() => UpdatePaused();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePaused()
    {
        var c = Character.localCharacter;
        if (c != null && c.input.pauseWasPressed) pauseMenuOpen = !pauseMenuOpen;
    }
}

public class PlayerGhost : MonoBehaviour
{
    Character m_owner;
    public Character m_target;

    void Awake()
    {
        var body = new GameObject("GhostBody");
        body.transform.SetParent(transform, false);
        body.AddComponent<MeshRenderer>();
        gameObject.AddComponent<Rigidbody>();
    }

    public void RPCA_InitGhost(PhotonView owner, PhotonView target)
    {
        m_owner = owner.GetComponent<Character>();
        m_target = target.GetComponent<Character>();
        m_owner.Ghost = this;
    }

    public void RPCA_SetTarget(PhotonView target) => m_target = target.GetComponent<Character>();

    // The ghost floats behind its target, along the owner's look, as far out as the owner's zoom.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (m_owner == null || m_target == null) return;
        var dir = HelperFunctions.LookToDirection(m_owner.data.lookValues);
        transform.position = m_target.Center - dir * m_owner.data.spectateZoom + Vector3.up * 0.5f;
        transform.rotation = Quaternion.LookRotation(dir);
    }
}

public class PointPinger : MonoBehaviour
{
    public const float PingRange = 100f;
    public const KeyCode PingKey = KeyCode.Mouse2;
    public Character character;
    public float coolDown = 1f;
    float _timeLastPinged = float.NegativeInfinity;
    PhotonView photonView;

    void Awake()
    {
        character = GetComponent<Character>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (character == Character.localCharacter && Input.GetKeyDown(PingKey) && canPing) DoPing();
    }

    // One pings while seeing through one's own character, once per cooldown.
    public bool canPing
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Character.observedCharacter == character && Time.time - _timeLastPinged >= coolDown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPing()
    {
        if (!Physics.Raycast(character.Head, HelperFunctions.LookToDirection(character.data.lookValues), out var hit, PingRange)) return;
        _timeLastPinged = Time.time;
        photonView.RPC("ReceivePoint_Rpc", RpcTarget.All, hit.point, hit.normal);
    }

    public static bool TryGetPingHit(out RaycastHit hit, Vector3 screenPoint)
    {
        hit = default;
        var cam = Camera.main;
        return cam != null && Physics.Raycast(cam.ScreenPointToRay(screenPoint), out hit, PingRange);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceivePoint_Rpc(Vector3 point, Vector3 hitNormal)
    {
        var go = new GameObject("PointPing");
        go.transform.position = point;
        var ping = go.AddComponent<PointPing>();
        ping.pointPinger = this;
        ping.character = character;
        ping.hitNormal = hitNormal;
        ping.camera = Camera.main;
        ping.Go();
    }
}

public class PointPing : MonoBehaviour
{
    public PointPinger pointPinger;
    public Character character;
    public Vector3 hitNormal;
    public float angleThing = 60f;
    internal Camera camera;

    // The marker faces into the surface and the pinger's arm points at it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Go()
    {
        transform.rotation = Quaternion.LookRotation(-hitNormal);
        character.refs.animations.point = this;
    }
}

// Items lying in the level and the level's chests.
public class Item : MonoBehaviour { }
public class Luggage : MonoBehaviour { }

public enum InputScheme { KeyboardMouse, Gamepad }

public static class InputHandler
{
    // The stand-in has no gamepad.
    public static InputScheme GetCurrentUsedInputScheme() => InputScheme.KeyboardMouse;
}
