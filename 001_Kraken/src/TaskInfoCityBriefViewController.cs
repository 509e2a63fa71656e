/*
 * Shows one quest as a cell that can expand to reveal its rewards and action buttons, and sizes
 * itself to fit. It adds to the base setup a progress bar that is always visible, a details toggle
 * and an expanded state. The root LayoutElement height is then set from the collapsed view, plus
 * the expansion view when expanded. The expansion starts open for quests with pending rewards and
 * flips on each tap of the details button.
 */
using JALMELIO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TaskInfoCityBriefViewController : TaskInfoViewController {

	/// <summary>
	/// A negative cap makes SetupRewards show every reward.
	/// </summary>
	protected override int MAX_REWARDS_TO_SHOW { get {
			return -1;
		}
	}

	public GameObject expansionView;

	private bool _expandable;
	public bool expandable {
		get {
			return _expandable;
		}

		set {
			_expandable = value;
		}
	}
	protected bool _expanded;

	/// <summary>
	/// Hides the base method rather than overriding it, so it runs only when called through this
	/// type; the extra ResizeToFit also covers a null quest, where the base skips
	/// SetupWithBaseQuest.
	/// </summary>
	public void SetupWithQuest<T>(T quest) where T : BaseQuest {
		base.SetupWithQuest<T>(quest);

		ResizeToFit();
	}

	protected virtual void SetupExpansion(BaseQuest quest) {
		if (expansionView == null) {
			return;
		}

		if (quest == null) {
			expansionView.SetActive(false);
		} else {
			SetupRewards(quest.rewards);
			SetupActions(quest);

			if (!_expanded) {
				expansionView.SetActive(false);
			} else {
				expansionView.SetActive(true);
			}
		}
	}

	protected override void SetupWithBaseQuest(BaseQuest quest, bool forceUpdate) {
		base.SetupWithBaseQuest(quest, forceUpdate);

		QuestAssetContainer questAssets = AssetStore.Instance.GetQuestAssets(this);

		BaseQuestProperties questProperties = quest.GetProperties();

		if (questProperties == null || string.IsNullOrEmpty(questProperties.assetName)) {
			taskIcon.gameObject.SetActive(false);
		} else {
			taskIcon.gameObject.SetActive(true);

			taskIcon.sprite = questAssets.GetQuestIcon(questProperties.assetName);
		}

		// Each redraw resets the expanded state to whether rewards are pending, so a state the
		// user toggled does not survive a refresh.
		if (expandable) {
			_expanded = quest.rewardsPending;
		}
		
		taskProgressBar.gameObject.SetActive(true);
		taskProgressBar.SetDisplayStyle(ProgressBarDisplayType.PROGRESS_BAR_DISPLAY_INT);
		taskProgressBar.Setup(quest.visibleRequiredScore.Value);
		taskProgressBar.SetProgress(quest.visibleScore);

		// The details arrow is usable only when the cell is expandable and has rewards or an
		// action to reveal.
		viewDetailsIcon.gameObject.SetActive(expandable && (quest.rewards.Count > 0 || quest.actionable));
		viewDetailsButton.interactable = expandable && (quest.rewards.Count > 0 || quest.actionable);

		SetupExpansion(quest);

		ResizeToFit();
	}

	/// <summary>
	/// Height is the default view's height plus 3 units of padding above and below, plus the
	/// expansion view's height when expanded. For example, a 100-high default view gives 106
	/// collapsed, and with a 60-high expansion it gives 166 expanded. The root must have a
	/// LayoutElement.
	/// </summary>
	protected void ResizeToFit() {
		float defaultContentViewVerticalPadding = 3f;

		RectTransform defaultContentViewRoot = defaultInfoView.gameObject.transform as RectTransform;

		float calculatedHeight = 0f;

		if (expansionView != null) {
			expansionView.SetActive(_expanded);
		}

		if (!_expanded || expansionView == null) {
			calculatedHeight = defaultContentViewRoot.sizeDelta[1] + 2 * defaultContentViewVerticalPadding;

			viewDetailsIcon.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.misc.arrowExpand;
		} else {
			// Forces layout now so that the expansion view, just activated, reports its real
			// height.
			LayoutRebuilder.ForceRebuildLayoutImmediate(expansionView.gameObject.transform as RectTransform);

			RectTransform expansionViewRoot = expansionView.gameObject.transform as RectTransform;

			calculatedHeight = defaultContentViewRoot.sizeDelta[1] + expansionViewRoot.sizeDelta[1] + 2 * defaultContentViewVerticalPadding;

			viewDetailsIcon.sprite = SingletonBehaviour<AssetContainerController>.Instance.uiAsset.misc.arrowCollapse;
		}

		LayoutElement rootLayoutElement = GetComponent<LayoutElement>();
		rootLayoutElement.minHeight = rootLayoutElement.preferredHeight = calculatedHeight;
	}

	protected override GameObject CreateRewardPadding() {
		GameObject paddingView = new GameObject();
		LayoutElement le = paddingView.AddComponent<LayoutElement>();
		le.minWidth = le.preferredWidth = 10.0f;
		le.flexibleWidth = 200.0f;

		return paddingView;
	}	

	/// <summary>
	/// Does not call the base method, so the expand or collapse sound replaces the view-details
	/// sound.
	/// </summary>
	public override void OnViewDetails() {
		_expanded = !_expanded;

		ResizeToFit();

		if (_expanded) {
			AudioController.Instance.PlayInterfaceGenericDetailExpand();
		} else {
			AudioController.Instance.PlayInterfaceGenericDetailCollapse();
		}
	}

	public override void OnCollectQuest() {
		AudioController.Instance.PlayInterfaceTasksCollectButton();

		// Passes no success or failure callbacks, so unlike the base class this cell does not
		// redraw itself after collecting.
		QuestService.CollectQuest(this.gameObject, _quest, rewardBurstingDriver, null, null);
	}
}
