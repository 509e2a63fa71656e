/*
 * Store item highlight modes; NONE is zero, so it is the default.
 */
using UnityEngine;

public enum StoreHighlightType
{
    NONE = 0,
    HIGHLIGHT_ONLY = 1,
    CAN_HIGHLIGHT = 2
}
