/*
 * Shows the link status of each configured account service. Awake hides every service row and
 * drops the services marked unsupported on the current platform. Each Refresh, which also runs
 * whenever the component is enabled, asks LinkManager for remote link info; server-backed rows are
 * updated from that response. Client-side-only rows are updated from their own login controller
 * and do not depend on the response. A row becomes visible only when one of the update methods
 * runs, so server-backed rows stay hidden unless the request succeeds.
 */
using System;
using System.Linq;
using JALMELIO.Extension;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class SettingsAccountDetailsController : MonoBehaviour
{
	/// <summary>
	/// One service row configured in the inspector: which channel it is, where it is hidden, and
	/// the UI and colours it uses.
	/// </summary>
	[Serializable]
	public class Service
	{
		[Header("Service")]
		public Channel channel;
		public RuntimePlatform[] unsupportedPlatforms;
		/// <summary>
		/// When true, the status comes from clientSideSocialService, not from the server's link
		/// info.
		/// </summary>
		public bool clientSideOnly;

		[Header("UI")]
		public GameObject container;
		public Button iconButton;
		public Button textButton;
		public TMPro.TMP_Text text;
		public GameObject disclosureIcon;
		public GameObject checkmarkIcon;

		[Header("Colors")]
		public Color unlinkedColor;
		public Color linkedColor;

		[Header("Default Strings")]
		public string signInText;

		// Used for client-side only services
		[Header("Code")]
		public BaseSocialLoginController clientSideSocialService;
	}

	[Header("Configuration")]
	public Service[] services;

	[Header("UI")]
	public TMPro.TMP_Text errorMessage;

	private void Awake()
	{
		// Containers are hidden before filtering, so rows for unsupported platforms stay hidden;
		// nothing activates them after they leave the array.
		foreach (var service in this.services)
		{
			service.container.SetActive(false);
		}

		this.services = this.services.Where(s =>
		{
			// Logs the channel, the number of unsupported platforms, the current platform and
			// whether the service is kept.
			Debug.LogFormat("{0}: {1} {2} {3}", s.channel, s.unsupportedPlatforms.Length, Application.platform, !s.unsupportedPlatforms.Contains(Application.platform));
			return !s.unsupportedPlatforms.Contains(Application.platform);
		}).ToArray();
	}

	private void OnEnable()
	{
		this.Refresh();
	}

	public void Refresh()
	{
		LinkManager.GetLinkDisplayInfo(new RemoteSuccessCallback<LinkDisplayInfoPacket>(this.OnGetLinkDisplayInfoSuccess), this.OnGetLinkDisplayInfoFailure, true);

		foreach (var service in this.services)
		{
			if (service.clientSideOnly)
			{
				this.UpdateClientSideServiceUI(service);
			}
		}

		this.errorMessage.gameObject.SetActive(false);
	}

	private void OnGetLinkDisplayInfoSuccess(LinkDisplayInfoPacket data)
	{
		foreach (var service in this.services)
		{
			if (!service.clientSideOnly)
			{
				// A channel with no entry yields null, which the update shows as unlinked.
				var name = data.userLinkInfo.GetValueOrNull(service.channel);
				this.UpdateRemoteServiceUI(service, name);
			}
		}
	}

	private void OnGetLinkDisplayInfoFailure(JObject data, string error)
	{
		this.errorMessage.gameObject.SetActive(true);
		this.errorMessage.text = error;
	}

	private void UpdateRemoteServiceUI(Service service, string name)
	{
		service.container.SetActive(true);

		// A linked row shows the returned name with a checkmark and disables both buttons. An
		// unlinked row shows the sign-in text and enables them so linking can start.
		if (!string.IsNullOrEmpty(name))
		{
			service.text.text = name;
			service.text.color = service.linkedColor;
			service.checkmarkIcon.SetActive(true);
			service.disclosureIcon.SetActive(false);
			service.iconButton.interactable = false;
			service.textButton.interactable = false;
		}
		else
		{
			service.text.text = service.signInText;
			service.text.color = service.unlinkedColor;
			service.checkmarkIcon.SetActive(false);
			service.disclosureIcon.SetActive(true);
			service.iconButton.interactable = true;
			service.textButton.interactable = true;
		}
	}

	private void UpdateClientSideServiceUI(Service service)
	{
		// The component must implement IClientSideSocialService; otherwise this cast throws
		// InvalidCastException.
		var clientSideService = (IClientSideSocialService)service.clientSideSocialService;

		service.container.SetActive(true);

		// Unlike the remote case, the button interactable state is not changed here, only the
		// text, colour and icons.
		if (clientSideService.IsClientSideLoggedIn())
		{
			service.text.text = clientSideService.GetClientSideUserFriendlyName();
			service.text.color = service.linkedColor;
			service.checkmarkIcon.SetActive(true);
			service.disclosureIcon.SetActive(false);
		}
		else
		{
			service.text.text = service.signInText;
			service.text.color = service.unlinkedColor;
			service.checkmarkIcon.SetActive(false);
			service.disclosureIcon.SetActive(true);
		}
	}
}
