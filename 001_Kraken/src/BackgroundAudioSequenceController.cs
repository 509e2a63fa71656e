using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Extension;

/// <summary>
/// Plays the music and ambience sequence configured for each BackgroundState and keeps volume and
/// FMOD parameters in step with settings and transitions.
/// </summary>
public class BackgroundAudioSequenceController : SingletonBehaviour<BackgroundAudioSequenceController>
{
    /// <summary>
    /// Static copy of parameterUpdateInterval, overwritten in Awake by the value set on the
    /// inspector instance.
    /// </summary>
    public static float PARAMETER_UPDATE_INTERVAL = 0.02f;
    [Tooltip("Save CPU by only updating ambience parameters after a certain time has passed")]
    public float parameterUpdateInterval = 0.02f;
    public const int STATE_SEQUENCE_NOT_PLAYING = -1;

    // Intended for matching up in JSON
    public AudioStateConfig[] audioStates;

    // The configuration of the currently playing state
    private AudioStateConfig stateConfig;

    // dictionary to retrieve a particular state
    private Dictionary<BackgroundState, AudioStateConfig> stateDict = new Dictionary<BackgroundState, AudioStateConfig>(BackgroundStateExtensions.GetEqualityComparer());

    // current state of background sounds we're in
    private BackgroundState currentState = BackgroundState.INVALID;

    // current index in the audio sound sequence for that state
    private int currentStateSequenceIndex = STATE_SEQUENCE_NOT_PLAYING;

    // info about last state so we can resume after going back to the realm
    private BackgroundState stoppedState = BackgroundState.INVALID;
    private int stoppedStateSequenceIndex = STATE_SEQUENCE_NOT_PLAYING;

    #region Properties

    /** Configuration of the current state */
    private AudioStateConfig currentStateConfig
    {
        get
        {
            if (currentState != BackgroundState.INVALID)
                return stateDict.GetValueOrNull(currentState);
            return null;
        }
    }

    /** Currently playing segment of the current state */
    private AudioSegment currentSegment
    {
        get
        {
            if (currentState != BackgroundState.INVALID && 
                    currentStateSequenceIndex != STATE_SEQUENCE_NOT_PLAYING)
                return stateDict[currentState].audioSequence[currentStateSequenceIndex];
            return null;
        }
    }

    // keep external parameters to be used when current segment is restarted
    Dictionary<string, float> externalParameters = new Dictionary<string, float>();

    [Tooltip("Left side of the JSON")]
    public string fmodAmbienceEventName = "ambience.master";
    #endregion

    #region Unity Lifecyle

    protected void Awake()
    {
        // Only the first instance registers itself; a later instance still builds its own
        // dictionary.
        if (_instance == null)
        {
            Instance = this;
        }
        
        PARAMETER_UPDATE_INTERVAL = parameterUpdateInterval;
        
        // Create our dictionary indexed by the audio state
        foreach (AudioStateConfig stateConfig in audioStates)
        {
            stateDict[stateConfig.state] = stateConfig;
        }
    }

    /// <summary>
    /// Assumes PreferenceStore.Instance already exists when this component is enabled.
    /// </summary>
    protected void OnEnable()
    {
        PreferenceStore.Instance.MasterVolumeChanged += OnVolumeSettingsChanged;
        PreferenceStore.Instance.MusicVolumeChanged += OnVolumeSettingsChanged;
    }

    protected void OnDisable()
    {
        PreferenceStore.Instance.MasterVolumeChanged -= OnVolumeSettingsChanged;
        PreferenceStore.Instance.MusicVolumeChanged -= OnVolumeSettingsChanged;
    }

    protected override void OnDestroy()
    {
        // Cancels a pending AutoTransitionMusic so it cannot fire on a destroyed object.
        CancelInvoke();
        if (currentState != BackgroundState.INVALID)
        {
            // Exiting the application or loading a new scene. We'll clean up music sources
            StopSequence();
        }

        base.OnDestroy();
    }

    #endregion

    // Call this when you want to start running dynamic music
    public void StartBackgroundAudio(BackgroundState newState)
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Start background audio in state: {0}", newState);

        if (newState != BackgroundState.INVALID)
        {
            // Cancels the pending auto-transition of the old sequence before the new one can
            // schedule its own.
            CancelInvoke();
            StartSequence(newState);
        }
    }

    // Call this to return to the state in which your stopped the music
    // This should typically be called after visiting a different scene without music (e.g. combat)
    public void ResumeBackgroundAudio()
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Attempt to resume background audio in state: {0}", currentState);

        // Restarts the stopped state from segment 0; stoppedStateSequenceIndex is recorded but not
        // used here.
        if (stoppedState != BackgroundState.INVALID)
        {
            CancelInvoke();
            StartSequence(stoppedState);
        }
    }

    // Stop dynamic music
    public void StopBackgroundAudio()
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Stop background audio");

        // Record what was playing before StopSequence resets currentState to INVALID.
        stoppedState = currentState;
        stoppedStateSequenceIndex = currentStateSequenceIndex;

        CancelInvoke();
        StopSequence();
    }

    // Get playing segment from beginning of sequence
    void StartSequence(BackgroundState state)
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Starting sequence: {0}", state);

        // Throws KeyNotFoundException when no config exists for the state.
        AudioStateConfig newStateConfig = stateDict[state];
        
        // Passes the current position as the source, so a segment shared by both states keeps
        // playing instead of restarting.
        TransitionMusic(currentState, currentStateSequenceIndex, state, 0);

    }

    void StopSequence()
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Stopping sequence: {0}", currentState);

        if (currentState != BackgroundState.INVALID && currentStateSequenceIndex >= 0)
        {
            AudioStateConfig currentStateConfig = this.currentStateConfig;
            AudioSegment currentAudioSegment = currentSegment;
            BackgroundState fromState = currentState;
            
            // Reset before stopping, so volume callbacks and parameter calls no longer see a
            // current segment.
            currentState = BackgroundState.INVALID;
            currentStateSequenceIndex = STATE_SEQUENCE_NOT_PLAYING;

            if (currentAudioSegment.type == AudioSegmentType.ELIAS)
            {
                StopMusic(fromState);
            }
            else if (currentAudioSegment.type == AudioSegmentType.FMOD)
            {
                if (AudioController.Instance != null)
                {
                    AudioController.Instance.StopEvent(currentAudioSegment.eventName);
                }
            }
            else if (currentAudioSegment.type == AudioSegmentType.FMOD_AMBIENCE)
            {
                StopAmbienceEvent();
            }
        }
    }
    
    // Moves on to the next segment of the current state once the segment's duration has passed.
    void AutoTransitionMusic()
    {
        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Starting auto-transition");

        AudioStateConfig currentStateConfig = stateDict[currentState];
        // Wraps to segment 0 after the last one; with 3 segments the order is 0, 1, 2, 0.
        TransitionMusic(currentState, currentStateSequenceIndex, currentState, (currentStateSequenceIndex + 1) % currentStateConfig.audioSequence.Length);
    }

    void TransitionMusic(BackgroundState fromState, int fromIndex, BackgroundState toState, int toIndex)
    {
        AudioStateConfig toStateConfig = stateDict[toState];
        AudioSegment toAudioSegment = toStateConfig.audioSequence[toIndex];
        
        AudioStateConfig fromStateConfig = null;
        AudioSegment fromAudioSegment = null;

        // Set before the stop and start branches, so currentSegment below already refers to the
        // target segment.
        currentState = toState;
        currentStateSequenceIndex = toIndex;

        JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Transition from {0} ({1}) to {2} ({3})", fromState, fromIndex, toState, toIndex);

        if (fromState != BackgroundState.INVALID && fromIndex >= 0)
        {
            fromStateConfig = stateDict[fromState];
            fromAudioSegment = fromStateConfig.audioSequence[fromIndex];
            
            // Each branch stops the old sound only when the next segment cannot carry it on,
            // avoiding an audible restart.
            if (fromAudioSegment.type == AudioSegmentType.ELIAS)
            {
                // Stop if the next audio segment is either a Elias segment and belongs to a different state
                // or it's non-Elias segment entirely
                if (toAudioSegment.type != AudioSegmentType.ELIAS ||
                        toStateConfig.musicStateController != fromStateConfig.musicStateController)
                {
                    JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Stopping Elias");

                    StopMusic(fromState);
                }
            }
            else if (fromAudioSegment.type == AudioSegmentType.FMOD)
            {
                if (toAudioSegment.type != AudioSegmentType.FMOD || toAudioSegment.eventName != fromAudioSegment.eventName)
                {
                    JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Stopping FMOD Event {0}", fromAudioSegment.eventName);
                    AudioController.Instance.StopEvent(fromAudioSegment.eventName);
                }
            }
            else if (fromAudioSegment.type == AudioSegmentType.FMOD_AMBIENCE)
            {
                // Consecutive ambience segments share one FMOD event and change only
                // Ambience_Choice and parameters.
                if (toAudioSegment.type != AudioSegmentType.FMOD_AMBIENCE)
                {
                    JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Stopping FMOD Ambience");
                    StopAmbienceEvent();
                }
            }
        }

        if (toAudioSegment.type == AudioSegmentType.ELIAS)
        {
            // Starts Elias only when it is not already running under the same music state
            // controller.
            if (fromAudioSegment == null || fromAudioSegment.type != AudioSegmentType.ELIAS ||
                   fromStateConfig.musicStateController != toStateConfig.musicStateController)
            {
                JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Starting Elias");
                StartMusic(toState);
            }
        }
        else if (toAudioSegment.type == AudioSegmentType.FMOD)
        {
            if (fromAudioSegment == null || fromAudioSegment.type != AudioSegmentType.FMOD ||
                    fromAudioSegment.eventName != toAudioSegment.eventName)
            {
                JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Playing FMOD event " + toAudioSegment.eventName);

                AudioController.Instance.PlayEvent(toAudioSegment.eventName, true, toAudioSegment.parametersAsDictionary);
                // Volume is master times music setting; 0.5 and 0.8 give 0.4.
                AudioController.Instance.SetVolume(toAudioSegment.eventName, PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount);
            }
            // Configured parameters are applied first and then the kept external ones, so external
            // values win on a shared name.
            ApplyInternalParametersToCurrentSegment();
            ApplyExternalParametersToCurrentSegment();
        }
        else if (toAudioSegment.type == AudioSegmentType.FMOD_AMBIENCE)
        {
            if (fromAudioSegment == null || fromAudioSegment.type != AudioSegmentType.FMOD_AMBIENCE)
            {
                JALMELIO.Utility.Logging.Log("BackgroundAudioSequenceController: Playing FMOD Ambience");
                PlayAmbienceEvent();
            }
            SetAmbienceChoice(toAudioSegment.ambienceChoice);
            ApplyInternalParametersToCurrentSegment();
            ApplyExternalParametersToCurrentSegment();
        }

        // Auto-advance needs both durations set and at least two segments; otherwise the segment
        // plays until the state changes.
        if (toAudioSegment.minDuration > 0 && toAudioSegment.maxDuration > 0 && toStateConfig.audioSequence.Length > 1)
        {
            // Float overload of Random.Range, so any fractional number of seconds between min and
            // max inclusive.
            float seconds = UnityEngine.Random.Range(toAudioSegment.minDuration, toAudioSegment.maxDuration);
            // We have a specified duration for the segment. After which we need to progress to the next
            Invoke("AutoTransitionMusic", seconds);
        }
    }

    void StartMusic(BackgroundState state)
    {
        stateConfig = stateDict[state];

        // themeStarted stops Play from being called a second time while the theme is running.
        if (!stateConfig.themeStarted)
        {
            stateConfig.musicStateController.Play();
            stateConfig.themeStarted = true;
        }

        float volume = PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount * stateConfig.enterVolume;
        // Fades in to master times music times enterVolume; 1, 0.5 and 0.8 give 0.4.
        stateConfig.musicController.SetVolume(volume, stateConfig.enterFadeDuration, null);
    }

    void StopMusic(BackgroundState state)
    {
        AudioStateConfig stateConfig = stateDict[state];

        // The theme is stopped only once the fade to zero completes, so the music fades out
        // instead of cutting.
        stateConfig.musicController.SetVolume(0, stateConfig.exitFadeDuration, (float finalVolume) => {
            if (stateConfig.themeStarted)
            {
                // stop the elias theme
                stateConfig.musicStateController.Stop();
                stateConfig.themeStarted = false;
            }
        });
    }


    void PlayAmbienceEvent()
    {
        // Starts with the kept external parameters, so the ambience comes up with the last
        // settings at once.
        AudioController.Instance.PlayEvent(fmodAmbienceEventName, true, this.externalParameters);
        AudioController.Instance.SetVolume(fmodAmbienceEventName, PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount);
    }

    // Re-set the ambience volume.  Used when overall sound volume has been changed by the user
    void ChangeAmbienceVolume(float volume)
    {
        AudioController.Instance.SetVolume(fmodAmbienceEventName, volume);
    }

    void StopAmbienceEvent()
    {
        StopAmbienceEvent(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
    }

    /// <summary>
    /// The mode argument is not passed on to StopEvent.
    /// </summary>
    void StopAmbienceEvent(FMOD.Studio.STOP_MODE mode)
    {
        if (AudioController.Instance != null)
        {
            AudioController.Instance.StopEvent(fmodAmbienceEventName);
        }
    }

    void SetAmbienceChoice(int choice)
    {
        // Goes through SetStateParameter, so the choice is also kept for later segments.
        SetStateParameter("Ambience_Choice", choice);
    }

    /// <summary>
    /// Sets a parameter on the currently playing FMOD segment and keeps it, so that it is
    /// applied again whenever a segment is started later.
    /// </summary>
    public void SetStateParameter(string key, float value)
    {
        SetParameterForCurrentSegment(key, value);
        // Stored even when no FMOD segment is playing, so the value applies when one starts.
        externalParameters[key] = value;
    }

    void SetParameterForCurrentSegment(string key, float value)
    {
        // Only FMOD segments take parameters
        if (currentSegment != null)
        {
            if (currentSegment.type == AudioSegmentType.FMOD_AMBIENCE)
            {
                AudioController.Instance.SetParameter(fmodAmbienceEventName, key, value);
            }
            else if (currentSegment.type == AudioSegmentType.FMOD)
            {
                AudioController.Instance.SetParameter(currentSegment.eventName, key, value);
            }
        }
    }

    /// <summary>
    /// Applies the parameters configured on the current segment to its FMOD event.
    /// </summary>
    void ApplyInternalParametersToCurrentSegment()
    {
        if (this.currentSegment != null)
        {
            foreach (ParameterConfig param in this.currentSegment.parameters)
            {
                SetParameterForCurrentSegment(param.name, param.value);
            }
        }
    }

    void ApplyExternalParametersToCurrentSegment()
    {
        // Enumerates externalParameters while SetParameterForCurrentSegment only reads it, so the
        // dictionary is not modified during the loop.
        foreach (var param in externalParameters)
        {
            SetParameterForCurrentSegment(param.Key, param.Value);
        }
    }

    /// <summary>
    /// The new value passed in is ignored; the volume is recomputed from both settings.
    /// </summary>
    void OnVolumeSettingsChanged(float newVolume)
    {
        if (currentSegment == null)
        {
            return;
        }

        if (currentSegment.type == AudioSegmentType.ELIAS)
        {
            AudioStateConfig stateConfig = currentStateConfig;
            // Duration 0 sets the Elias volume at once, with no fade.
            stateConfig.musicController.SetVolume(PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount * stateConfig.enterVolume, 0);
        }
        else if (currentSegment.type == AudioSegmentType.FMOD)
        {
            AudioController.Instance.SetVolume(currentSegment.eventName, PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount);
        }
        else if (currentSegment.type == AudioSegmentType.FMOD_AMBIENCE)
        {
            AudioController.Instance.SetVolume(fmodAmbienceEventName, PreferenceStore.Instance.masterVolumeAmount * PreferenceStore.Instance.musicVolumeAmount);
        }
    }

    public static class BackgroundStateExtensions
    {
        public static IEqualityComparer<BackgroundState> GetEqualityComparer()
        {
            return new EqualityComparer();
        }

        private class EqualityComparer : IEqualityComparer<BackgroundState>
        {
            public bool Equals(BackgroundState x, BackgroundState y)
            {
                return x == y;
            }

            /// <summary>
            /// Hashes by the underlying integer, so INVALID hashes to -1.
            /// </summary>
            public int GetHashCode(BackgroundState obj)
            {
                return (int)obj;
            }
        }
    }

    public enum BackgroundState
    {
        INVALID = -1,
        CITY = 0,
		REALM,
		REALM_BATTLE,
		STORE
    }

    // Type of audio segment, indicates whether the track is played
    // from a local audio source (and so controlled by Unity code)
    // or a segment in FMOD (and so controlled by FMOD)
    public enum AudioSegmentType
    {
        ELIAS = 0,
        FMOD,
        FMOD_AMBIENCE
    }

    // One segment of a state's audio sequence
    [Serializable]
    public class AudioSegment
    {
        // Logical name for the audio segment for easier management
        public string name;

        // Whether the segment is played by Elias, an FMOD event or the FMOD ambience event
        public AudioSegmentType type;

        [Tooltip("Minimum duration of segment in seconds.  The actual duration will be randomized between min and max durations.")]
        public int minDuration;

        [Tooltip("Maximum duration of segment in seconds")]
        public int maxDuration;

        [Header("FMOD type only")]
        [Tooltip("Event name for FMOD type only")]
        public string eventName;

        [Header("FMOD Ambience type only")]
        public int ambienceChoice;

        [Header("FMOD and FMOD ambience types only")]
        public ParameterConfig[] parameters;

        // The serialized parameter list as a dictionary of name to value
        public Dictionary<string, float> parametersAsDictionary
        {
            // Builds a fresh dictionary on every access; a duplicate name keeps its last value.
            get
            {
                Dictionary<string, float> paramDict = new Dictionary<string, float>();
                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterConfig paramConfig = parameters[i];
                    paramDict[paramConfig.name] = paramConfig.value;
                }
                return paramDict;
            }
        }
    }

    [Serializable]
    public class AudioStateConfig
    {
        // Logical name for the audio state for easier management
        public string name;

        public BackgroundState state;

        [Header("Elias music and fade controllers")]
        public MusicController musicController;
        public AbstractMusicStateController musicStateController;

        [Header("Sequence of audio segments to be played")]
        public AudioSegment[] audioSequence;

        /// <summary>
        /// Used by StartMusic as the Elias fade-in time.
        /// </summary>
        [Tooltip("Duration of enter fade-in in seconds (only applies if Elias is first)")]
        public float enterFadeDuration;
        [Tooltip("Duration of exit fade-out in seconds (only applies if Elias was last active)")]
        public float exitFadeDuration;

        /// <summary>
        /// Runtime flag set by StartMusic and cleared by the StopMusic callback.
        /// </summary>
        [HideInInspector]
        public bool themeStarted;

        [Header("Elias music configuration (FMOD fade and volume taken care of in studio)")]
        [Tooltip("Volume of the Elias audio source when in the realm")]
        [Range(0f, 1f)]
        public float enterVolume = 1f;
    }

    // A named FMOD parameter value
    [Serializable]
    public class ParameterConfig
    {
        public string name;
        public float value;
    }
}
