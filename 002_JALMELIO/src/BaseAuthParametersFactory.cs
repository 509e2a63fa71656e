using UnityEngine;

/// <summary>
/// Makes the fields every auth request carries: which app and build asks (client_id, bundle_id,
/// client_version, channel_id) and from which device (device_id). A game adds its own.
/// </summary>
public class BaseAuthParametersFactory
{
	public virtual AuthParameters CreateAuthParameters()
	{
		AuthParameters authParameters = new AuthParameters();
		BaseApplication application = BaseApplication.Instance;
		if (application != null)
		{
			authParameters.parameters["client_id"] = application.ClientId;
			authParameters.parameters["bundle_id"] = application.BundleId;
			authParameters.parameters["client_version"] = application.ClientVersion;
			authParameters.parameters["channel_id"] = application.ChannelId;
		}
		authParameters.parameters["device_id"] = SystemInfo.deviceUniqueIdentifier;
		return authParameters;
	}
}
