using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace JALMELIO.UI
{
    /// <summary>
    /// Base for popups: only setup, show and hide hooks, with no stacking, animation callbacks or
    /// hide veto.
    /// </summary>
    public abstract class AbstractPopupController : AbstractViewController
    {
        #region vars and properties

        #endregion

        #region lifecycle methods
        /// <summary>
        /// This is the place to initialize whatever needs to initialize before 
        /// the Popup starts loading, such as localization.
        /// </summary>
        /// <param name="args">An array of arguments to the Popup</param>
        public virtual void Setup(params object[] args)
        {

        }

        /// <summary>
        /// The popup is in the process of being shown.
        /// </summary>
        public virtual void OnShow() { }

        /// <summary>
        /// The popup is in the process of being hidden.
        /// </summary>
        public virtual void OnHide() { }
        #endregion
    }
}
