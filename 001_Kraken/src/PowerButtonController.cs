/*
 * Displays the player's total power: the POWER attribute plus the power of every city and marching
 * troop. Start observes the three power-addition attributes and both troop collections so each
 * change recomputes the text, then hides the button.
 */
using JALMELIO;
using JALMELIO.UI;
using UnityEngine;
using UnityEngine.UI;

public class PowerButtonController : AbstractViewController
{
    public Text power;

    protected override void Start()
    {
        base.Start();

        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.RESEARCH_POWER_ADDITION, OnPowerUpdate);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.BUILDING_POWER_ADDITION, OnPowerUpdate);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.EQUIPMENT_POWER_ADDITION, OnPowerUpdate);
        TroopStore.Instance.cityTroops.Observe(OnTroopUpdate);
        TroopStore.Instance.marchTroops.Observe(OnTroopUpdate);

        UpdatePowerText();

        gameObject.SetActive(false);
    }

    private void OnPowerUpdate(object oldValue, object newValue)
    {
        UpdatePowerText();
    }

    private void OnTroopUpdate()
    {
        UpdatePowerText();
    }

    /// <summary>
    /// Each troop count is multiplied by its tech-tree unit power and added to a ulong total, and
    /// ids missing from the tech tree are skipped. For example, an attribute value of 1000 plus 10
    /// city troops of power 5 gives 1050.
    /// </summary>
    private void UpdatePowerText()
    {
        var troops = TechTreeStore.Instance.techTree.troops;
        var p = (ulong)AttributeStore.Instance.Query(AttributeType.POWER, 0f, AttributeContext.POWER_ALL, AttributeTarget.GENERAL, AttributeModifier.ALL);
        foreach (var it in TroopStore.Instance.cityTroops)
        {
            if (troops.ContainsKey(it.Key))
            {
                p += it.Value * (uint)troops[it.Key].power;
            }
        }
        foreach (var t in TroopStore.Instance.marchTroops.Values)
        {
            foreach (var it in t)
            {
                if (troops.ContainsKey(it.Key))
                {
                    p += it.Value * (uint)troops[it.Key].power;
                }
            }
        }
        power.text = KrakenUtility.FormatDecimal(p);
    }

    public void OnPress()
    {
        KrakenScreenController.Instance.ShowDialog<LeaderboardDialogController>(false);
    }
}
