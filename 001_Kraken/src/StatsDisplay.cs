/*
 * Lists named stat entries in a CollectionView, acting as its data source. AddData and RemoveData
 * change a keyed dictionary. OnDataSetChanged rebuilds a sorted display list from it, drops hidden
 * entries, optionally inserts category headers, and then tells the view to reload. A
 * StartTransaction/EndTransaction pair delays the rebuild, so that many changes cause one refresh.
 * The style fields are public settings. SetStyle also clears all data.
 */
using UnityEngine;
using System.Collections.Generic;
using JALMELIO.UI;

public class StatsDisplay : MonoBehaviour, ICollectionViewDataSource
{
	[Header("Essential Components")]
	public CollectionView collectionView;

	[Header("Display Style")]
	public DisplayStyle style;
	public bool displayDifference;
	public bool displaySign;
	public bool displayCategories;
	public bool displayZeroValueAttributes;
	public bool displayZeroDifferenceAttributes = true;
	public LocalizedString overrideText = "MAX";

	/// <summary>
	/// statData holds the entries by name. statList is the derived, ordered display list, including
	/// header entries, which the view reads by index.
	/// </summary>
	private Dictionary<string, IStatDatum> statData;
	private List<IStatDatum> statList;
	private bool inTransaction;
	private bool pendingDataSetChange;

	/* Unity */

	void Awake()
	{
		statData = new Dictionary<string, IStatDatum>();
		statList = new List<IStatDatum>();
		collectionView.SetDataSource(this);
	}

	/* Public Interface */

	public void Clean()
	{
		collectionView.Clean();
		statData.Clear();
		statList.Clear();
		OnDataSetChanged();
	}

	public void SetStyle(DisplayStyle style)
	{
		this.style = style;
		Clean();
	}

	public void SetOverride(string overrideText)
	{
		this.overrideText = overrideText;
	}

	/// <summary>
	/// Calls with a null datum or an empty name are ignored. A replaced datum is cleaned first.
	/// This does not refresh the list, so call OnDataSetChanged afterwards.
	/// </summary>
	public void AddData(string datumName, IStatDatum datum)
	{
		if (datum != null && !string.IsNullOrEmpty(datumName))
		{
			IStatDatum oldDatum = null;
			if (statData.TryGetValue(datumName, out oldDatum))
			{
				oldDatum.Clean();
			}
			statData[datumName] = datum;
		}
	}

	public void RemoveData(string datumName)
	{
		IStatDatum datum = null;

		if (statData.TryGetValue(datumName, out datum))
		{
			datum.Clean();
			statData.Remove(datumName);
		}
	}

	/// <summary>
	/// Until EndTransaction, OnDataSetChanged only records that a rebuild is owed.
	/// </summary>
	public void StartTransaction()
	{
		inTransaction = true;
	}

	public void EndTransaction()
	{
		inTransaction = false;
		if (pendingDataSetChange)
		{
			OnDataSetChanged();
			pendingDataSetChange = false;
		}
	}

	public void OnDataSetChanged()
	{
		if (inTransaction)
		{
			pendingDataSetChange = true;
			return;
		}

		// Starts with the value "none", so the first displayed item with any other category, null
		// included, gets a header.
		string previousCategory = "none";
		statList.Clear();
		statList.AddRange(statData.Values);
		// Sorts by category order, then category name, then item order, then display name, with
		// null names last. The hash code breaks ties, so the order is total.
		statList.Sort((IStatDatum first, IStatDatum second) =>
		{
			int result;
			result = first.CategorySortOrder.CompareTo(second.CategorySortOrder);
			if (result != 0) return result;
			result = first.Category != null ? (second.Category != null ? first.Category.CompareTo(second.Category) : -1) : (second.Category != null ? 1 : 0);
			if (result != 0) return result;
			result = first.SortOrder.CompareTo(second.SortOrder);
			if (result != 0) return result;
			result = first.DisplayName != null ? (second.DisplayName != null ? first.DisplayName.CompareTo(second.DisplayName) : -1) : (second.DisplayName != null ? 1 : 0);
			if (result != 0) return result;
			return first.GetHashCode().CompareTo(second.GetHashCode());
		});

		int count = statList.Count;
		// Worked example: x1(x), hidden, y1(y) becomes [header x, x1, header y, y1]. After a
		// header is inserted at i, the item moves to i+1 and is visited again. By then
		// previousCategory matches, so no second header is added.
		for (int i = 0; i < count; ++i)
		{
			IStatDatum statItem = statList[i];
			if (statItem.ShouldDisplay)
			{
				if (displayCategories && statItem.Category != previousCategory)
				{
					// Entries with a null or empty category get the header "Uncategorized".
					IStatDatum categoryItem = new CategoryStatDatum(string.IsNullOrEmpty(statItem.Category) ? (LocalizedString)"Uncategorized" : statItem.Category);
					previousCategory = statItem.Category;
					statList.Insert(i, categoryItem);
					++count;
				}
			}
			else
			{
				statList.RemoveAt(i);
				--count;
				// After a removal the next item now sits at i, so i steps back to visit it.
				--i;
			}
		}

		collectionView.OnDataSetChanged();
	}

	/* ICollectionViewDataSource */

	public int GetItemCount()
	{
		return statList.Count;
	}

	public string GetReuseIdentifier(int index)
	{
		return statList[index].ReuseId;
	}

	/// <summary>
	/// The pooled view is cleaned before it is bound to its new datum.
	/// </summary>
	public BasePoolableObject GetItemAt(int index)
	{
		IStatDatum datum = statList[index];
		GameObject go = collectionView.GetItemInstance(index, datum.ReuseId);
		IStatItem item = go != null ? go.GetComponent<IStatItem>() : null;
		if (item != null)
		{
			item.Clean();
			item.SetupDatum(datum);
		}

		return go.GetComponent<BasePoolableObject>();
	}

	public void OnItemSelected(int index)
	{
	}

	/* Internal */

	public enum DisplayStyle
	{
		CURRENT,
		DISPLAY,
		COMPARISON,
		UPGRADE,
		DOWNGRADE,
		OVERRIDE,
		MAXED
	}
}
