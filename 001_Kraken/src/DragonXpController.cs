using UnityEngine;
using TMPro;

/// <summary>Controller for the dragon XP panel. Controls display of each dragon's XP and Level.</summary>
public class DragonXpController : MonoBehaviour {

	/// Name
	public TextMeshProUGUI nameText;

	/// Icon
	public UnityEngine.UI.Image icon;

	/// Current Level
	public TextMeshProUGUI levelText;

	/// XP
	public TextMeshProUGUI xpText;

	/// Progress bar
	public ProgressBarStyleController progressBar;

	/// <summary>Setups the panel using the UserHero object.</summary>
	/// <param name="userHero">User hero.</param>
    /// <param name="namePrefix">Prefix to add to front of dragon name</param>
    public void Setup( UserHero userHero, string namePrefix = "" )
    {
		// Set name.
		if ( nameText != null ) {
			// HeroRank is read without a null check, so userHero and its rank must be set.
			nameText.text = namePrefix + userHero.HeroRank.name;
		}

		// Set icon.
		if ( icon != null ) {
            AssetStore.Instance.GetAssetAsync<Sprite>(this, AssetStore.GetAssetName(AssetChannel.Dragon, "List", userHero.HeroRank.displayedAsset), (dragonIcon) =>
            {
                if(dragonIcon != null) icon.sprite = dragonIcon;
            });
		}

		// Set level.
		if ( levelText != null ) {
			levelText.text = string.Format( (string)new LocalizedString( "Lv {0}" ), userHero.level );
		}

		// Set xp
		if ( xpText != null ) {
			
			// A null LevelExperienceEnd marks the top level, so the XP line shows MAX instead of a
			// ratio.
			if ( userHero.LevelExperienceEnd != null ) {
				// The XP shown is relative to the current level; for example, with start 100,
				// experience 150 and end 300, it reads 50/200.
				xpText.text = string.Format( (string)new LocalizedString( "XP: {0}/{1}" ), userHero.experience - userHero.levelExperienceStart, userHero.levelExperienceEnd - userHero.levelExperienceStart );
			}
			else {
				// max level reached
				xpText.text = new LocalizedString( "MAX" );
			}
		}

		// Set progress bar.
		if ( progressBar != null ) {
			if ( userHero.levelExperienceEnd != null ) {

				float maxProgress = (float)( userHero.levelExperienceEnd.Value - userHero.levelExperienceStart );
				float progress = (float)( userHero.experience - userHero.levelExperienceStart );

				progressBar.Setup( maxProgress );
				progressBar.SetProgress( progress );
			}
			else {

				// max level reached
				progressBar.Setup( 1.0f );
				progressBar.SetProgress( 1.0f );
			}
		}
	}
}
