/*
 * Orders user conversations by ascending sortRank, breaking ties with a culture-sensitive
 * comparison of conversation names.
 */
using JALMELIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sorts user conversations by sort rank, then by conversation name.
/// </summary>
class UserConversationComparer : IComparer<UserConversation>
{
    public int Compare(UserConversation q1, UserConversation q2)
    {
        if (q1.conversation.sortRank != q2.conversation.sortRank)
        {
            // Example: ranks 2 and 5 give -3, so rank 2 sorts first.
            return q1.conversation.sortRank - q2.conversation.sortRank;
        }
        else
        {
            // q1's conversationName must be non-null.
            return q1.conversation.conversationName.CompareTo(q2.conversation.conversationName);
        }
    }
}
