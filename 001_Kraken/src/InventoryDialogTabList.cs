/*
 * Editor-created asset holding an ordered array of inventory tab definitions.
 */
using JALMELIO.Utility;
using Newtonsoft.Json.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "Assets/Inventory Tab List")]
public class InventoryDialogTabList : ScriptableObject
{
    public InventoryDialogTab[] tabs;
}
