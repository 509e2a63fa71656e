/*
 * Links a MonoBehaviour to the NativeEditController singleton. Start registers the component and
 * keeps the id it is given, SendPluginMessage passes JSON messages tagged with that id to the
 * controller, and OnDestroy removes the registration. Subclasses implement OnNativeEditUpdate to
 * handle messages routed back to them. When no controller instance exists, each step logs a
 * warning and does nothing.
 */
using UnityEngine;
using JALMELIO.Extension;
using JALMELIO.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public abstract class AbstractNativeComponent : MonoBehaviour {

    /// <summary>
    /// Id issued by the controller in Start; it stays 0 if no controller existed at that point.
    /// </summary>
    private	int m_receiverId;

    protected void Start() {
        if (NativeEditController.Instance == null) {
            Logging.LogWarning("{0}: No handler exists when started", Logging.GetLogPrefix(this));
            return;
        }
        m_receiverId = NativeEditController.Instance.Register(this);
    }

    protected void OnDestroy() {
        if (NativeEditController.Instance == null)
        {
            Logging.LogWarning("{0}: No handler exists when destroyed", Logging.GetLogPrefix(this));
            return;
        }
        NativeEditController.Instance.RemoveReceiver(m_receiverId);
    }

    protected JObject SendPluginMessage(JObject jsonMessage) {
        if (NativeEditController.Instance == null)
        {
            Logging.LogWarning("{0}: No handler exists when sending message: {1}", Logging.GetLogPrefix(this), jsonMessage.ToString());
            return null;
        }
        return NativeEditController.Instance.UpdateNativeEdit(m_receiverId, jsonMessage);
    }

    public abstract void OnNativeEditUpdate(JObject jsonMessage);
}
