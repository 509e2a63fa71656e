using System;
using UnityEngine;

[Serializable]
[CreateAssetMenu]
public class VillagerChatBubbleContainer : ScriptableObject
{
	// Chat messages per mood. Serialized for quick debugging in the inspector
	public LocalizedString[] defaultMessages;
	public LocalizedString[] angryMessages;
	public LocalizedString[] underAttackMessages;

	///////////////////////////////////
	// Interface

	public string getChatMessage(MessageType messageType)
	{
		LocalizedString[] messageArray = null;

		// Any other message type leaves the array null, so no message is shown.
		switch (messageType)
		{
		case MessageType.DEFAULT:
			messageArray = defaultMessages;
			break;
		case MessageType.ANGRY:
			messageArray = angryMessages;
			break;
		case MessageType.UNDER_ATTACK:
			messageArray = underAttackMessages;
			break;
		}

		// don't display anything if we don't have any messages
		if(messageArray==null || messageArray.Length<1)
		{
			// Null means nothing is shown, not an empty bubble.
			return null;
		}

		// find a random message
		int rng = UnityEngine.Random.Range(0, messageArray.Length);

		return messageArray[rng];
	}

	public enum MessageType
	{
		DEFAULT,
		ANGRY,
		UNDER_ATTACK
	}
}
