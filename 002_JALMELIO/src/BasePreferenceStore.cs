using UnityEngine;

/// <summary>
/// The player's device preferences, kept in PlayerPrefs: the chosen locale and the refresh token
/// of the login (under KEY_REFRESH_TOKEN, which the game makes per server).
/// </summary>
public class BasePreferenceStore : BaseStore<BasePreferenceStore>
{
	private const string KEY_LOCALE = "locale";

	protected virtual string KEY_REFRESH_TOKEN
	{
		get { return "refresh_token"; }
	}

	/// <summary>
	/// Empty until the player picks a language; then it is sent as Application-Language.
	/// </summary>
	public string locale
	{
		get { return PlayerPrefs.GetString(KEY_LOCALE, string.Empty); }
		set
		{
			PlayerPrefs.SetString(KEY_LOCALE, value ?? string.Empty);
			PlayerPrefs.Save();
		}
	}

	/// <summary>
	/// Null when none is stored; setting null or empty deletes it.
	/// </summary>
	public string refreshToken
	{
		get
		{
			string token = PlayerPrefs.GetString(KEY_REFRESH_TOKEN, string.Empty);
			return string.IsNullOrEmpty(token) ? null : token;
		}
		set
		{
			if (string.IsNullOrEmpty(value))
			{
				PlayerPrefs.DeleteKey(KEY_REFRESH_TOKEN);
			}
			else
			{
				PlayerPrefs.SetString(KEY_REFRESH_TOKEN, value);
			}
			PlayerPrefs.Save();
		}
	}
}
