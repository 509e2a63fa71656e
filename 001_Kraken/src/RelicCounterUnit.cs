/*
 * Adds a star count and a conversion map to a CounterUnit, and exposes the conversions as
 * CraftMap, built on first access by copying conversionMap and writing each entry's key into its
 * id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class RelicCounterUnit : CounterUnit
{
	public int stars = 1;

	public Dictionary<int, CounterUnitConversion> conversionMap;

	private Dictionary<int, CounterUnitConversion> _craftMap;

	public Dictionary<int, CounterUnitConversion> CraftMap
	{
		get
		{
			this.GenerateMaps();
			return this._craftMap;
		}
	}

	/// <summary>
	/// Does work only while _craftMap is null; if conversionMap is null at that moment an empty map
	/// is cached, and later contents of conversionMap are never picked up.
	/// </summary>
	private void GenerateMaps()
	{
		if (this._craftMap == null)
		{
			this._craftMap = new Dictionary<int, CounterUnitConversion>();
			if (this.conversionMap == null)
			{
				return;
			}
			using (Dictionary<int, CounterUnitConversion>.Enumerator enumerator = this.conversionMap.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<int, CounterUnitConversion> current = enumerator.Current;
					// This writes into the conversion objects themselves, which conversionMap and
					// CraftMap both hold.
					current.Value.id = current.Key;
					this._craftMap.Add(current.Key, current.Value);
				}
			}
		}
	}
}
