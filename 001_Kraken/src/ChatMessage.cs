/*
 * Holds one chat line and, when its text is a view link, turns it into a typed payload on demand.
 * Reading objectType or objectData runs ParseObject once. The Is checks are built on objectType,
 * and chatItemMessage picks its display text from those checks in a fixed order, caching the first
 * result. Plain messages get coordinate markup and emoji replacement instead. The group, global
 * and comment chat classes inherit all of this.
 */
using System;
using System.Text.RegularExpressions;
using JALMELIO.Utility;
using Newtonsoft.Json;

public class ChatMessage
{
    /// <summary>
    /// SCOUT_RESULT_OLD sits at 100, apart from the sequential values; IsScoutResult treats it the
    /// same as SCOUT_RESULT.
    /// </summary>
    public enum Type { NONE, GROUP_MEMBER_CHANGE, SCOUT_RESULT, COMBAT, REMOVED, CLAN_CHEST, SCOUT_RESULT_OLD = 100, } ;

    public int id;
    public int? userId;
    public string username;
    public int? usernameRgb;
    public string message;
    public int timestamp;
    public bool? active;

    // Client-only data
    private bool objectParsed;
    /// <summary>
    /// Stays NONE unless a parse succeeds completely, so type and payload always agree.
    /// </summary>
    private Type _objectType = Type.NONE;
    private Object _objectData = null;

    public Type objectType
    {
        get
        {
            if (objectParsed == false)
            {
                ParseObject();
            }

            return _objectType;
        }
    }

    public Object objectData
    {
        get
        {
            if (objectParsed == false)
            {
                ParseObject();
            }

            return _objectData;
        }
    }

    protected void ParseObject()
    {
        if (objectParsed == false)
        {
            objectParsed = true;

            string prefix = "view://";

            if (message != null && message.StartsWith(prefix))
            {
                int separatorIndex = message.IndexOf('#');

                if (separatorIndex < 0)
                {
                    return;
                }

                string typeName = message.Substring(prefix.Length, separatorIndex - prefix.Length);
                // The name is unqualified, so it resolves only types Type.GetType can find by that
                // name alone; an unresolved name is logged and leaves NONE.
                System.Type type = System.Type.GetType(typeName);

                if (type == null)
                {
                    Logging.LogWarning("{0}: Cannot find objectType \"{1}\"", Logging.GetLogPrefix(this), typeName);
                    return;
                }

                Type parsedType;

                // Only these five types are accepted; any other resolved type is logged and left
                // as NONE.
                if (type == typeof(GroupMemberChange))
                    parsedType = Type.GROUP_MEMBER_CHANGE;
                else if (type == typeof(ScoutResultShallow))
                    parsedType = Type.SCOUT_RESULT;
                else if (type == typeof(CombatShallow))
                    parsedType = Type.COMBAT;
                else if (type == typeof(ScoutResult))
                    parsedType = Type.SCOUT_RESULT_OLD;
                else if (type == typeof(UserClanChestShallow))
                    parsedType = Type.CLAN_CHEST;
                else
                {
                    Logging.LogWarning("{0}: Unsupported objectType \"{1}\"", Logging.GetLogPrefix(this), typeName);
                    return;
                }

                try
                {
                    // The text after '#' is deserialized with Newtonsoft.Json into the resolved
                    // type. A JsonException is logged and leaves the payload null and the type
                    // NONE.
                    _objectData = JsonConvert.DeserializeObject(message.Substring(separatorIndex + 1), type);
                }
                catch (JsonException e)
                {
                    Logging.LogWarning("{0}: Cannot parse objectType \"{1}\": {2}", Logging.GetLogPrefix(this), typeName, e.Message);
                    return;
                }
                _objectType = parsedType;
            }
        }
    }

    public bool IsScoutResult
    {
        get
        {
            return objectType == Type.SCOUT_RESULT || objectType == Type.SCOUT_RESULT_OLD;
        }
    }
    public bool IsCombat
    {
        get
        {
            return objectType == Type.COMBAT;
        }
    }
    public bool IsClanChest
    {
        get
        {
            return objectType == Type.CLAN_CHEST;
        }
    }

    public bool IsGroupMemberChange
    {
        get
        {
            return objectType == Type.GROUP_MEMBER_CHANGE;
        }
    }

    public bool IsRemoved
    {
        // Only an explicit false counts as removed; a null active does not.
        get { return active.HasValue && !active.Value; }
    }

    public string GroupMemberChangeMessage
    {
        get
        {
            // joined is checked before kicked, so a change with both set reads as joined, and one
            // with neither reads as a leave; a non-member-change message gives null.
            if (IsGroupMemberChange)
            {
                GroupMemberChange data = objectData as GroupMemberChange;
                if (data.joined)
                {
                    return new LocalizedString("has joined the clan");
                }
                else if (data.kicked)
                {
                    return new LocalizedString("has been kicked from the clan");
                }
                else
                {
                    return new LocalizedString("has left the clan");
                }
            }
            return null;
        }

    }

    /// <summary>
    /// Computed on first read and cached. A null result, such as a clan chest with no message, is
    /// computed again on the next read, and later changes to message or active do not show once
    /// cached.
    /// </summary>
    private string _chatItemMessage;
    public string chatItemMessage
    {
        get
        {
            if (_chatItemMessage == null)
            {
                // Removal is checked first, so a removed message never shows its payload.
                if (IsRemoved)
                {
                    _chatItemMessage = new LocalizedString("Message was Removed");
                }
                else if (IsScoutResult)
                {
                    string targetName = null;

                    // The two scout variants store targetName on different classes, so each is
                    // cast to its own type.
                    if (objectType == Type.SCOUT_RESULT)
                    {
                        targetName = (objectData as ScoutResultShallow).targetName;
                    }
                    else if (objectType == Type.SCOUT_RESULT_OLD)
                    {
                        targetName = (objectData as ScoutResult).targetName;
                    }

                    _chatItemMessage = string.Format(new LocalizedString("Shared a Scout Report on\n{0}{1}"), targetName, " <nobr>--<size=20>View</size>------</nobr> ");
                }
                else if (IsCombat)
                {
                    _chatItemMessage = string.Format(new LocalizedString("Shared a Battle Report{0}"), " <nobr>--<size=20>View</size>------</nobr> ");
                }
                else if (IsGroupMemberChange)
                {
                    GroupMemberChange data = objectData as GroupMemberChange;
                    _chatItemMessage = string.Format("<font=\"Cubano_Regular\">{0}</font> {1}", data.username, GroupMemberChangeMessage);
                }
                else if (IsClanChest)
                {
                    _chatItemMessage = (objectData as UserClanChestShallow).message;
                }
                else
                {
                    // Coordinate tokens, with the whitespace around them, become markup. Example:
                    // "go X: 12 Y: 34 now" becomes "go <nobr>--<size=20>X: 12 Y:
                    // 34</size>------</nobr> now".
                    string pattern = @"(?:^|\s+)(X:\s\d+\sY:\s\d+)(?:\s+|$)";

                    _chatItemMessage = Regex.Replace(message,
                                           pattern,
                                           " <nobr>--<size=20>$1</size>------</nobr> ");

					// Emoji replacement runs only on plain text, after the coordinate markup is in
					// place.
					_chatItemMessage = StringContainerController.Instance.emojiStringContainer.ReplaceEmoji (_chatItemMessage);
                }
            }

            return _chatItemMessage;
        }
    }
}
