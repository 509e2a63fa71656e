// Stand-in for UnityEngine.EventSystems.UIBehaviour (uGUI): the base of the UI components, with the engine messages as overridable methods.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unlike Unity, where the engine sends OnCanvasGroupChanged itself, this stub has it reach a
    /// component through the internal SendCanvasGroupChanged.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }

        protected virtual void OnRectTransformDimensionsChange()
        {
        }

        protected virtual void OnTransformParentChanged()
        {
        }

        protected virtual void OnCanvasGroupChanged()
        {
        }

        internal void SendCanvasGroupChanged()
        {
            OnCanvasGroupChanged();
        }
    }
}
