/*
 * Hides its error text when it starts and opens the login dialog with true, so that dialog calls
 * Login instead of AttemptLink and hides its close button.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class LinkServiceSelectionDialogController : KrakenDialogController
{
	public TMPro.TMP_Text errorMessage;

	private bool isLogin;

	protected override void Start()
	{
		base.Start();

		this.errorMessage.gameObject.SetActive(false);
	}

	public void OnJalmelioIdLoginClicked()
	{
		ActiveKrakenScreenController.Instance.ShowDialog<JalmelioIdLoginDialogController>(true);
	}
}
