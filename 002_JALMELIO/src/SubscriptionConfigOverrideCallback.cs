/// <summary>
/// Callback that takes no arguments and returns a string override.
/// </summary>
public delegate string SubscriptionConfigOverrideCallback();
