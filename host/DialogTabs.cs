// The start: a dialog's tab bar (its tabs' toggles in one group, each joined to the dialog's tab handler), written down as the prefab holds it.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Host
{
    /// <summary>
    /// On a dialog with tabs: a tab tapped on switches the others off (their toggles share a group),
    /// and each tab's change calls the dialog's OnTabClicked(bool), or with handlers named the dialog's
    /// handler of that tab (a method without arguments).
    /// </summary>
    public class DialogTabs : MonoBehaviour
    {
        public MonoBehaviour dialog;
        public UnityEngine.UI.Toggle[] tabs;
        public string[] handlers;

        void Awake()
        {
            for (int i = 0; i < tabs.Length; i++)
            {
                if (handlers == null)
                {
                    tabs[i].onValueChanged.AddListener((UnityAction<bool>)Delegate.CreateDelegate(typeof(UnityAction<bool>), dialog, "OnTabClicked"));
                    continue;
                }
                var handler = (UnityAction)Delegate.CreateDelegate(typeof(UnityAction), dialog, handlers[i]);
                tabs[i].onValueChanged.AddListener(on => handler());
            }
        }
    }
}
