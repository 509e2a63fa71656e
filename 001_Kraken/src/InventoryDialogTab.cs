/*
 * Editor-created asset pairing a tab prefab with an inventory controller prefab, plus a holder for
 * a tab, whether it opens first, and extra arguments.
 */
using JALMELIO.Utility;
using UnityEngine;

[CreateAssetMenu(menuName = "Assets/Inventory Tab")]
public class InventoryDialogTab : ScriptableObject
{
    public TableViewTabController tabPrefab;
    public AbstractInventoryController controllerPrefab;

    /// <summary>
    /// Checks tabPrefab before controllerPrefab and returns at the first missing one, so only one
    /// error is logged per call.
    /// </summary>
    public bool IsSane() {
        if (tabPrefab == null)
        {
            Logging.LogError("must specify a TableViewTabController prefab");
            return false;
        }
        if (controllerPrefab == null)
        {
            Logging.LogError("must specify a AbstractInventoryController prefab");
            return false;
        }
        return true;
    }
}

public class InventoryDialogTabArgs
{
    public InventoryDialogTab tab;
    public bool isInitialTab;
    public object[] args;

    public InventoryDialogTabArgs(InventoryDialogTab tab, bool isInitialTab, params object[] args)
    {
        this.tab = tab;
        this.isInitialTab = isInitialTab;
        this.args = args;
    }
}
