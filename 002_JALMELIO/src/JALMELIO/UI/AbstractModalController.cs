using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace JALMELIO.UI
{
    /// <summary>
    /// Base for modal windows: setup, show and hide hooks plus a veto on hiding.
    /// </summary>
    public abstract class AbstractModalController : AbstractViewController
    {
        #region vars and properties
        /// <summary>
        /// True for a modal that takes every touch on the screen while it is shown; off by default.
        /// </summary>
        public virtual bool isBlockingAllScreenTouches
        {
            get { return false; }
        }

        /// <summary>
        /// False for a modal whose show and hide transitions must play out; by default they may be
        /// skipped.
        /// </summary>
        public virtual bool allowSkipTransitions
        {
            get { return true; }
        }
        #endregion

        #region lifecycle methods
        /// <summary>
        /// This is the place to initialize whatever needs to initialize before 
        /// the Modals starts loading, such as localization.
        /// </summary>
        /// <param name="args">An array of arguments to the Modal</param>
        public virtual void Setup(params object[] args)
        {

        }

        /// <summary>
        /// The modal is in the process of being shown.
        /// </summary>
        public virtual void OnShow() { }

        /// <summary>
        /// The modal is in the process of being hidden.
        /// </summary>
        public virtual void OnHide() { }
        #endregion

        /// <summary>
        /// Return false to refuse a hide request, for example while the modal must stay open; by
        /// default hiding is always allowed.
        /// </summary>
        public virtual bool WillHide()
        {
            return true;
        }
    }
}
