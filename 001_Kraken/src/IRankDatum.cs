/*
 * Row data for a rank list: a reuse id, display texts and icon, and cleanup.
 */
using UnityEngine;

public interface IRankDatum
{
    string ReuseId { get; }
    string DisplayName { get; }
    string DisplayValue { get; }
    Sprite DisplayIcon { get; }

    void Clean();
}
