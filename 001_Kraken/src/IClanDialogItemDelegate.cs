using UnityEngine;
using Tacticsoft;
using strange.extensions.context.impl;

public interface IClanDialogItemDelegate
{
    void OnHeaderExpanded(bool expanded);
}
