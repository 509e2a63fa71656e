/*
 * Holds a single troop id field that the Unity inspector can edit.
 */
using JALMELIO.Extension;
using UnityEngine;

public class TestRealmCombatCharacterAudioController : MonoBehaviour {
    public int troopId;
}
