/*
 * Row cell for one combat participant, showing the participant's name and attack total, or "???"
 * when stats are hidden. The participant is kept so that a click can open that owner's profile.
 */
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BattleReportParticipantItemController : TableViewCell
{
    public Image icon;
    public TMP_Text username;
    public TMP_Text power;

    private CombatParticipant participant;

    public void Setup(CombatParticipant participant, bool showStats)
    {
        this.participant = participant;

        username.text = participant.displayName;
        
        if (showStats)
        {
            power.text = KrakenUtility.FormatDecimal(participant.attackTotal, false, false);
        }
        else
        {
            power.text = (string)new LocalizedString("???");
        }
    }
    
    public void OnCellClick()
    {
        // Clicking a cell that has never been set up does nothing.
        if (participant != null)
        {
            ProfileService.ProfileLink(participant.ownerId);
        }
    }
}
