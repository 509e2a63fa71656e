/*
 * Achievement identifiers for Google Play Games, held as string constants; because they are const,
 * each value is inlined wherever it is referenced.
 */
using GooglePlayGames;
using GooglePlayGames.BasicApi;

public static class GPGSIds
{
    public const string achievement_placeholder_3 = "ACHIEVEMENT_ID_PLACEHOLDER_3";
    public const string achievement_placeholder_4 = "ACHIEVEMENT_ID_PLACEHOLDER_4";
    public const string achievement_welcome = "ACHIEVEMENT_ID_PLACEHOLDER_WELCOME";
    public const string achievement_placeholder_1 = "ACHIEVEMENT_ID_PLACEHOLDER_1";
    public const string achievement_placeholder_2 = "ACHIEVEMENT_ID_PLACEHOLDER_2";
}
