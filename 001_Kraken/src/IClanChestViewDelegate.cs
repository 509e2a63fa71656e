/*
 * Callback to collect the given UserClanChest.
 */
using UnityEngine;

public interface IClanChestViewDelegate
{
    void CollectChest(UserClanChest userClanChest);
}
