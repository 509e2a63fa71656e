/*
 * Header cell of a reinforcement list. It picks the background and title by whether the list
 * belongs to the user's side, then shows the total army strength, or "???" when stats are hidden.
 */
using Tacticsoft;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class BattleReportParticipantHeaderController : TableViewCell
{
    public Image background;
    public TMP_Text title;
    public TMP_Text powerText;
    public Sprite userBackground;
    public Sprite enemyBackground;

    public void Setup(long power, bool isUserSide, bool showStats)
    {
        if (isUserSide)
        {
            background.sprite = userBackground;
            title.text = (string)new LocalizedString("My Reinforcements");
        }
        else
        {
            background.sprite = enemyBackground;
            title.text = (string)new LocalizedString("Enemy Reinforcements");
        }

        string powerString;

        if (showStats)
        {
            powerString = KrakenUtility.FormatDecimal(power, false, false);
        }
        else
        {
            powerString = "???";
        }

        // The placeholder is inserted into the same localized "Total Army Strength" format as a
        // real figure.
        powerText.text = string.Format((string)new LocalizedString("Total Army Strength: {0}"), powerString);
    }
}
