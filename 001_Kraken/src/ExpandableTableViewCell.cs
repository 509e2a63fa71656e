using DG.Tweening;
using System;
using Tacticsoft;
using UnityEngine;

/// <summary>
/// Table row that can open an extra section. Uses an animated expansion controller if one is on the
/// object, otherwise switches it instantly.
/// </summary>
public class ExpandableTableViewCell : TableViewCell
{
    [Header("Expandable TableViewCell")]
    public RectTransform expandableRect;
    protected TableViewCellExpansionController expansionControl;

    protected int row = -1;
    protected ITableViewExpansionStateDelegate aws;

    protected virtual void Awake()
    {
        expansionControl = GetComponent<TableViewCellExpansionController>();
    }

    protected override void OnDisable()
    {
        // Cells are recycled, so a disabled cell drops its row and delegate; ToggleExpansion then
        // does nothing until Setup runs again.
        aws = null;
        row = -1;
        base.OnDisable();
    }

    public virtual void Setup(ITableViewExpansionStateDelegate parent, int row)
    {
        aws = parent;
        this.row = row;
        if (expansionControl != null)
        {
            // Ends any animation left from a previous row. With the default argument, that
            // animation's completion callbacks still run.
            expansionControl.Reset();
        }
    }

    public void ToggleExpansion(Action start, Action complete)
    {
        // Local copy so the row used for this call stays fixed.
        int row = this.row;

        if (aws != null && row >= 0)
        {
            if (expansionControl != null)
            {
                if (aws.IsExpanded(row))
                {
                    expansionControl.Collapse(row, aws, start, complete);
                }
                else
                {
                    expansionControl.Expand(row, aws, start, complete);
                }
            }
            else
            {
                if (start != null)
                {
                    start();
                }

                if (aws.IsExpanded(row))
                {
                    aws.SetExpanded(row, false);
                    // expandableRect must be assigned when there is no expansion controller.
                    expandableRect.gameObject.SetActive(false);
                }
                else
                {
                    aws.SetExpanded(row, true);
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
