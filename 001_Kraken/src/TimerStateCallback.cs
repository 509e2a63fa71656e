/// <summary>
/// Handler signature for timer state changes, as ProgressBarTimerDriver.OnStateUpdate uses.
/// </summary>
public delegate void TimerStateCallback(TimerState state);
