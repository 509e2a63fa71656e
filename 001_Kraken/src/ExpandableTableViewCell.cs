/*
 * Shows or hides a table cell's expandable area and records the expanded state through a delegate,
 * keyed by row. Setup binds the cell to a delegate and a row, and OnDisable clears both, so
 * ToggleExpansion does nothing until the cell is set up again. When a
 * TableViewCellExpansionController sits on the same object, the toggle is animated by it.
 * Otherwise the state flips at once by activating or deactivating expandableRect.
 */
using DG.Tweening;
using System;
using Tacticsoft;
using UnityEngine;

public class ExpandableTableViewCell : TableViewCell
{
    [Header("Expandable TableViewCell")]
    public RectTransform expandableRect;
    protected TableViewCellExpansionController expansionControl;

    /// <summary>
    /// A value of -1 means the cell is unbound, and ToggleExpansion ignores any negative row.
    /// </summary>
    protected int row = -1;
    protected ITableViewExpansionStateDelegate expansionDelegate;

    protected virtual void Awake()
    {
        expansionControl = GetComponent<TableViewCellExpansionController>();
    }

    protected override void OnDisable()
    {
        expansionDelegate = null;
        row = -1;
        base.OnDisable();
    }

    public virtual void Setup(ITableViewExpansionStateDelegate parent, int row)
    {
        expansionDelegate = parent;
        this.row = row;
        if (expansionControl != null)
        {
            // Reset kills any running tweens and, by default, fires their completion callbacks, so
            // the previous row's expanded state is committed before the cell takes its new row.
            expansionControl.Reset();
        }
    }

    public void ToggleExpansion(Action start, Action complete)
    {
        // The local copy keeps this call working on one row, even if the field changes during the
        // start callback.
        int row = this.row;

        if (expansionDelegate != null && row >= 0)
        {
            if (expansionControl != null)
            {
                if (expansionDelegate.IsExpanded(row))
                {
                    expansionControl.Collapse(row, expansionDelegate, start, complete);
                }
                else
                {
                    expansionControl.Expand(row, expansionDelegate, start, complete);
                }
            }
            else
            {
                // With no controller, start and complete run back to back within this same call.
                if (start != null)
                {
                    start();
                }

                if (expansionDelegate.IsExpanded(row))
                {
                    expansionDelegate.SetExpanded(row, false);
                    expandableRect.gameObject.SetActive(false);
                }
                else
                {
                    expansionDelegate.SetExpanded(row, true);
                    expandableRect.gameObject.SetActive(true);
                }

                if (complete != null)
                {
                    complete();
                }
            }
        }
    }

}
