/// <summary>
/// Progress bar options for style, display format, size and background. Style and background both
/// put CUSTOM at 0. They also share the names UPGRADE, UPGRADING, COMMON, RARE and EPIC at 100–104,
/// so a style and its background line up by value.
/// </summary>
public enum ProgressBarStyleEnum
{
    PROGRESS_BAR_STYLE_CUSTOM  = 0,
    PROGRESS_BAR_STYLE_BLUE    = 1,
    PROGRESS_BAR_STYLE_GREEN   = 2,
    PROGRESS_BAR_STYLE_PURPLE  = 3,
    PROGRESS_BAR_STYLE_RED     = 4,
    PROGRESS_BAR_STYLE_YELLOW  = 5,
    PROGRESS_BAR_STYLE_UPGRADE = 100,
    PROGRESS_BAR_STYLE_UPGRADING = 101,
    PROGRESS_BAR_STYLE_COMMON = 102,
    PROGRESS_BAR_STYLE_RARE = 103,
    PROGRESS_BAR_STYLE_EPIC = 104,
}

/// <summary>
/// Declaration order is not numeric order. DECIMAL is 5 while TIME is 2, the VALUE_ONLY formats
/// take 6–8 and the RELATIVE ones 9–10.
/// </summary>
public enum ProgressBarDisplayType
{
    PROGRESS_BAR_DISPLAY_INT  = 0,
    PROGRESS_BAR_DISPLAY_FLOAT = 1,
    PROGRESS_BAR_DISPLAY_DECIMAL = 5,
    PROGRESS_BAR_DISPLAY_TIME = 2,
    PROGRESS_BAR_DISPLAY_TIME_PADDED = 3,
    PROGRESS_BAR_DISPLAY_TIME_ABBREVIATED = 4,
    PROGRESS_BAR_DISPLAY_VALUE_ONLY_INT = 6,
    PROGRESS_BAR_DISPLAY_VALUE_ONLY_FLOAT = 7,
    PROGRESS_BAR_DISPLAY_VALUE_ONLY_DECIMAL = 8,
    PROGRESS_BAR_DISPLAY_INT_RELATIVE = 9,
    PROGRESS_BAR_DISPLAY_INT_RELATIVE_SPACE = 10,
}

/// <summary>
/// Sizes, with NORMAL at 0 as the default.
/// </summary>
public enum ProgressBarSizeEnum
{
    PROGRESS_BAR_SIZE_NORMAL = 0,
    PROGRESS_BAR_SIZE_SMALL = 1,
    PROGRESS_BAR_SIZE_LARGE = 2,
}

public enum ProgressBarBackgroundEnum
{
    PROGRESS_BAR_BACKGROUND_CUSTOM  = 0,
    PROGRESS_BAR_BACKGROUND_LIGHT    = 1,
    PROGRESS_BAR_BACKGROUND_DARK   = 2,
    PROGRESS_BAR_BACKGROUND_MEDIUM_WITH_BEVEL = 3,
    PROGRESS_BAR_BACKGROUND_UPGRADE = 100,
    PROGRESS_BAR_BACKGROUND_UPGRADING = 101,
    PROGRESS_BAR_BACKGROUND_COMMON = 102,
    PROGRESS_BAR_BACKGROUND_RARE = 103,
    PROGRESS_BAR_BACKGROUND_EPIC = 104,
}
