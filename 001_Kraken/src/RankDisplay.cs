/*
 * Feeds a list of rank data to a CollectionView as its data source, registering itself in Awake.
 * Callers append data with AddData and then call OnDataSetChanged to pass the change on to the
 * view. For each index the view asks for, an item instance is requested under the datum's ReuseId.
 * Its IRankItem is then cleaned and filled from that datum.
 */
using System.Collections.Generic;
using JALMELIO.UI;
using UnityEngine;

public class RankDisplay : MonoBehaviour, JALMELIO.UI.ICollectionViewDataSource {

    public CollectionView collectionView;

    List<IRankDatum> rankList;

    void Awake () {
        this.rankList = new List<IRankDatum>();
        collectionView.SetDataSource(this);
    }

    public void Clean () {
        collectionView.Clean();
        this.rankList.Clear();
    }

    // add item into display context
    public void AddData (IRankDatum datum) {
            this.rankList.Add(datum);
    }

    public void OnDataSetChanged () {
        collectionView.OnDataSetChanged();
    }

    public int GetItemCount () {
        return this.rankList.Count;
    }

    public string GetReuseIdentifier (int index) {
        return this.rankList[index].ReuseId;
    }

    public BasePoolableObject GetItemAt (int index) {
        var datum = this.rankList[index];
        // The same ReuseId returned by GetReuseIdentifier is used here, so the item kind matches
        // what the view was told.
        var item = collectionView.GetItemInstance(index, datum.ReuseId);
        var rankItem = (item == null) ? null : item.GetComponent<IRankItem>();
        if (rankItem != null) {
            // Clean runs before SetupDatum so a reused item starts from a blank state.
            rankItem.Clean();
            rankItem.SetupDatum(datum);
        }
        return item.GetComponent<BasePoolableObject>();
    }

    public void OnItemSelected (int index) {
    }
}
