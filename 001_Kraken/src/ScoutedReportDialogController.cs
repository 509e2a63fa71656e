/*
 * Shows the notice that the player was scouted. Setup takes one Notice and fills the date, the
 * scout's tag and name, and a sentence coloured defensive for "You" and offensive for the scout.
 * OnPop records the notice id as the last closed one in NoticeStore and then clears the field, so
 * further pops record nothing.
 */
using UnityEngine;
using TMPro;
using JALMELIO.Extension;
using JALMELIO.Utility;

public class ScoutedReportDialogController : KrakenDialogController {
	[Header("General")]
	public TMP_Text dateText;

	[Header("Banner")]
	public TMP_Text tagText;
	public TMP_Text usernameText;
	public TMP_Text descText;

	private Notice notice;

	private ColorAssetContainer colorAsset {
		get{ return SingletonBehaviour<AssetContainerController>.Instance.colorAsset; }
	}

	/* UI Setups */
	public override void Setup (params object[] args) {
		if (args.Length != 1) {
			Logging.LogError ("{0}: 1 parameters expected [(Notice) notice], got {1}", new object[] { Logging.GetLogPrefix (this), args.Length });
			return;
		}

		notice = args [0] as Notice;

		dateText.text = KrakenUtility.TimestampToLocalTime (notice.timestamp);

		KrakenUtility.FormatTagAndUsernameWithColor (notice.fromUsername, colorAsset.outlinedTextDefensive, colorAsset.outlinedTextOffensive, out string tag, out string username);
		tagText.text = tag;
		usernameText.text = username;

		// In the format, {0} is the scout's name, {1} the defensive colour in hex and {2} the
		// offensive colour in hex.
		descText.text = string.Format ((string) new LocalizedString ("<color=#{1}>You</color> were scouted by <color=#{2}>{0}</color>!"), notice.fromUsername, colorAsset.outlinedTextDefensive.ToHex(), colorAsset.outlinedTextOffensive.ToHex());
	}

	public override void OnPop () {
		if (notice != null) {
			// Runs only if Setup stored a notice; the field is nulled afterwards so the id is
			// recorded once per Setup.
			Singleton<NoticeStore>.Instance.SetLastClosedId (notice.id);
			notice = null;
		}
		base.OnPop ();
	}
}
