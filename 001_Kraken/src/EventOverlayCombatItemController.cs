/*
 * Shows one line of a combat event log, coloring the participant's name by side through a
 * rich-text color tag, and fades that tagged color along with the base item colors.
 */
using JALMELIO.Extension;
using UnityEngine;
using UnityEngine.UI;

public class EventOverlayCombatItemController : EventOverlayItemController{
    private CombatTimelineEvent combatEvent;

    private Color color;
    private Color fadedColor;

    public void SetupItem(CombatTimelineEvent combatEvent) {
        base.SetupItem();

        this.combatEvent = combatEvent;

        var factoryAssetContainer = AssetContainerController.Instance.colorAsset;
        // Attackers get the offensive color and every other side the defensive one. fadedColor
        // keeps the same RGB with alpha 0.
        color = combatEvent.participant.side == CombatSide.ATTACKER ? factoryAssetContainer.outlinedTextOffensive : factoryAssetContainer.outlinedTextDefensive;
        fadedColor = new Color(color.r, color.g, color.b, 0);

        FormatMessage(color);
    }

    private void FormatMessage(Color color) {
        // Event types other than ENGAGE and WITHDRAW leave the message text unchanged.
        if (combatEvent.type == CombatTimelineEvent.Type.ENGAGE) {
            string format = (string)(combatEvent.participant.side == CombatSide.ATTACKER ?
                new LocalizedString("<color=#{0}>{1}</color> attacked with {2} troops") : 
                new LocalizedString("<color=#{0}>{1}</color> defended with {2} troops"));
            message.text = string.Format(format, color.ToHex(), combatEvent.participant.displayName, KrakenUtility.FormatDecimal(combatEvent.participant.troopTotalCount));
        }
        else if (combatEvent.type == CombatTimelineEvent.Type.WITHDRAW) {
            message.text = string.Format((string)new LocalizedString("<color=#{0}>{1}</color> withdrew from the battle"), color.ToHex(), combatEvent.participant.displayName);
        }
    }

    /// <summary>
    /// The message is re-formatted because the name's color is written into the markup. Lerp with
    /// alpha 0.5 gives the same RGB at half the original alpha.
    /// </summary>
    public override void FadeOut(float alpha) {
        base.FadeOut(alpha);

        FormatMessage(Color.Lerp(fadedColor, color, alpha));
    }
}
