/*
 * Writes an AbstractTimerTracker's remaining time into a text component that subclasses expose
 * through the abstract text, color, font, tmpFont and material properties. Awake indexes the
 * serialized timerStyleMap by state. Each state notification looks up that state's entry and
 * applies its look and optional fixed text. Each tick then writes either that fixed text or the
 * remaining time passed through textFormat. Setup moves the tick and state subscriptions from the
 * old tracker to the new one through OnDisable and OnEnable.
 */
using UnityEngine;
using TMPro;

using System.Collections.Generic;

using JALMELIO.Extension;
using JALMELIO.Observation;
using JALMELIO.Utility;

public abstract class BaseTextTimerDriver : MonoBehaviour
{
	public abstract string text { get; set; }
	public abstract Color color { get; set; }
	public abstract Font font { get; set; }
	public abstract TMP_FontAsset tmpFont { get; set; }
	public abstract Material material { get; set; }

	protected AbstractTimerTracker tracker;
	protected string overrideText = null;

	public TextTimerDriverDisplayType timerTextStyle = TextTimerDriverDisplayType.DISPLAY_TIME_PADDED;
	/// <summary>
	/// Used only for PROGRESS_BAR_STYLE_CUSTOM maps, where it wins over the map's own color.
	/// </summary>
	public Color? defaultColor = null;
	/// <summary>
	/// Composite format string with {0} for the formatted time. Setup sets it to "{0}" when it is
	/// empty and no format is passed.
	/// </summary>
	public string textFormat;

	protected Dictionary<TimerState, TimerStyleMap> textStyles;

	[System.Serializable]
	public class TimerStyleMap
	{
		public TimerState state = TimerState.STATE_CLEANED;

		[Tooltip("When set to custom, font and color settings are used.")]
		public ProgressBarStyleEnum style;
		public string overrideText = null;
		public Font font = null;
		public TMP_FontAsset tmpFont = null;
		public Material material = null;
		public Color color = Color.clear;

		public static TimerStyleMap CreateMap(TimerState state, ProgressBarStyleEnum style, string overrideText = null)
		{
			return(
				new TimerStyleMap()
				{
					state = state,
					style = style,
					overrideText = overrideText,
					font = null,
					color = Color.clear
				}
			);
		}
	}

	/// <summary>
	/// Default per-state styles. FINISHED and CLEANED replace the time with the fixed text
	/// "FINISHED".
	/// </summary>
	public TimerStyleMap[] timerStyleMap = {
		TimerStyleMap.CreateMap(TimerState.STATE_UNSTARTED,	ProgressBarStyleEnum.PROGRESS_BAR_STYLE_YELLOW),
		TimerStyleMap.CreateMap(TimerState.STATE_HELPABLE,	ProgressBarStyleEnum.PROGRESS_BAR_STYLE_GREEN),
		TimerStyleMap.CreateMap(TimerState.STATE_RUNNING,	ProgressBarStyleEnum.PROGRESS_BAR_STYLE_YELLOW),
		TimerStyleMap.CreateMap(TimerState.STATE_FREE,		ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE ),
		TimerStyleMap.CreateMap(TimerState.STATE_FINISHED,	ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE,		"FINISHED"),
		TimerStyleMap.CreateMap(TimerState.STATE_CLEANED,	ProgressBarStyleEnum.PROGRESS_BAR_STYLE_PURPLE,		"FINISHED")
	};

	void Awake()
	{
		OnAwake();
	}

	protected virtual void OnAwake()
	{
		textStyles = new Dictionary<TimerState, TimerStyleMap>();
		foreach(var item in timerStyleMap)
		{
			// Indexing rather than Add lets a later entry for the same state replace an earlier
			// one instead of throwing.
			textStyles[item.state] = item;
		}

		overrideText = null;
	}

	#region Unity API - Observation
	void OnEnable()
	{
		if(this.gameObject.activeInHierarchy && this.tracker != null)
		{
			this.tracker.ObserveTicks(new ObserverCallback(OnTickUpdate));
			this.tracker.ObserveState(new TimerStateCallback(OnStateUpdate), true);
		}
	}

	void OnDisable()
	{
		if(this.tracker != null)
		{
			this.tracker.RemoveStateObservation(new TimerStateCallback(OnStateUpdate));
			this.tracker.RemoveTickObservation(new ObserverCallback(OnTickUpdate));
		}
	}
	#endregion

	#region Setup
	public void Setup(AbstractTimerTracker tracker, string textFormat = null)
	{
		if(textFormat != null)
		{
			this.textFormat = textFormat;
		}
		else if(string.IsNullOrEmpty(this.textFormat))
		{
			this.textFormat = "{0}";
		}

		if(this.tracker != null && this.tracker != tracker)
		{
			OnDisable();
			this.tracker = null;
		}

		// Passing the tracker already held does nothing here, so it is not subscribed a second
		// time.
		if(this.tracker == null && tracker != null)
		{
			this.tracker = tracker;
			OnEnable();
		}
		else if(tracker == null)
		{
			this.tracker = tracker;
			// With no tracker the text is cleared. The default STATE_UNSTARTED map has no fixed
			// text, so the following state update restyles the text without writing it again.
			text = "";
			OnStateUpdate(TimerState.STATE_UNSTARTED);
		}
	}
	#endregion

	#region Observation Callbacks
	public void OnTickUpdate()
	{
		if(tracker != null)
		{
			if(tracker.GetTimerType() == TimerType.SHIELD_EXPIRY){
				Debug.LogWarning("OnTickUpdate");
			}
			string time = "";
			if(overrideText == null)
			{
				// An unstarted timer shows no time, so the text is textFormat with an empty
				// argument; for example "{0}" yields an empty string.
				if(tracker.State != TimerState.STATE_UNSTARTED)
				{
					switch(timerTextStyle)
					{
						case TextTimerDriverDisplayType.DISPLAY_TIME:
							time = KrakenUtility.FormatTimeSpan(System.TimeSpan.FromSeconds(tracker.GetTimeRemaining()), false, true);
							break;
						case TextTimerDriverDisplayType.DISPLAY_TIME_PADDED:
							time = KrakenUtility.FormatTimeSpan(System.TimeSpan.FromSeconds(tracker.GetTimeRemaining()), true, true);
							break;
						case TextTimerDriverDisplayType.DISPLAY_TIME_ABBREVIATED:
							time = KrakenUtility.FormatAbbreviatedTimeSpan(System.TimeSpan.FromSeconds(tracker.GetTimeRemaining()), true, 0);
							break;
					}
				}
				text = string.Format(textFormat, time);
			}
			else
			{
				// Fixed text is written as is, without textFormat.
				text = overrideText;
			}
		}
		else
		{
			Logging.LogError("Tick Update Called on TextTimerDriver without a timer tracker instance.");
		}
	}

	public void OnStateUpdate(TimerState state)
	{
		// A state with no map entry clears any fixed text and redraws the time at once.
		var map = textStyles.GetValueOrDefault(state);
		if( map == null)
		{
			// Set it to the default values
			overrideText = null;
			if(tracker != null)
			{
				OnTickUpdate();
			}
		}
		else
		{
			// A style other than CUSTOM takes its look from the progress bar asset; map font, TMP
			// font and material, when set, win over it.
			if(map.style != ProgressBarStyleEnum.PROGRESS_BAR_STYLE_CUSTOM)
			{
				var asset = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.GetProgressBarAsset(ProgressBarSizeEnum.PROGRESS_BAR_SIZE_NORMAL, map.style);
				font = (map.font == null) ? asset.externalFont : map.font;
				// In this branch color always comes from the asset; map.color and defaultColor
				// apply only to CUSTOM maps.
				color = asset.externalTextColor;
				tmpFont = (map.tmpFont == null) ? asset.externalTMPFont : map.tmpFont;
				material = (map.material == null) ? asset.externalTMPMaterial : map.material;
			}
			else
			{
				// CUSTOM maps set only font and color and leave tmpFont and material as they were.
				font = map.font;
				color = defaultColor.HasValue ? defaultColor.Value : map.color;
			}
			// An empty override string counts as none, so "" restores the time display.
			overrideText = (map.overrideText == null || map.overrideText.Length <= 0) ? null : map.overrideText;
			// A null override skips the immediate redraw, so the text changes on the next tick. An
			// empty override still redraws now.
			if(map.overrideText != null && tracker != null)
			{
				OnTickUpdate();
			}
		}
	}
	#endregion
}
