/*
 * Builds toggleCount toggles under toggleMount in one ToggleGroup, with only firstToggle on, and
 * shows a message for the toggle most recently turned on or off. CreateToggles clears the old
 * children and message tables, then spawns and wires each toggle. Message strings are formatted
 * once per index, so the change handler only looks them up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityKnowledgeTests
{
    public class ToggleTest : MonoBehaviour
    {
        public int toggleCount = 3;
        public int firstToggle = 1;

        public Text lastToggleOn;
        public Text lastToggleOff;

        public ToggleGroup toggleGroup;

        public Transform toggleMount;
        public Toggle togglePrefab;

        List <int> otherToggles = new List <int>(16);

        Dictionary <int,string> onMap = new Dictionary<int, string>(16);
        Dictionary <int,string> offMap = new Dictionary<int, string>(16);

        const string OnFormatString = "Toggle {0} flipped on";
        const string OffFormatString = "Toggle {0} flipped off";

        void Start()
        {
            CreateToggles();
        }

        public void CreateToggles()
        {
            ClearToggles();

            // This check runs after ClearToggles, so a bad index leaves the mount empty. With
            // toggleCount 3 the valid values are 0 to 2, and toggleCount 0 always throws.
            if(firstToggle < 0 || firstToggle >= toggleCount)
                throw new System.Exception("first toggle index must be within range");

            for(int i = 0; i < toggleCount; ++i)
            {
                bool value = i == firstToggle;

                SetupToggle(i, value);
            }
        }

        private void ClearToggles()
        {
            int childCount = toggleMount.childCount;
            for(int i = childCount-1; i >= 0; --i)
            {
                var child = toggleMount.GetChild(i);

                // Destroy runs at the end of the frame, so toggles made later in the same call sit
                // beside the old ones until then.
                Destroy(child.gameObject);
            }

            onMap.Clear();
            offMap.Clear();
        }

        private void SetupToggle(int index, bool initialValue)
        {
            var toggle = Instantiate(togglePrefab);
            toggle.transform.SetParent(toggleMount, false);

            // isOn is set before the listener is added, so the initial value never reaches
            // OnToggleValueChanged.
            toggle.isOn = initialValue;
            toggle.group = toggleGroup;

            toggle.onValueChanged.RemoveAllListeners();
            // RemoveAllListeners drops only listeners added from script. The lambda captures this
            // call's index, so each toggle reports its own.
            toggle.onValueChanged.AddListener((value) => OnToggleValueChanged(index, value));

            onMap[index] = string.Format(OnFormatString, index);
            offMap[index] = string.Format(OffFormatString, index);
        }

        public void OnToggleValueChanged(int index, bool value)
        {
            // index must be present in both maps, or the lookup throws KeyNotFoundException.
            if(value)
                lastToggleOn.text = onMap[index];
            else
                lastToggleOff.text = offMap[index];
        }
    }
}
