/*
 * Info modal whose only behaviour is closing itself when continue is clicked.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO;

public class DragonInfoModalController : KrakenModalController
{
    public void OnContinueButtonClicked()
    {
        KrakenScreenController.Instance.HideModal<DragonInfoModalController>();
    }
}
