/// <summary>
/// Button looks that combine shape, size and color, with CUSTOM at 0 as the enum's default value.
/// The numbers do not group by shape. FOOTER at 10 sits among the square colors, and the round
/// colors pick up again at 15. Compare named members rather than numeric ranges.
/// </summary>
public enum ButtonStyleEnum
{
    BUTTON_STYLE_CUSTOM                 = 0,
    BUTTON_STYLE_ROUND_GREEN            = 1,
    BUTTON_STYLE_ROUND_YELLOW           = 2,
    BUTTON_STYLE_ROUND_PURPLE           = 3,
    BUTTON_STYLE_ROUND_RED              = 4,
    BUTTON_STYLE_SQUARE_GREEN           = 5,
    BUTTON_STYLE_SQUARE_BLUE            = 6,
    BUTTON_STYLE_SQUARE_RED             = 7,
    BUTTON_STYLE_SQUARE_WHITE           = 8,
    BUTTON_STYLE_SQUARE_YELLOW          = 9,
    BUTTON_STYLE_FOOTER                 = 10,
    BUTTON_STYLE_SQUARE_PURPLE          = 11,
    BUTTON_STYLE_ROUND_SMALL_GREEN      = 12,
    BUTTON_STYLE_ROUND_SMALL_YELLOW     = 13,
    BUTTON_STYLE_SQUARE_SMALL_WHITE     = 14,
    BUTTON_STYLE_ROUND_BLUE             = 15,
    BUTTON_STYLE_ROUND_WHITE            = 16,
    BUTTON_STYLE_ROUND_GREY             = 17,
    BUTTON_STYLE_ROUND_PINK             = 18,
}
