/*
 * Registers a new account from an email, a password and a confirmation field, through
 * LinkManager.JalmelioId.CreateAccount. Validation works the same way as in the login dialog: soft
 * while typing, strict on submit, with a check that the two passwords match. On success an alert
 * is shown and the dialog is hidden. On failure the indicator stops, the error is shown and the
 * inputs are enabled again so the user can retry. A separate button opens the login dialog.
 */
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

public class JalmelioIdRegisterDialogController : KrakenDialogController
{
	public const int PASSWORD_MIN_LENGTH = 5;

	public CanvasGroup inputCanvasGroup;

	public TMP_InputField email;
	public TMP_InputField password;
	public TMP_InputField passwordConfirm;
	public TMP_Text loginMessage;
	public GradientButton submit;

	public TMP_Text errorMessage;

	private bool showLogin;

	public override void Setup(params object[] args)
	{
		// This is reset on every Setup, so a call with no arguments hides the login message.
		this.showLogin = false;
		if (args.Length >= 1)
		{
			this.showLogin = (bool)args[0];
		}
	}

	public override void OnPush()
	{
		base.OnPush();

		this.ClearMessage();

		this.submit.Actionable = false;
		this.inputCanvasGroup.interactable = true;

		this.loginMessage.gameObject.SetActive(this.showLogin);
	}

	/// <summary>
	/// Success here only enables submit; error messages appear only when editing ends.
	/// </summary>
	public void OnTextValueChanged()
	{
		string message;
		if (this.ValidateInput(true, out message))
		{
			this.ClearMessage();
			this.submit.Actionable = true;
		}
	}

	public void OnTextEditEnded()
	{
		string message;
		if (this.ValidateInput(true, out message))
		{
			this.ClearMessage();
			this.submit.Actionable = true;
		}
		else
		{
			this.ShowMessage(message);
			this.submit.Actionable = false;
		}
	}

	public void OnRegister()
	{
		if (ActivityIndicatorController.IsRunning)
		{
			return;
		}

		string message;
		if (!this.ValidateInput(false, out message))
		{
			this.ShowMessage(message);
			return;
		}

		string usernameString = this.email.text;
		string passwordString = this.password.text;

		this.submit.Actionable = false;
		this.inputCanvasGroup.interactable = false;

		ActivityIndicatorController.StartActivityIndicator(this.gameObject);

		LinkManager.JalmelioId.CreateAccount(
			usernameString,
			passwordString,
			KrakenUtility.GetDefaultSuccessCallback<JObject>(this.gameObject, data =>
			{
				KrakenScreenController.Instance.ShowAlertModal(
					new LocalizedString("JALMELIO ID Created!"),
					string.Format(new LocalizedString("The email address {0} has been associated with this account."), usernameString)
				);

				KrakenScreenController.Instance.HideDialog<JalmelioIdRegisterDialogController>();
			}),
			(data, error) =>
			{
				// The controls are restored here so the same dialog can be submitted again with
				// corrected input.
				ActivityIndicatorController.StopActivityIndicator(this.gameObject);

				this.ShowMessage(error);

				this.submit.Actionable = true;
				this.inputCanvasGroup.interactable = true;
			},
			true
		);
	}

	public void OnLogin()
	{
		if (ActivityIndicatorController.IsRunning)
		{
			return;
		}

		// No argument is passed to the login dialog here, whereas
		// LinkServiceSelectionDialogController passes true.
		KrakenScreenController.Instance.ShowDialog<JalmelioIdLoginDialogController>();
	}

	private bool ValidateInput(bool softCheck, out string error)
	{
		string usernameString = this.email.text;
		string passwordString = this.password.text;

		error = null;

		if ((!softCheck || !string.IsNullOrEmpty(usernameString)) && !(System.Text.RegularExpressions.Regex.IsMatch(usernameString, @"^([a-zA-Z0-9_'+*$%\^&!\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9:]{2,4})+$")))
		{
			error = new LocalizedString("Email address is not valid");
			return false;
		}

		// In soft mode the match check waits until both fields are non-empty. It runs before the
		// length check, so "abc" and "abd" report a mismatch, not a length error.
		if ((!softCheck || (!string.IsNullOrEmpty(this.password.text) && !string.IsNullOrEmpty(this.passwordConfirm.text))) && this.password.text != this.passwordConfirm.text)
		{
			error = new LocalizedString("Passwords don't match");
			return false;
		}

		// The length rule is checked on the first password only; the confirmation has already been
		// required to equal it.
		if ((!softCheck || !string.IsNullOrEmpty(passwordString)) && passwordString.Length < PASSWORD_MIN_LENGTH)
		{
			error = string.Format(new LocalizedString("Password must be greater than {0} characters"), PASSWORD_MIN_LENGTH);
			return false;
		}

		return true;
	}

	private void ShowMessage(string message)
	{
		this.errorMessage.gameObject.SetActive(true);
		this.errorMessage.text = message;
	}

	private void ClearMessage()
	{
		this.errorMessage.gameObject.SetActive(false);
	}
}
