// The start: a dialog's tab bar (its tabs' toggles in one group, each joined to the dialog's tab handler), written down as the prefab holds it.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Host
{
    /// <summary>
    /// On a dialog with tabs: a tab tapped on switches the others off (their toggles share a group),
    /// and each tab's change calls the dialog's OnTabClicked(bool).
    /// </summary>
    public class DialogTabs : MonoBehaviour
    {
        public MonoBehaviour dialog;
        public UnityEngine.UI.Toggle[] tabs;

        void Awake()
        {
            var onTabClicked = (UnityAction<bool>)Delegate.CreateDelegate(typeof(UnityAction<bool>), dialog, "OnTabClicked");
            foreach (UnityEngine.UI.Toggle tab in tabs)
            {
                tab.onValueChanged.AddListener(onTabClicked);
            }
        }
    }
}
