// Stand-in for UnityEngine.CanvasGroup (UnityEngine.UIModule): alpha and interaction switches for a UI subtree; Selectables below it read them.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable != value)
                {
                    m_Interactable = value;
                    NotifyGroupChanged();
                }
            }
        }

        public bool blocksRaycasts
        {
            get { return m_BlocksRaycasts; }
            set { m_BlocksRaycasts = value; }
        }

        public bool ignoreParentGroups
        {
            get { return m_IgnoreParentGroups; }
            set
            {
                if (m_IgnoreParentGroups != value)
                {
                    m_IgnoreParentGroups = value;
                    NotifyGroupChanged();
                }
            }
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return m_BlocksRaycasts;
        }

        /// <summary>
        /// As the engine sends OnCanvasGroupChanged to the UI components of the subtree, so Selectables update their
        /// interactable state.
        /// </summary>
        private void NotifyGroupChanged()
        {
            var behaviours = GetComponentsInChildren<EventSystems.UIBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                behaviours[i].SendCanvasGroupChanged();
            }
        }
    }
}
