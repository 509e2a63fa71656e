/*
 * Click handler, visible only inside its assembly, that returns a boolean result.
 */
using UnityEngine;
using UnityEngine.EventSystems;

internal interface IClickListener
{
    bool OnClick();
}
