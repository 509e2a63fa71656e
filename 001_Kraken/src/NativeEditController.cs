using JALMELIO;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class NativeEditController : SingletonBehaviour<NativeEditController> {

	private int m_currentReceiverId;
	private Dictionary<int, AbstractNativeComponent> m_dictReceiver = new Dictionary<int, AbstractNativeComponent>();

	void Awake() {
		PlatformInitalize();
	}

	void OnDestroy() {
		PlatformFinalize();
	}

	public void PlatformInitalize() {
		#if UNITY_IOS
		NativeEditController_iOS.PlatformInitalize();
		#endif
	}

	public void PlatformFinalize() {
		#if UNITY_IOS
		NativeEditController_iOS.PlatformFinalize();
		#endif
	}

	public int Register(AbstractNativeComponent receiver) {
        m_currentReceiverId++;
		m_dictReceiver[m_currentReceiverId] = receiver;
        return m_currentReceiverId;
    }

	public void RemoveReceiver(int m_receiverId) {
		m_dictReceiver.Remove(m_receiverId);
	}

	public AbstractNativeComponent GetReceiver(int senderId) {
		return m_dictReceiver.GetValueOrDefault(senderId);
    }

	void OnNativeEditUpdate(string msgJson) {
		if (msgJson == null)
			return;
		JObject jsonObj = JsonConvert.DeserializeObject<JObject>(msgJson);
		JToken jsonSenderId = 0;
		if (jsonObj.TryGetValue("senderId", out jsonSenderId))
		{
			int senderId = jsonSenderId.ToObject<int>();
			AbstractNativeComponent receiver = NativeEditController.Instance.GetReceiver(senderId);
			if (receiver != null)
				receiver.OnNativeEditUpdate(jsonObj);
			else
				Debug.LogFormat("[NativeEditController] Couldn't find receiver {0}", senderId);
		}
		else 
		{
			Debug.Log("[NativeEditController] Received message without sender id");
		}
	}

	public JObject UpdateNativeEdit(int senderId, JObject obj) {
        return new JObject();
	}
}
