using UnityEngine;

public enum PromoProductHighlightType
{
    NONE = 0,
    HIGHLIGHT_ONLY = 1,
    CAN_HIGHLIGHT = 2
}
