/*
 * A dialog view that writes its number into the header and fires the AnimIn or AnimOut animator
 * trigger. It forwards its Next and Back to the delegate given in Setup, which must be called
 * first.
 */
using UnityEngine;
using USE = UnityEngine.UI;

namespace UnityKnowledgeTests {
    public class UIAnimTestDialog : MonoBehaviour {
        public Animator animator;
        public USE.Text header;
        private INextBackDelegate viewDelegate;
        public void Setup(INextBackDelegate viewDelegate, int count) {
            header.text = "Header " + count;
            this.viewDelegate = viewDelegate;
        }
        public void Show() { animator.SetTrigger("AnimIn"); }
        public void Hide(float delay) { animator.SetTrigger("AnimOut"); }
        public void Next() { viewDelegate.Next(); }
        public void Back() { viewDelegate.Back(); }
    }
}
