/*
 * Stat list item that is cleared, or filled from an IStatDatum.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public interface IStatItem
{
    void Clean();
    void SetupDatum(IStatDatum statDatum);
}
