using System;
using JALMELIO;
using JALMELIO.Extension;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Handles the hero level up item view to display information about leveling up a hero
/// </summary>
public class DragonLevelUpItemController : MonoBehaviour
{
	/// <summary>
	/// The hero icon
	/// </summary>
	public Image dragonIcon;

	/// <summary>
	/// The dragon particle attached to the dragon UI
	/// </summary>
	public ParticleSystem dragonParticles;

	/// <summary>
	/// The progression bar to use for the dragon's experience
	/// </summary>
	public ProgressBarStyleController progressBar;

	/// <summary>
	/// The progression bar animation controller to use for the dragon's experience
	/// </summary>
	public ProgressBarAnimationController progressBarAnimator;

	/// <summary>
	/// The level up indicator
	/// </summary>
	public GameObject levelUpIndicator;

	/// <summary>
	/// The text that indicates the xp added
	/// </summary>
	public TMP_Text xpAdded;

	/// <summary>
	/// The text that displays the dragon's original level
	/// </summary>
	public TMP_Text originalLevel;

	/// <summary>
	/// The text that displays the dragon's new level
	/// </summary>
	public TMP_Text achievedLevel;

	/// <summary>
	/// Controls the animation of ui elements
	/// </summary>
	public Animator animator;

	/// <summary>
	/// Controls the layering of the dragon's sprite and particles
	/// </summary>
	public Canvas uiCanvas;

	/// <summary>
	/// How long is the progress bar going to roll up per level (in seconds)
	/// </summary>
	public float progressBarRollupDurationPerLevel = .25f;

	/// <summary>
	/// Callback sent from the parent controller for when this particular dragon leveling up animation has finished.
	/// </summary>
	private Action animationFinishedCallback;

	/// <summary>
	/// The original level id of the dragon
	/// </summary>
	private int originalDragonLevelId;

	/// <summary>
	/// The target level id of the dragon
	/// </summary>
	private int targetDragonLevelId;

	/// <summary>
	/// The current range that we're animating
	/// </summary>
	private HeroLevelRange animatingDragonLevelRange;

	/// <summary>
	/// The original user hero before levelling up
	/// </summary>
	private UserHero originalUserHero;

	/// <summary>
	/// The new user hero after levelling up
	/// </summary>
	private UserHero newUserHero;

	/// <summary>
	/// The level curve that this is referring.
	/// </summary>
	private HeroLevelCurve levelCurve;

	/// <summary>
	/// The starting value for xp added
	/// </summary>
	private long xpAddedStart;

	/// <summary>
	/// The ending value for xp added
	/// </summary>
	private long xpAddedEnd;

	/// <summary>
	/// The time that we started the xp added animation
	/// </summary>
	private float xpAddedAnimationStarted;

	/// <summary>
	/// The amount of xp being gained by the dragon
	/// </summary>
	private long experienceGained;

	/// <summary>
	/// The amount of xp used to increment the dragon's level, used while we animate
	/// </summary>
	private long experienceUsed;

	/// <summary>
	/// Unity method. Called when this gameObject is destroyed.
	/// </summary>
	private void OnDestroy()
	{
		// Stops a pending InternalStartAnimation queued by StartAnimation from firing on a
		// destroyed object.
		CancelInvoke();
	}

	/// <summary>
	/// Initializes this item with the user hero before and after leveling up.
	/// </summary>
	/// <param name="originalUserHero">The original user hero before leveling up</param>
	/// <param name="newUserHero">The new user hero after leveling up</param>
	public void Setup(
		UserHero originalUserHero,
		UserHero newUserHero)
	{
		this.originalUserHero = originalUserHero;
		this.newUserHero = newUserHero;

		AssetStore.Instance.GetHeroListAssetAsync(
		    this,
		    newUserHero.HeroRank,
		    s => { dragonIcon.sprite = s; });

		// Total experience gained is the gap between the two snapshots, e.g. 1200 - 900 = 300;
		// every later xp counter counts down from this.
		experienceGained = newUserHero.experience - originalUserHero.experience;

		levelCurve = originalUserHero.LevelCurve;
		// The range ids are taken from the lower level of each range, so the roll-up walks from
		// originalDragonLevelId up to targetDragonLevelId one range at a time.
		HeroLevelRange originalDragonRange = levelCurve.GetLevelRangeForExperience(originalUserHero.experience);
		HeroLevelRange newDragonRange = levelCurve.GetLevelRangeForExperience(newUserHero.experience);
		originalDragonLevelId = originalDragonRange.lowerId;
		targetDragonLevelId = newDragonRange.lowerId;

		animatingDragonLevelRange = originalDragonRange;

		// The bar starts scaled to the original range and already filled to the original
		// experience, so the roll-up continues from where the hero was.
		progressBar.Setup(
		    originalDragonRange.lowerLevel.experienceRequired,
		    originalDragonRange.upperLevel.experienceRequired);
		progressBar.SetProgress(originalUserHero.experience);

		xpAdded.text = string.Format(new LocalizedString("+ {0} XP"), KrakenUtility.FormatDecimal(experienceGained, false, false));
		originalLevel.text = string.Format(new LocalizedString("Lv {0}"), KrakenUtility.FormatDecimal(originalUserHero.level, false, false));
		achievedLevel.text = string.Format(new LocalizedString("Lv {0}"), KrakenUtility.FormatDecimal(newUserHero.level, false, false));

		xpAdded.gameObject.SetActive(true);
		levelUpIndicator.gameObject.SetActive(false);

		ParticleSystemRenderer particleSystemRenderer = dragonParticles.GetComponent<ParticleSystemRenderer>();
		uiCanvas.sortingLayerName = particleSystemRenderer.sortingLayerName;
		// The canvas sits one sorting order above the particle renderer, on the same layer, so the
		// sprite draws over the particles.
		uiCanvas.sortingOrder = dragonParticles.GetComponent<ParticleSystemRenderer>().sortingOrder + 1;
	}

	/// <summary>
	/// Unity method. Called once per frame.
	/// </summary>
	private void Update()
	{
		// Zero means no count-up is running; StartXPAddedAnimation sets the start time and the end
		// of the count-up resets it to zero.
		if (xpAddedAnimationStarted != 0)
		{
			long newXpAdded;
			// Uses the same per-level duration as the bar roll-up, so the counter and the bar
			// finish together for each range.
			float delta = (Time.time - xpAddedAnimationStarted) / progressBarRollupDurationPerLevel;
			if (delta >= 1f)
			{
				xpAddedAnimationStarted = 0f;
				newXpAdded = xpAddedEnd;
			}
			else
			{
				// Lerp works in float and RoundToInt returns an int, so very large xp values lose
				// precision during the animation; the exact end value is set once delta reaches 1.
				newXpAdded = Mathf.RoundToInt(Mathf.Lerp(xpAddedStart, xpAddedEnd, delta));
			}

			// Once the remaining xp reaches zero the counter hides itself and tells the animator
			// the item is finished; this keeps running each frame while the count-up is active.
			if (newXpAdded > 0)
			{
				xpAdded.text = string.Format(new LocalizedString("+ {0} XP"), KrakenUtility.FormatDecimal(newXpAdded, false, false));
			}
			else
			{
				xpAdded.gameObject.SetActive(false);
				animator.SetBool("Finished", true);
			}
		}
	}

	/// <summary>
	/// Roll up the animation based on the xp gained
	/// </summary>
	/// <param name="animationFinishedCallback">Method to call when animation has finished</param>
	public void StartAnimation(Action animationFinishedCallback)
	{
		this.animationFinishedCallback = animationFinishedCallback;
		// A zero-delay Invoke pushes the Show trigger to a later frame instead of setting it
		// during the caller's setup.
		Invoke("InternalStartAnimation", 0);
	}

	/// <summary>
	/// Modifies animator to start the leveling animation
	/// </summary>
	private void InternalStartAnimation()
	{
		animator.SetBool("Show", true);
	}
	
	/// <summary>
	/// Called when the level animation is loaded
	/// </summary>
	public void OnShowAnimationFinished()
	{
		// Expected to be called from an animation event at the end of the Show animation, which is
		// what starts the actual roll-up.
		StartRollUpProgressBar();
		AudioController.Instance.PlayInterfaceHeroLevelUpProgressBarRolling();
	}

	/// <summary>
	/// Starts the roll up progress bar.
	/// </summary>
	private void StartRollUpProgressBar()
	{
		// Animate the most amount currently possible within this level.
		if (animatingDragonLevelRange.lowerId == originalDragonLevelId)
		{
			// We're going through the original level range.
			long originalRangeEndXP = originalDragonLevelId == targetDragonLevelId
				? newUserHero.experience
				: animatingDragonLevelRange.upperLevel.experienceRequired;
			long levelMaxXP = originalRangeEndXP - originalUserHero.experience;
			// In the original range the bar fills from the current experience to the range's upper
			// bound (or to the new experience when the hero stays in this range), and the counter
			// drops by the xp needed to reach that point.
			RollUpProgressBar(
			    originalUserHero.experience,
			    originalRangeEndXP,
			    animatingDragonLevelRange);
			// The counter drops from the xp still unshown to that amount minus this range's share.
			// Example: 300 gained with 100 needed gives 300 to 200.
			StartXPAddedAnimation(experienceGained - experienceUsed, experienceGained - experienceUsed - levelMaxXP);
			experienceUsed += levelMaxXP;
		}
		else if (animatingDragonLevelRange.lowerId == targetDragonLevelId)
		{
			// We're going through the target level range.
			long xpTowardsTargetLevel = newUserHero.experience - animatingDragonLevelRange.lowerLevel.experienceRequired;
			// In the target range the bar fills from the range's lower bound to the new
			// experience, so it stops partway through the final level.
			RollUpProgressBar(
			    animatingDragonLevelRange.lowerLevel.experienceRequired,
			    newUserHero.experience,
			    animatingDragonLevelRange);
			StartXPAddedAnimation(experienceGained - experienceUsed, experienceGained - experienceUsed - xpTowardsTargetLevel);
			experienceUsed += xpTowardsTargetLevel;
		}
		else
		{
			// We're going through the intermediary between levels.
			long levelMaxXP = animatingDragonLevelRange.upperLevel.experienceRequired -
			                  animatingDragonLevelRange.lowerLevel.experienceRequired;
			// Intermediate ranges are shown as a full bar, using up the range's whole width in xp.
			RollUpProgressBar(
			    animatingDragonLevelRange.lowerLevel.experienceRequired,
			    animatingDragonLevelRange.upperLevel.experienceRequired,
			    animatingDragonLevelRange);
			StartXPAddedAnimation(experienceGained - experienceUsed, experienceGained - experienceUsed - levelMaxXP);
			experienceUsed += levelMaxXP;
		}
	}

	/// <summary>
	/// Starts the roll up progress bar.
	/// </summary>
	/// <param name="startingValue">The starting value to count up from.</param>
	/// <param name="endingValue">The ending value to count up until.</param>
	/// <param name="range">The range of the hero.</param>
	private void RollUpProgressBar(
		float startingValue, 
		float endingValue,
		HeroLevelRange range)
	{
		progressBar.Setup(range.lowerLevel.experienceRequired, range.upperLevel.experienceRequired);
		progressBarAnimator.StartAccumulating(
			startingValue,
			endingValue,
			progressBarRollupDurationPerLevel,
			OnRollUpComplete,
			OnRollUpFull);
	}


	/// <summary>
	/// Called when roll up is over. This method will figure out whether we're done with
	/// all experience or if we have to roll up again.
	/// </summary>
	private void OnRollUpComplete()
	{
		// Steps one level at a time until the range whose lower id is the target level has been
		// animated, then plays the finishing cue and calls back.
		int currentLevel = animatingDragonLevelRange.lowerId;
		int nextLevel = currentLevel + 1;
		if (nextLevel <= targetDragonLevelId)
		{
			// Move the nextLevel up by one to get the next level.
			int nextNextLevel = nextLevel + 1;
			HeroLevelCurveItem nextCurveItem;
			// Builds the next range from the curve entries for nextLevel and nextLevel + 1.
			// TryGetValue leaves an entry null if that level is missing from the curve.
			levelCurve.levels.TryGetValue(nextLevel, out nextCurveItem);
			HeroLevelCurveItem nextNextCurveItem;
			levelCurve.levels.TryGetValue(nextNextLevel, out nextNextCurveItem);
			HeroLevelRange newRange = new HeroLevelRange(
				nextNextLevel, 
				nextNextCurveItem, 
				nextLevel, 
				nextCurveItem);
			animatingDragonLevelRange = newRange;
			StartRollUpProgressBar();
		}
		else
		{
			// We're done leveling up.
			AudioController.Instance.TriggerCueInterfaceHeroLevelUpProgressBarRolling();
			if (animationFinishedCallback != null)
			{
				animationFinishedCallback();
			}
		}
	}

	/// <summary>
	/// Called when roll up is full
	/// </summary>
	private void OnRollUpFull()
	{
		// Called once the bar reaches its full value, which pops up the level indicator for each
		// range the hero completes.
		animator.SetTrigger("LevelPopup");
		AudioController.Instance.PlayInterfaceHeroLevelUpProgressBarFilled();
	}

	/// <summary>
	/// Starts the count up animation for how much XP was gained.
	/// </summary>
	/// <param name="startValue">The start value.</param>
	/// <param name="endValue">The end value.</param>
	private void StartXPAddedAnimation(long startValue, long endValue)
	{
		xpAddedStart = startValue;
		xpAddedEnd = endValue;
		xpAddedAnimationStarted = Time.time;
	}
}
