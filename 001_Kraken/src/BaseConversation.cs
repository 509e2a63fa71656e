/*
 * Serializable base for a ranked sequence of stages; each subclass decides what completion does.
 */
using Kraken;
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public abstract class BaseConversation
{
    public string conversationName;
    public int sortRank;
    public List<ConversationStage> stages;

    public abstract void Complete(GameObject caller);
}
