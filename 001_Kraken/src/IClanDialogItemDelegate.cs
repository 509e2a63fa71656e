/*
 * Callback that reports whether a clan dialog header is expanded.
 */
using UnityEngine;
using Tacticsoft;

public interface IClanDialogItemDelegate
{
    void OnHeaderExpanded(bool expanded);
}
