using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace JALMELIO.UI
{
    /// <summary>
    /// THIS IS THE CORE OF THE VIEW CONTROLLER SYSTEM
    /// Everything (Dialog, Menu, Screen, etc) inherits from this class.
    /// </summary>
    /// <remarks> Don't try to instantiate this class or extend from it.
    /// Instead, extend from the main subclasses such as AbstractDialogController, AbstractMenuController and AbstractScreenController.</remarks>
    public abstract class AbstractViewController : UIBehaviour
    {
        /// <summary>
        /// Hidden from the Inspector, so it is expected to be assigned from code rather than in the
        /// editor; nothing in this class sets or reads it.
        /// </summary>
        [HideInInspector]
        public BaseScreenController parentScreenController;
        /**
             * Do whatever you want when the phone back button is pressed
             **/
        public virtual void OnBack()
        {

        }
    }
}
