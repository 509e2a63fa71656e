/*
 * A timer shared for help; it tracks who has already helped and how many helpers it accepts.
 */
using System.Collections.Generic;
public class TimerHelpRequest : TimerBase
{
    public int userId;
    public string username;
    public int avatarType;
    public int avatarId;
    public List<int> helperUserIds;
    public int maxHelpCount;

    // ------------------------------------------------------------------
    // Client-only state trackers
    // ------------------------------------------------------------------
	public bool Invalid { get; set; }

    // ------------------------------------------------------------------
    // Derived
    // ------------------------------------------------------------------
    public int HelpCount
    {
        get
        {
            // A null helper list counts as zero helpers.
            return helperUserIds != null ? helperUserIds.Count : 0;
        }
    }

    public bool Full
    {
        get
        {
            // Full once the helper count reaches maxHelpCount; a limit of 0 is full from the
            // start.
            return HelpCount >= maxHelpCount;
        }
    }

    // ------------------------------------------------------------------
    // Functions
    // ------------------------------------------------------------------
    public bool CanBeHelpedBy(int helperUserId)
    {
        // Refused when the request is full, when the helper is the requester, or when the helper
        // is already listed. Example: requester 2, limit 3, helpers 7 and 9: user 4 is accepted,
        // user 7 is not.
        return !Full && userId != helperUserId && (helperUserIds == null || !helperUserIds.Contains(helperUserId));
    }
}
