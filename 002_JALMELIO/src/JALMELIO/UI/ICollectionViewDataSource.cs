/*
 * One interface feeds a collection view its item count, reuse ids, items and selection, and the
 * other supplies reusable objects and layout elements for each reuse id.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JALMELIO.UI
{
	public interface ICollectionViewDataSource
	{
		int GetItemCount();

		string GetReuseIdentifier(int index);

		BasePoolableObject GetItemAt(int index);

		void OnItemSelected(int index);
	}

	public interface ICollectionViewPoolSource
	{
		GameObject GetReusableItem(string reuseId);

		bool GetLayoutElement(string reuseId, out ILayoutElement outElement);
	}
}
