/*
 * Drop target: AcceptsType checks a dragged type, OnDrop receives the dropped object, and HintDrop
 * and EndHint start and end a hint.
 */
using UnityEngine;
using UnityEngine.UI;

public interface IDragonDropAcceptor
{
    bool AcceptsType(System.Type type);
    void OnDrop(object droppedObject);
    void HintDrop();
    void EndHint();
}
