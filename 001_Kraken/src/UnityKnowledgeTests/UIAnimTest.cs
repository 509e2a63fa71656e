/*
 * Runs a stack of dialogs under screenMount: Start pushes the first, each dialog's Next pushes a
 * new one, and Back pops the top. Pushing starts a delayed deactivation of the previous top dialog
 * and keeps that coroutine in pendingDeactivate. Popping plays the top dialog's hide animation,
 * destroys it after hideDelay, and reactivates the one below, cancelling the pending deactivation
 * if it is still running. The child order under screenMount is the stack, and dialogs are looked
 * up by child index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Extension;

namespace UnityKnowledgeTests {
    public class UIAnimTest : MonoBehaviour, INextBackDelegate {
        public UIAnimTestDialog prefab;
        public Transform screenMount;
        public float hideDelay = 0.25f;
        void Start() { PushDialog(); }
        private int count;
        private List<UIAnimTestDialog> resultSet = new List<UIAnimTestDialog>(8);
        private Coroutine pendingDeactivate;
        void PushDialog() {
            UIAnimTestDialog top = screenMount.GetComponentInChild<UIAnimTestDialog>(screenMount.childCount - 1);
            if (top != null) pendingDeactivate = StartCoroutine(DeactivateAfterDelay(top.gameObject, hideDelay));
            int num = screenMount.childCount;
            UIAnimTestDialog dialog = Instantiate(prefab) as UIAnimTestDialog;
            // The child count before adding becomes the dialog's number, so the first dialog is 0
            // and reads Header 0.
            dialog.gameObject.name = prefab.name + num;
            dialog.transform.SetParent(screenMount, false);
            dialog.Setup(this, num);
            ShowDialog(dialog, true);
        }
        void PopDialog() {
            UIAnimTestDialog top = screenMount.GetComponentInChild<UIAnimTestDialog>(screenMount.childCount - 1);
            UIAnimTestDialog bottom = screenMount.GetComponentInChild<UIAnimTestDialog>(screenMount.childCount - 2);
            if (top != null) {
                top.Hide(hideDelay);
                StartCoroutine(DestroyAfterDelay(top.gameObject, hideDelay));
            }
            if (bottom != null) {
                // Stopping the coroutine keeps the dialog that was just reactivated from being
                // switched off when the push's delay ends.
                if (pendingDeactivate != null) {
                    StopCoroutine(pendingDeactivate);
                    pendingDeactivate = null;
                }
                bottom.gameObject.SetActive(true);
            }
        }
        void ShowDialog(UIAnimTestDialog dialog, bool animate) {
            dialog.gameObject.SetActive(true);
            dialog.Show();
        }
        void HideDialog(UIAnimTestDialog dialog, bool destroy) {
            dialog.Hide(hideDelay);
            if (destroy) StartCoroutine(DestroyAfterDelay(dialog.gameObject, hideDelay));
            else StartCoroutine(DeactivateAfterDelay(dialog.gameObject, hideDelay));
        }
        IEnumerator DeactivateAfterDelay(GameObject go, float delay){
            yield return new WaitForSeconds(delay);
            // Waiting for the end of the frame as well makes the change land after that frame
            // renders.
            yield return new WaitForEndOfFrame();
            go.SetActive(false);
        }
        IEnumerator DestroyAfterDelay(GameObject go, float delay) {
            yield return new WaitForSeconds(delay);
            yield return new WaitForEndOfFrame();
            Destroy(go);
        }
        public void Next() { PushDialog(); }
        public void Back() { PopDialog(); }
    }
}
