/// <summary>
/// Where subscription data came from: pushed or a response.
/// </summary>
public enum SubscriptionDataType
{
	PUSHED,
	RESPONSE,
}
