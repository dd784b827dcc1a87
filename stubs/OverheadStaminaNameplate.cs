// Stand-in for the other mod, the overhead stamina nameplate: how far a player's nameplate is from the viewer.
using System.Runtime.CompilerServices;
using UnityEngine;

public class OverheadStaminaNameplate : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetDistanceToViewer(Character targetCharacter) =>
        Vector3.Distance(Character.localCharacter.Center, targetCharacter.Center);
}
