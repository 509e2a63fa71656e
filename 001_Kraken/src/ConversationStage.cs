/*
 * One serializable line of dialogue: speaker, message, side and audio asset.
 */
using System;

[Serializable]
public class ConversationStage
{
    public int conversationStage;
    public string characterAsset;
    public string characterName;
    public string stageMessage;
    public bool onRight;
    public string audioAsset;
}
