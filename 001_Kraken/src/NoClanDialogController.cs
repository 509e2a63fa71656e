/*
 * Opens the clan join dialog when its FindClan action fires.
 */
using UnityEngine;

public class NoClanDialogController : MonoBehaviour {
    public void FindClan() {
        KrakenScreenController.Instance.ShowDialog<ClanJoinDialogController>();
    }
}
