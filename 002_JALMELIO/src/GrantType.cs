/*
 * Provides a fixed set of grant type values as static instances, and ToString returns the string
 * each one carries.
 */
using UnityEngine;
using JALMELIO.Utility;


public class GrantType
{
    private readonly string myName;

    /// <summary>
    /// The private constructor makes the static fields below the only instances, so values can be
    /// compared by reference.
    /// </summary>
    private GrantType(string name)
    {
        myName = name;
	}

	/// <summary>
	/// Returns the name exactly as it was passed to the constructor.
	/// </summary>
	public override string ToString()
	{
		return this.myName;
	}

	// Public Static Enums
    public static readonly GrantType TEMPORARY = new GrantType("urn:priledex:temporary:v1");
	public static readonly GrantType FACEBOOK = new GrantType("urn:priledex:facebook:v1");
	public static readonly GrantType PASSWORD = new GrantType("password");
	public static readonly GrantType REFRESH_TOKEN = new GrantType("refresh_token");
	public static readonly GrantType VERIFICATION = new GrantType("verification");
	public static readonly GrantType GOOGLE = new GrantType("urn:priledex:google:v1");
	public static readonly GrantType PANELAPI = new GrantType("urn:priledex:panelapi:v1");
	public static readonly GrantType GAME_CENTER = new GrantType("urn:priledex:gamecenter:v1");
    public static readonly GrantType GOOGLE_PLAY_GAME_SERVICE = new GrantType("urn:priledex:googleplaygameservice:v1");
}
