/*
 * Base for activity outcome models: a subclass sets result, and IsSuccess is true for any result
 * outside a fixed set of failure and bounced outcomes.
 */
using System;
using System.Collections.Generic;

public abstract class ActivityModel
{
    public ActivityModelResult result;
    /// <summary>
    /// Any result not in this set counts as a success.
    /// </summary>
    protected HashSet<ActivityModelResult> unsuccessfulResults = new HashSet<ActivityModelResult>{
        ActivityModelResult.DEFENCE_FAILURE,
        ActivityModelResult.BOUNCED_ATTACK_FAILURE,
        ActivityModelResult.BOUNCED_CLAN_MEMBER,
        ActivityModelResult.BOUNCED_INVALID,
        ActivityModelResult.BOUNCED_NODE_DEPLETED,
        ActivityModelResult.BOUNCED_SHIELDED,
        ActivityModelResult.BOUNCED_DEACTIVATED,
        ActivityModelResult.BOUNCED_MOVED,
        ActivityModelResult.BOUNCED_NOT_IN_CLAN};
    
    protected ActivityModel() { }
    
    public bool IsSuccess { get { return !unsuccessfulResults.Contains(result); } }
}
