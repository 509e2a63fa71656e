/*
 * Sends a Unity object's position and rotation to FMOD as listener number ListenerNumber. Enabling
 * marks that listener slot as present in RuntimeManager.HasListener, and disabling clears it.
 * Update sends the location through FMODRuntimeManagerProxy the first time, then whenever position
 * or rotation changes, or only once when isStationary is set. A send that is skipped or throws is
 * tried again on later frames.
 */
using UnityEngine;
using FMODUnity;
using JALMELIO.Utility;

namespace JALMELIO.Audio
{
    // BaseAudioListener
    // This class represents any object that is listening for sound changes within your environment.
    // Example: Main menu camera, In-game Camera, Match camera are all BaseAudioListeners.

    // There should only be one active listener in a given FMOD Studio project at a time.  You should
    // only have multiple active listeners if each listener has a separate FMOD Studio project which
    // it initializes.

    public class BaseAudioListener : MonoBehaviour
    {
        private Rigidbody rigidBody;

        /// <summary>
        /// An index into RuntimeManager.HasListener, so it must be a valid slot index there.
        /// </summary>
        public int ListenerNumber;

        [Header("Gizmo Configuration")]
        public Color gizmoColor = Color.red;
        public float gizmoRadius = 0.5f;
        public bool isStationary;
        private Vector3 lastPosition = Vector3.zero;
        private Quaternion lastRotation = Quaternion.identity;
        /// <summary>
        /// Stays false until a send finishes without throwing, which keeps Update sending every
        /// frame, even for a stationary listener.
        /// </summary>
        private bool hasSentLocation;
        private Transform ownTransform;

        private string logPrefix;

        private void Awake()
        {
            logPrefix = Logging.GetLogPrefix(this);
        }

        private void OnEnable()
        {
            // Ensures our FMOD Plugins initialize in the order we need
            RuntimeUtils.EnforceLibraryOrder();
            // This is null when the object has no Rigidbody, and it is passed on to the proxy as
            // null.
            rigidBody = gameObject.GetComponent<Rigidbody>();
            RuntimeManager.HasListener[ListenerNumber] = true;
        }

        private void OnDisable()
        {
            RuntimeManager.HasListener[ListenerNumber] = false;
        }

        private void Start()
        {
            ownTransform = gameObject.GetComponent<Transform>();
        }
        private void Update()
        {
            if (!isStationary || !hasSentLocation)
            {
                if (!hasSentLocation || ownTransform.position != lastPosition || ownTransform.rotation != lastRotation)
                {
                    SetListenerLocation();
                }
            }
        }

        void SetListenerLocation()
        {
            // Returns before hasSentLocation is set, so the send is tried again on the next
            // Update.
            if (!BaseAudioController.isAppActive)
            {
                Logging.LogWarning("{0}: Attempting to set listener location while app is not active.  Returning.", logPrefix);
                return;
            }

            try
            {
                FMODRuntimeManagerProxy.SetListenerLocation(ListenerNumber, this.gameObject, rigidBody);
                hasSentLocation = true;
            }
            catch (SystemNotInitializedException e)
            {
                Logging.LogException(e, "{0}: Could not set listener location because FMOD was not initialized: {1}", logPrefix, e.InnerException != null ? e.InnerException.ToString() : null);
            }

            // The last position and rotation are recorded even when the send threw, so only
            // hasSentLocation forces the retry.
            if (ownTransform != null)
            {
                lastPosition = ownTransform.position;
                lastRotation = ownTransform.rotation;
            }
        }
    }
}
