/*
 * Sends one request marking a conversation complete, identified by its id, through the shared
 * remote client. The JObject result goes straight to the caller's callback, and failure and retry
 * are passed by position.
 */
using System.Collections.Generic;
using JALMELIO;
using Newtonsoft.Json;

public class ConversationManager : BaseManager
{
  // post /game/conversation/complete_conversation
  public static void CompleteConversation(int conversationId,
    RemoteSuccessCallback<Newtonsoft.Json.Linq.JObject> success,
    RemoteFailureCallback<Newtonsoft.Json.Linq.JObject> failure = null,
    bool retry = true)
  {
    Dictionary<string, object> param = new Dictionary<string, object>()
    {
      { "conversation_id", conversationId },
    };

    KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/conversation/complete_conversation/", param, success, failure, retry);
  }
}
