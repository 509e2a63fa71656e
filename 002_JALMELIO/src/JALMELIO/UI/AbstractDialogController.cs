using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using DG.Tweening;

namespace JALMELIO.UI
{
    /// <summary>
    /// Base class for all dialogs which benefit from being served by the Dialog Controller.
    /// </summary>
    public abstract class AbstractDialogController : AbstractViewController
    {
        #region vars and properties

        #endregion

        /// <summary>
        /// This is the place to initialize whatever needs to initialize before 
        /// the dialog starts loading, such as localization.
        /// </summary>
        /// <param name="args">An array of arguments to the Dialog.</param>
        public virtual void Setup(params object[] args)
        {

        }

        /// <summary>
        /// The dialog is at the top of the stack now and a new one has been pushed.
        /// </summary>
        public virtual void OnPush() { }

        /// <summary>
        /// The dialog is at the top of the stack and someone is popping it off.
        /// </summary>
        public virtual void OnPop(){ }


        /// <summary>
        /// The dialog is in the process of being shown.
        /// </summary>
        public virtual void OnShow() { }

        /// <summary>
        /// The dialog is in the process of being hidden.
        /// </summary>
        public virtual void OnHide() { }

        /// <summary>
        /// The dialog is in the process of being presented.
        /// </summary>
        public virtual void OnPresent() { }

        /// <summary>
        /// The dialog is revealed after being covered or hidden before.
        /// </summary>
        public virtual void OnReveal() { }

        /// <summary>
        /// Implement this method for controlling the presentation animation of the dialog.
        /// </summary>
        /// <param name="onComplete">A method that is called when the animation is complete.</param>
        public virtual void Present(Action onComplete)
        {
            // The default has no animation, so the callback runs synchronously before Present
            // returns; overrides that animate must still call it exactly once, after the tween
            // ends.
            if (onComplete != null)
            {
                // A null callback is allowed and simply skipped, so callers may pass null when
                // they do not need completion.
                onComplete();
            }
        }

        /// <summary>
        /// Implement this method for controlling the dismissal animation of the dialog.
        /// </summary>
        /// <param name="onComplete">A method that is called when the animation is complete.</param>
        public virtual void Dismiss(Action onComplete)
        {
            // Default dismissal is instant: the callback fires immediately and a null callback is
            // ignored.
            if (onComplete != null)
            {
                // Overrides must invoke this even if their tween is killed, otherwise whatever
                // waits on completion never continues.
                onComplete();
            }
        }

        /// <summary>
        /// Implement this method for controlling the reveal animation of the dialog.
        /// </summary>
        /// <param name="onComplete">A method that is called when the animation is complete.</param>
        public virtual void Reveal(Action onComplete)
        {
            // Default reveal completes at once; a null callback is skipped.
            if (onComplete != null)
            {
                onComplete();
            }
        }

        /// <summary>
        /// Implement this method for controlling the covering animation of the dialog.
        /// </summary>
        /// <param name="onComplete">A method that is called when the animation is complete.</param>
        public virtual void Cover(Action onComplete)
        {
            // Default cover completes at once; a null callback is skipped.
            if (onComplete != null)
            {
                onComplete();
            }
        }

        /// <summary>
        /// Implement this method to determine whether it is appropriate to reuse this controller instance
        /// for a new set of arguments.  By default, returns true.
        /// </summary>
        /// <param name="args">An array of arguments characteristic of the instance being presented.</param>
        /// <returns>Whether this instance may be reused.</returns>
        public virtual bool CanReuse(params object[] args)
        {
            // Returning true lets the same instance be set up again for any arguments; override to
            // return false when the given arguments need a fresh instance.
            return true;
        }
    }
}
