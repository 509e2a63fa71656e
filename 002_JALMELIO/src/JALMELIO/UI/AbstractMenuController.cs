using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace JALMELIO.UI
{
    /// <summary>
    /// Base for menus; unlike dialogs it has no animation hooks, only lifecycle callbacks and
    /// heads-up bar settings.
    /// </summary>
    public abstract class AbstractMenuController : AbstractViewController
    {
        #region vars and properties
        /// <summary>
        /// Serializable so the three flags can be edited in the Inspector on each menu.
        /// </summary>
        [System.Serializable]
        public class HudConfiguration
        {
            /// <summary>
            /// All bars default to hidden.
            /// </summary>
            public bool topHud = false;
            public bool resourceTopHud = false;
            public bool bottomHud = false;
        }

        /// <summary>
        /// When false, hudConfiguration is expected to be ignored in favour of default bars; only
        /// this flag decides whether it applies.
        /// </summary>
        public bool overrideHudConfiguration = false;
        public HudConfiguration hudConfiguration;

        #endregion

        #region AbstractMenuController functions
        /// <summary>
        /// Menus returning the same value are treated as one group; by default each concrete menu
        /// type forms its own group.
        /// </summary>
        public virtual int GetGroupTag()
        {
            // Type hash codes are stable within one run but not across runs, so this value must
            // not be saved or compared between sessions.
            return this.GetType().GetHashCode();
        }

        #endregion

        #region lifecycle methods

        /// <summary>
        /// This is the place to initialize whatever needs to initialize before 
        /// the menu starts loading, such as localization.
        /// </summary>
        /// <param name="args">An array of arguments to the Menu.</param>
        public virtual void Setup(params object[] args)
        {

        }

        /// <summary>
        /// The menu is at the top of the stack now and a new one has been pushed.
        /// </summary>
        public virtual void OnPush() { }

        /// <summary>
        /// The menu is at the top of the stack and someone is popping it off.
        /// </summary>
        public virtual void OnPop() { }

        /// <summary>
        /// The menu is in the process of being shown.
        /// </summary>
        public virtual void OnShow() { }

        /// <summary>
        /// The menu is in the process of being hidden.
        /// </summary>
        public virtual void OnHide() { }

        #endregion
    }
}
