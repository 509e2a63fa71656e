/// <summary>
/// The token part of a login or account creation answer (access_token, refresh_token).
/// </summary>
public class BaseLoginPacket
{
	public string accessToken;
	public string refreshToken;
}
