/*
 * Names the unfolding step keys as string constants, lists them all in KEYS and gives the first
 * ten fixed integer codes.
 */
using System.Collections.Generic;

public class UnfoldingStep
{
	public static readonly string TRAINING    = "TRAINING";
	public static readonly string RESEARCH    = "RESEARCH";
	public static readonly string HEALING     = "HEALING";
	public static readonly string QUEST       = "QUEST";
	public static readonly string TIMER_QUEST = "TIMER_QUEST";
	public static readonly string GROUP       = "GROUP";
	public static readonly string HERO        = "HERO";
	public static readonly string CHEST       = "CHEST";
	public static readonly string ALLY        = "ALLY";
	public static readonly string PUSH_NOTIFICATION = "PUSH_NOTIFICATION";
	public static readonly string REALM       = "REALM";
	public static readonly string REALM_PVP   = "REALM_PVP";
	public static readonly string REALM_PVE   = "REALM_PVE";
	public static readonly string STORE       = "STORE";
	public static readonly string STORE_REVIEW = "STORE_REVIEW";

	/// <summary>
	/// All fifteen constants, in the order they are declared above.
	/// </summary>
	public static readonly string[] KEYS = new string[]
	{   
		TRAINING,
		RESEARCH,
		HEALING,
		QUEST,
		TIMER_QUEST,
		GROUP,
		HERO,
		CHEST,
		ALLY,
		PUSH_NOTIFICATION,
		REALM,
		REALM_PVP,
		REALM_PVE,
		STORE,
		STORE_REVIEW
	};

	/// <summary>
	/// The first ten keys map to 0 through 9 in KEYS order, so each code equals that key's index in
	/// KEYS. REALM, REALM_PVP, REALM_PVE, STORE and STORE_REVIEW have no code, so a lookup for them
	/// fails.
	/// </summary>
	public static readonly Dictionary<string, int> LEGACY_KEYS = new Dictionary<string, int>() 
	{   
		{ TRAINING, 0},
		{ RESEARCH, 1 },
		{ HEALING, 2 },
		{ QUEST, 3 } ,
		{ TIMER_QUEST, 4 },
		{ GROUP, 5 },
		{ HERO, 6 },
		{ CHEST, 7 },
		{ ALLY, 8 },
		{ PUSH_NOTIFICATION, 9 }
	};
}
