/*
 * Reads and sets the expanded state of each row in a Tacticsoft TableView.
 */
using UnityEngine;
using Tacticsoft;

public interface ITableViewExpansionStateDelegate
{
    TableView GetTableView();
    bool IsExpanded(int row);
    void SetExpanded(int row, bool expanded);
}
