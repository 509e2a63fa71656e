/*
 * Rank list item that is cleared, or filled from an IRankDatum.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public interface IRankItem
{
    void Clean();
    void SetupDatum(IRankDatum rankDatum);
}
