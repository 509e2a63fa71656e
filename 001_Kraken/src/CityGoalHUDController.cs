/*
 * Unity HUD panel for the current city quest goal. On Start it creates its own CityGoalDriver and
 * binds itself to it. Once started and enabled, the driver observes the quest store and calls
 * SetupGoalDisplayInfo or ResetUI. Camera changes re-run OnCurrentQuestUpdate, which shows or
 * hides the panel depending on the view and the quest's building. Sparkle effects on the collect
 * button are created or destroyed whenever visibility, the UI stack or the conversation state
 * changes. The button handlers either navigate to the quest's city land or realm, or collect
 * rewards.
 */
using JALMELIO.Observation;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

using System;

public class CityGoalHUDController : BaseQuestHudController
{
	[Header("City Goals")]
	public TMP_Text goalTitle;
	public TMP_Text goalDescription;
	[Space]
	public RewardBurstingCollectingAnimationControllerDriver rewardBurstingDriver;
	public Button goalButton;
	public Button collectButton;
	public RectTransform collectSparklesContainer;
	public ButtonSparkleController collectSparklesPrefab;

	CityGoalDriver cityGoalDriver;

    /// <summary>
    /// The setter runs OnCurrentQuestUpdate, so every assignment re-checks visibility; assign
    /// through this property, not the field, to keep that behaviour.
    /// </summary>
    CityQuest CurrentQuest
    {
        get
        {
            return currentQuest;
        }
        set
        {
            currentQuest = value;
            OnCurrentQuestUpdate();
        }
    }

    CityQuest currentQuest;

    ButtonSparkleController collectSparkles;
	ButtonSparkleController collectSparkles2;

    /// <summary>
    /// The driver is created here, and OnEnable only uses it once started is true.
    /// </summary>
    protected override void Start()
    {
        cityGoalDriver = new CityGoalDriver();
        cityGoalDriver.Initialize(this);
        base.Start();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Unity calls OnEnable before Start, when the driver does not yet exist; this guard skips
        // that first call.
        if (started)
        {
            cityGoalDriver.StartObserving();
            SingletonBehaviour<NavigationController>.Instance.ObserveCamera(OnCurrentQuestUpdate);
            OnCurrentQuestUpdate();

            KrakenScreenController.Instance.conversationOverlayController.isConversationRunning.Observe(UpdateSparkles);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (cityGoalDriver != null)
        {
            cityGoalDriver.StopObserving();
        }
        if (SingletonBehaviour<NavigationController>.Instance != null)
        {
            SingletonBehaviour<NavigationController>.Instance.RemoveCameraObservation(OnCurrentQuestUpdate);
        }

        KrakenScreenController.Instance.conversationOverlayController.isConversationRunning.RemoveObservation(UpdateSparkles);
    }

    void OnCurrentQuestUpdate()
    {
        if (CurrentQuest != null)
        {
            Show();

            TechTreeCityQuest techTreeQuest = null;
            Singleton<TechTreeStore>.Instance.techTree.cityQuests.TryGetValue(CurrentQuest.questId, out techTreeQuest);

            Building building = null;
            if (techTreeQuest != null)
            {
                Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(techTreeQuest.buildingId, out building);
            }
            else
            {
                Debug.LogError("city quest tech tree for quest id: " + CurrentQuest.questId + " is not received in client");
            }

            // In realm view the panel is hidden unless the tech-tree entry exists, its buildingId
            // is -1 and no building was found. Outside realm view it stays shown.
            if (!SingletonBehaviour<NavigationController>.Instance.notInRealmView)
            {
                if (building != null || techTreeQuest == null || techTreeQuest.buildingId != -1)
                {
                    Hide();
                }
            }

        }
        else
        {
            Hide();
        }
    }

    override protected void OnUIUpdate()
    {
        base.OnUIUpdate();
        UpdateSparkles();
    }

    public override bool Hide()
    {
        if (base.Hide())
        {
            // Hiding shrinks the realm discovery top padding by originalMinHeight, and Show resets
            // it to 0; both happen only when the base call returns true.
            KrakenScreenController.Instance.realmDiscovery.UpdateTopPadding(-originalMinHeight);
            UpdateSparkles();
            return true;
        }
        return false;
    }
    public override bool Show()
    {
        if (base.Show())
        {
            KrakenScreenController.Instance.realmDiscovery.UpdateTopPadding(0);
            UpdateSparkles();
            return true;
        }
        return false;
    }

    void UpdateSparkles()
    {
        // Sparkles need all five conditions: panel visible, a quest present, rewards pending, an
        // empty UI stack and no running conversation.
        if (!isHidden && CurrentQuest != null && CurrentQuest.rewardsPending && KrakenScreenController.Instance.GetUIStackCount() == 0 && !KrakenScreenController.Instance.conversationOverlayController.isConversationRunning.val)
        {

            if (collectSparkles == null)
            {
                collectSparkles = Instantiate<ButtonSparkleController>(collectSparklesPrefab);
                collectSparkles.transform.SetParent(collectSparklesContainer, false);
            }

            if(collectSparkles2 == null){
                collectSparkles2 = Instantiate<ButtonSparkleController>(collectSparklesPrefab);
                collectSparkles2.transform.SetParent(collectSparklesContainer, false);
                // The second copy is turned 180 degrees about the z axis so the two effects mirror
                // each other.
                collectSparkles2.transform.Rotate(Vector3.forward * 180);
            }
        }
        else
        {
            // Each copy is destroyed and nulled so the next qualifying call builds it again.
            if (collectSparkles != null)
            {
                Destroy(collectSparkles.gameObject);
                collectSparkles = null;
            }

			if(collectSparkles2 != null){
                Destroy(collectSparkles2.gameObject);
                collectSparkles2 = null;
			}
        }
    }

    public void SetupGoalDisplayInfo(CityQuest quest, QuestInfoData questInfo)
    {
        // Assigning the property runs the visibility check before the texts are filled.
        CurrentQuest = quest;

		activeDriver = cityGoalDriver;

		base.DisplayQuestDriverInfo(activeDriver);

		if (CurrentQuest != null && questInfo != null)
        {
            goalTitle.text = quest.title;
			
			goalDescription.text = questInfo.msg;

            // The collect button wins when rewards are pending; the goal button appears only
            // otherwise and only when requiredScore is set. Buttons are only switched on here, and
            // ClearGoalDisplay switches them off.
            if (CurrentQuest.rewardsPending)
            {
				collectButton.gameObject.SetActive(true);
            }
            else if (CurrentQuest.requiredScore != null)
            {
				goalButton.gameObject.SetActive(true);
            }
        }
    }

	public override void Clean()
	{
		base.Clean();
		ClearGoalDisplay();
	}

	/// <summary>
	/// Called by the driver when the store has no city quests; setting null through the property
	/// also hides the panel.
	/// </summary>
	public void ResetUI()
    {
        ClearGoalDisplay();
        CurrentQuest = null;
    }

	void ClearGoalDisplay()
    {
        goalTitle.text = string.Empty;
        goalDescription.text = string.Empty;
        collectButton.gameObject.SetActive(false);
        goalButton.gameObject.SetActive(false);
    }

	public override void OnDisplayClicked()
	{
		base.OnDisplayClicked();

		if(cityGoalDriver != null){
			cityGoalDriver.OnClick();
		}
	}

    /// <summary>
    /// Expects CurrentQuest to be set. A quest whose buildingId is -1 and has no building goes
    /// straight to the realm. Every other quest is marked as focused and then leads to the city,
    /// with OnCityGoalButtonClickHelper running after the city loads.
    /// </summary>
    public void OnCityGoalButtonClick()
    {
        TechTreeCityQuest techTreeQuest = null;
        Singleton<TechTreeStore>.Instance.techTree.cityQuests.TryGetValue(CurrentQuest.questId, out techTreeQuest);

        Building building = null;
        if (techTreeQuest != null)
        {
            Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(techTreeQuest.buildingId, out building);
        }
        else
        {
            Debug.LogError("city quest tech tree for quest id: " + CurrentQuest.questId + " is not received in client");
            return;
        }

        // A missing building with an id other than -1, such as -2 or -3, falls through to city
        // navigation, and the helper resolves the land there.
        if (building == null)
        {
            if (techTreeQuest.buildingId == -1)
            { // no building level quest - just navigate to the realm.
                SingletonBehaviour<NavigationController>.Instance.NavigateToRealm(null, null);
				return;
            }
        }

        Singleton<QuestStore>.Instance.OnCityQuestFocus(CurrentQuest.questId);
        Action runAfterCityLoad = OnCityGoalButtonClickHelper;
        SingletonBehaviour<NavigationController>.Instance.NavigateToCity(null, runAfterCityLoad, false);
    }

    public void OnCityGoalButtonClickHelper()
    {
        if (CurrentQuest == null)
        {
            Debug.LogError("CityGoalHudController - OnCityGoalButtonClickHelper - currentQuest is null. Should not happen");
            return;
        }

        TechTreeCityQuest techTreeQuest = null;
        Singleton<TechTreeStore>.Instance.techTree.cityQuests.TryGetValue(CurrentQuest.questId, out techTreeQuest);

        Building building = null;
        if (techTreeQuest != null)
        {
            Singleton<TechTreeStore>.Instance.techTree.buildings.TryGetValue(techTreeQuest.buildingId, out building);
        }
        else
        {
            Debug.LogError("city quest tech tree for quest id: " + CurrentQuest.questId + " is not received in client");
            return;
        }

        // A landId of 0 means nothing to click; it stays 0 for unknown negative ids.
        int landId = 0;
        if (building != null)
        {
            // Single-level quests and multi-level quests pass opposite flag pairs to
            // GetTargetLandId.
            if (CurrentQuest.maxLevel == 1)
            {
                landId = LandService.GetTargetLandId(building, false, true);
            }
            else
            {
                landId = LandService.GetTargetLandId(building, true, false);
            }
        }
        else if (techTreeQuest != null)
        {
            if (techTreeQuest.buildingId == -1)
            { // no building level quest - just navigate to the realm.
                return;
            }
            // For -2 the helper uses the combat land, falling back to the city PvE land when that
            // id is 0 or less; -3 does the same with the explorable and exploration lands.
            if (techTreeQuest.buildingId == -2)
            { // combat level quest - just navigate to the combat land.
                landId = Singleton<LandStore>.Instance.GetCombatLandId();
                if (landId <= 0)
                {
                    landId = Singleton<LandStore>.Instance.GetCityPveLandId();
                }
            }
            else if (techTreeQuest.buildingId == -3)
            { // explorable quest - just navigate to the explorable land.
                landId = Singleton<LandStore>.Instance.GetExplorableLandId();
                if (landId <= 0)
                {
                    landId = Singleton<LandStore>.Instance.GetExplorationLandID();
                }
            }
            else
            {
                Debug.LogError("Building tech tree does not have building with building id: " + techTreeQuest.buildingId + " that corresponds to quest id: " + CurrentQuest.questId);
            }
        }

        if (landId > 0)
        {
            SingletonBehaviour<CityLayoutController>.Instance.OnLandClicked(landId, true);
        }
    }

    /// <summary>
    /// Plays the collect sound, then hands this game object, the quest and the bursting driver to
    /// QuestService.
    /// </summary>
    public void OnCollectButton()
	{
		if (CurrentQuest == null)
		{
			return;
		}
		AudioController.Instance.PlayInterfaceTasksCollectButton();
		QuestService.CollectQuest(this.gameObject, CurrentQuest, rewardBurstingDriver, null, null);
	}
}
