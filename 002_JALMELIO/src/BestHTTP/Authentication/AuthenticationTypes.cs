/*
 * Names the authentication schemes: Unknown (0), Basic and Digest.
 */
namespace BestHTTP.Authentication
{
	public enum AuthenticationTypes
	{
		Unknown = 0,
		Basic = 1,
		Digest = 2,
	}
}
