/*
 * Fills an ally count label and a biome bonus stat layout from either combat participant data or a
 * scout result. When showStats is false, the count and stat text show '???' but the biome is still
 * set. shorten picks the shorter localized count phrase and is also passed on to the biome layout.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CombatAllyLayoutController : MonoBehaviour
{
    public TMP_Text allyCount;
    public StatLayoutController bonusLayout;

    public void Setup(CombatParticipantCollection collection, string biome, bool showStats, bool shorten = true)
    {
        if (showStats)
        {
            SetAllyCount(collection.allyCount, shorten);
            SetBiomeMultiplier(biome, collection.allyAttackMultiplier, shorten);
        }
        else
        {
            // Hidden stats use the string overload, so the placeholder sits inside the same
            // localized ally phrase as a real number would.
            SetAllyCount("???", shorten);
            bonusLayout.SetBiome(biome, shorten);
            bonusLayout.statText = "???";
        }
    }

    public void Setup(ScoutResult scout, string biome, bool shorten)
    {
        SetAllyCount(scout.allyCount, shorten);
        SetBiomeMultiplier(biome, scout.allyAttackMultiplier, shorten);
    }

    private void SetAllyCount(int count, bool shorten)
    {
        // Integer counts are formatted by KrakenUtility.FormatDecimal and then go through the
        // string overload.
        SetAllyCount(KrakenUtility.FormatDecimal(count), shorten);
    }

    private void SetAllyCount(string formattedCount, bool shorten)
    {
        string countFormat;
        if (shorten)
        {
            countFormat = new LocalizedString("(<font=\"Cubano_Regular\">{0}</font> allies)");
        }
        else
        {
            countFormat = new LocalizedString("(based on <font=\"Cubano_Regular\">{0}</font> allies)");
        }
        allyCount.text = string.Format(countFormat, formattedCount);
    }

    private void SetBiomeMultiplier(string biomeName, int bonus, bool shorten)
    {
        bonusLayout.SetBiome(biomeName, shorten);
        bonusLayout.SetBonus(bonus);
    }

    public void Clean()
    {
        bonusLayout.Clean();
    }
}
