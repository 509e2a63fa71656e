/*
 * Asks ConnectivityStore to check internet connectivity once when started and then every ten
 * seconds, through a coroutine that Start launches on the shared coroutine runner.
 */
using UnityEngine;
using System.Collections;

public class InternetConnectionController : MonoBehaviour {
    private static readonly float INTERNET_CONNECTIVITY_CHECK_INTERVAL = 10;

	// Use this for initialization
	void Start () {
		CoroutineRunner.Instance.StartCoroutine (CheckInternet, this);
	}

	IEnumerator CheckInternet() {		
		while (true) {
			ConnectivityStore.Instance.CheckInternetConnectivity ();
            yield return new WaitForSeconds(INTERNET_CONNECTIVITY_CHECK_INTERVAL);
		}
	}
}
