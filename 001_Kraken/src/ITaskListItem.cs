/*
 * Task list row that is set up from an ITaskViewAdapter and tied to its dialog.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface ITaskListItem
{
    void SetupWithData(ITaskViewAdapter model);

    void Clean();

    void SetDialog(TaskListDialogController dialog);

    GameObject GetGameObject();
}
