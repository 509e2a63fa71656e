/// <summary>
/// The services an account can be linked with (keys of the server's link display info).
/// </summary>
public enum Channel
{
	JALMELIO_ID = 1,
	FACEBOOK = 2,
	GOOGLE_PLAY_GAME_SERVICES = 3,
	GAME_CENTER = 4,
}
