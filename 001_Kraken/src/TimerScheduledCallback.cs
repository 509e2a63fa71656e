/// <summary>
/// Work that TimerTrackingController runs once its scheduled time is reached.
/// </summary>
public delegate void TimerScheduledCallback();
