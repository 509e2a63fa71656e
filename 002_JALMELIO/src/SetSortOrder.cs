/*
 * Applies the chosen sorting layer ID and order to a renderer at Start, which ExecuteInEditMode
 * also runs in the editor. SetSorting falls back to this object's renderer when none is assigned.
 */
using UnityEngine;
using JALMELIO.Extension;

[ExecuteInEditMode]
public class SetSortOrder : MonoBehaviour 
{
    [Header("Renderer")]
    public Renderer sortedRenderer;
    [Header("Sort Settings")]
    [SortingLayer] public int sortingLayer;
    public int sortingOrder;

    void Start()
    {
        SetSorting();
    }

    public void SetSorting()
    {
        if (sortedRenderer == null)
        {
            sortedRenderer = GetComponent<Renderer>();
        }

        sortedRenderer.sortingLayerID = sortingLayer;
        sortedRenderer.sortingOrder = sortingOrder;
    }
}
