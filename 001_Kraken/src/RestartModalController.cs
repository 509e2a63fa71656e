/*
 * Shows a restart prompt whose setup, back and hide handlers do nothing, so the back action leaves
 * it open.
 */
using JALMELIO;
using UnityEngine;

public class RestartModalController : KrakenModalController  {
    public override void Setup(params object[] args) {
        // NO-OP
    }

    public override void OnBack() {
        // NO-OP
    }

    public override void OnHide() {
        // NO-OP
    }
}
