/*
 * Starts coroutines on a MonoBehaviour by passing an iterator, or an iterator creator, through
 * CoroutineUtility.IteratorWithCompletionCallback together with the callback. Both overloads
 * return the Coroutine handle so the caller can stop it.
 */
using System.Collections;
using UnityEngine;
using JALMELIO.Utility;

namespace JALMELIO.Extension
{
    /// <summary>
    /// MonoBehaviour functional extensions.
    /// </summary>
    public static class MonoBehaviourExtension {
        public static Coroutine StartCoroutineWithCompletionCallback(this MonoBehaviour mb, IEnumerator enumerator, CoroutineUtility.IteratorCompletionCallback completionCallback)
        {
            return mb.StartCoroutine(CoroutineUtility.IteratorWithCompletionCallback(enumerator, completionCallback));
        }

        /// <summary>
        /// Takes a creator delegate instead of a ready iterator; when it is invoked is up to
        /// CoroutineUtility.
        /// </summary>
        public static Coroutine StartCoroutineWithCompletionCallback(this MonoBehaviour mb, CoroutineUtility.IteratorCreator enumeratorCreator, CoroutineUtility.IteratorCompletionCallback completionCallback)
        {
            return mb.StartCoroutine(CoroutineUtility.IteratorWithCompletionCallback(enumeratorCreator, completionCallback));
        }
    }
}
