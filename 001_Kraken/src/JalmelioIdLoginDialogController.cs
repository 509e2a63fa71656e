/*
 * Collects an email and a password, then either logs in or links an account, depending on a flag
 * given to Setup. Setup has to run before OnPush, because OnPush reads the flag to decide whether
 * the close button is shown. While the user types, validation runs in a soft mode that lets empty
 * fields pass. On submit it runs in strict mode. During the request the inputs and submit button
 * are disabled and an activity indicator runs, and the onComplete callback turns them back on.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class JalmelioIdLoginDialogController : KrakenDialogController
{
	public const int PASSWORD_MIN_LENGTH = 5;

	public JalmelioIdLoginController jalmelioIdLoginController;
	public GameObject closeButton;
	public CanvasGroup inputCanvasGroup;

	public TMPro.TMP_InputField email;
	public TMPro.TMP_InputField password;
	public GradientButton submit;

	public TMPro.TMP_Text errorMessage;

	/// <summary>
	/// True sends the credentials to Login and hides the close button; false sends them to
	/// AttemptLink.
	/// </summary>
	private bool isLogin;

	public override void Setup(params object[] args)
	{
		// When no argument is given, isLogin keeps its previous value, which is false on a new
		// instance.
		if (args.Length > 0)
		{
			this.isLogin = (bool)args[0];
		}
	}

	public override void OnPush()
	{
		base.OnPush();

		this.ClearMessage();

		this.submit.Actionable = false;
		this.inputCanvasGroup.interactable = true;

		this.closeButton.SetActive(!this.isLogin);
	}

	/// <summary>
	/// Typing can only enable submit and clear the error. A failing value neither shows a message
	/// nor disables submit until editing ends.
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

	public void OnLogin()
	{
		// A second tap is ignored while an indicator is already running, so only one request is in
		// flight.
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

		System.Action onComplete = () =>
		{
			ActivityIndicatorController.StopActivityIndicator(this.gameObject);
			this.submit.Actionable = true;
			this.inputCanvasGroup.interactable = true;
		};

		if (this.isLogin)
		{
			this.jalmelioIdLoginController.Login(usernameString, passwordString, onComplete);
		}
		else
		{
			this.jalmelioIdLoginController.AttemptLink(usernameString, passwordString, onComplete);
		}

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

		// The comparison is strictly less than 5, so a 4-character password fails and a
		// 5-character one passes.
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
