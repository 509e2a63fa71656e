/*
 * Game-specific audio front end: it tells BaseAudioController which banks and which event-map
 * asset to use, keeps the master volume in step with PreferenceStore, and exposes one method per
 * sound. Each of those methods hands a dotted event path to the base PlayOneshot, PlayEvent,
 * CueEvent or StopEvent. The master volume is applied from three places: a MasterVolumeChanged
 * subscription made in OnEnable, a reapply when the application resumes, and a deferred apply that
 * callers start through SetInitialMasterVolume. Other code reaches the component through the
 * static Instance, which reads the base singleton and casts it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using JALMELIO.Audio;

public class AudioController : BaseAudioController
{

	/// <summary>
	/// Public, so Unity serializes it and a value set in the Inspector replaces this initializer;
	/// GetBankNames hands out exactly this array, so its contents and order are what the base
	/// receives.
	/// </summary>
	public string[] bank_list = new string[] { "Music", "Interface", "Map", "Troops", "Buildings" };
	
    public static AudioController Instance
    {
        get
        {
            // Uses 'as', so the result is null whenever the base singleton is not an
            // AudioController, null included; no cast exception is thrown here, and callers must
            // null-check instead.
            return SingletonBehaviour<BaseAudioController>.Instance as AudioController;
        }
    }

    protected override string ASSET_BUNDLE_EVENT_MAP_NAME
    {
        // Nothing is cached: every read of this property calls AssetStore again for the
        // AudioConfig channel and the FMODEvents key.
        get { return AssetStore.GetAssetName(AssetChannel.AudioConfig, "FMODEvents"); }
    }

    protected override string[] GetBankNames()
    {
        // Returns the field itself, not a copy, so any change made to the returned array also
        // changes bank_list.
        return this.bank_list;
    }

    #region --------------------------------- Unity Lifecycle

    private void OnEnable()
    {
        // Each singleton is checked on its own. If one does not exist yet when the component is
        // enabled, that subscription is skipped, and nothing else in this class subscribes later;
        // the next attempt comes only with the next OnEnable.
        if (PreferenceStore.Instance != null)
        {
            PreferenceStore.Instance.MasterVolumeChanged += OnMasterVolumeChanged;
        }

        if (KrakenApplication.Instance != null)
        {
            KrakenApplication.Instance.OnApplicationResumed += OnApplicationResumed;
        }
    }

    private void OnDisable()
    {
        // Mirrors OnEnable so the handlers do not outlive the component. Removing a handler that
        // was never added does nothing for C# events, so this stays harmless even when OnEnable
        // skipped a subscription.
        if (PreferenceStore.Instance != null)
        {
            PreferenceStore.Instance.MasterVolumeChanged -= OnMasterVolumeChanged;
        }

        if (KrakenApplication.Instance != null)
        {
            KrakenApplication.Instance.OnApplicationResumed -= OnApplicationResumed;
        }
    }

    #endregion

    #region --------------------------------- Setters, Getters and Event Handlers

    private void OnApplicationResumed()
    {
        // After a resume, the stored value is read straight from
        // PreferenceStore.masterVolumeAmount instead of waiting for a MasterVolumeChanged event.
        if (PreferenceStore.Instance != null)
        {
            this.ChangeMasterVolume(PreferenceStore.Instance.masterVolumeAmount);
        }
    }

	public void SetInitialMasterVolume()
	{
        // The coroutine belongs to this MonoBehaviour: Unity will not start it on an inactive
        // GameObject, and deactivating or destroying the object before the frame ends drops the
        // pending apply.
        StartCoroutine(SetInitialMasterVolumeInternal());
    }

    private IEnumerator SetInitialMasterVolumeInternal()
    {
        // Defers the read to the end of the current frame, so masterVolumeAmount is taken as it
        // stands after that frame's updates and rendering, not at the moment
        // SetInitialMasterVolume was called.
        yield return new WaitForEndOfFrame();
        // PreferenceStore is checked again after the wait; if it is still missing, nothing is
        // applied and there is no retry.
        if (PreferenceStore.Instance != null)
        {
            this.ChangeMasterVolume(PreferenceStore.Instance.masterVolumeAmount);
        }
    }

    private void OnMasterVolumeChanged(float newVolume)
    {
        // No clamping or filtering happens here; the event's value goes to ChangeMasterVolume
        // unchanged.
        this.ChangeMasterVolume(newVolume);
    }

    #endregion

    #region ==================================== AUDIO API ====================================

	// interface

    public void PlayInterfaceGenericBack()
    {
        // Most methods below wrap a single PlayOneshot call with a fixed path. The compiler cannot
        // check these strings, so a typo or a renamed event shows up only at runtime.
        this.PlayOneshot("interface.generic.back");
    }

    public void PlayInterfaceGenericForward()
    {
        this.PlayOneshot("interface.generic.forward");
    }

    public void PlayInterfaceGenericTab()
    {
        this.PlayOneshot("interface.generic.tab");
    }

    public void PlayInterfaceGenericCancel()
    {
        this.PlayOneshot("interface.generic.cancel");
    }

	public void PlayInterfaceGenericClose()
	{
		// Unlike the one-shot wrappers, this goes through PlayEvent with the flag true.
		// TriggerCueInterfaceGenericClose sends the same path to CueEvent, so both strings must
		// change together.
		this.PlayEvent("interface.generic.close", true);
	}
	
	public void TriggerCueInterfaceGenericClose()
	{
		// Same path as PlayInterfaceGenericClose, but sent to CueEvent with the flag false.
		this.CueEvent("interface.generic.close", false);
	}

    public void PlayInterfaceGenericProfileButton()
    {
        this.PlayOneshot("interface.generic.profile_button");
    }

    public void PlayInterfaceGenericDetailExpand()
    {
        this.PlayOneshot("interface.generic.detail_expand");
    }

    public void PlayInterfaceGenericDetailCollapse()
    {
        this.PlayOneshot("interface.generic.detail_collapse");
    }

    public void PlayInterfaceGenericInfoButton()
    {
        this.PlayOneshot("interface.generic.info_button");
    }

    public void PlayInterfaceGenericHelpButton()
    {
        this.PlayOneshot("interface.generic.help_button");
    }

    public void PlayInterfaceGenericCarouselPrevious()
    {
        this.PlayOneshot("interface.generic.carousel.previous");
    }

    public void PlayInterfaceGenericCarouselNext()
    {
        this.PlayOneshot("interface.generic.carousel.next");
    }

    public void PlayInterfaceGenericCarouselSwipePrevious()
    {
        this.PlayOneshot("interface.generic.carousel.swipe.previous");
    }

    public void PlayInterfaceGenericCarouselSwipeNext()
    {
        this.PlayOneshot("interface.generic.carousel.swipe.next");
    }

    public void PlayInterfaceGenericSliderLess()
    {
        this.PlayOneshot("interface.generic.slider.less");
    }

    public void PlayInterfaceGenericSliderMore()
    {
        this.PlayOneshot("interface.generic.slider.more");
    }

    public void PlayInterfaceGenericSliderSlide()
    {
        this.PlayOneshot("interface.generic.slider.slide");
    }

    public void PlayInterfaceGenericToggleOn()
    {
        this.PlayOneshot("interface.generic.toggle.on");
    }

    public void PlayInterfaceGenericToggleOff()
    {
        this.PlayOneshot("interface.generic.toggle.off");
    }

    public void PlayInterfaceGenericTrayExpand()
    {
        this.PlayOneshot("interface.generic.tray.expand");
    }

    public void PlayInterfaceGenericTrayCollapse()
    {
        this.PlayOneshot("interface.generic.tray.collapse");
    }

    public void PlayInterfaceGenericTrayHighlight()
    {
        this.PlayOneshot("interface.generic.tray.highlight");
    }

    public void PlayInterfaceGenericForwardDisabled()
    {
        // The disabled sound is its own path, with .disabled appended to the forward path, and not
        // a flag on PlayInterfaceGenericForward.
        this.PlayOneshot("interface.generic.forward.disabled");
    }

    public void PlayInterfaceRegistrationCreateUser()
    {
        this.PlayOneshot("interface.registration.create_user");
    }

    public void PlayInterfaceRegistrationThirdPartyLogin()
    {
        this.PlayOneshot("interface.registration.third_party_login");
    }

    public void PlayInterfaceRegistrationInfoResult()
    {
        // Info and error results are separate events; the caller picks one from the outcome, and
        // this class never inspects it.
        this.PlayOneshot("interface.registration.info_result");
    }

    public void PlayInterfaceRegistrationErrorResult()
    {
        this.PlayOneshot("interface.registration.error_result");
    }

    public void PlayInterfaceHudProfile()
    {
        this.PlayOneshot("interface.hud.profile");
    }

    public void PlayInterfaceHudCombat()
    {
        this.PlayOneshot("interface.hud.combat");
    }

    public void PlayInterfaceHudHelp()
    {
        this.PlayOneshot("interface.hud.help");
    }

    public void PlayInterfaceHudActivity()
    {
        this.PlayOneshot("interface.hud.activity");
    }

    public void PlayInterfaceHudTransitionCity()
    {
        // City and realm transitions use two separate paths; the caller chooses by destination.
        this.PlayOneshot("interface.hud.transition_city");
    }

    public void PlayInterfaceHudTransitionRealm()
    {
        this.PlayOneshot("interface.hud.transition_realm");
    }

    public void PlayInterfaceHudMenuOpen()
    {
        this.PlayOneshot("interface.hud.menu.open");
    }

    public void PlayInterfaceHudMenuClose()
    {
        this.PlayOneshot("interface.hud.menu.close");
    }

    public void PlayInterfaceHudMenuButton()
    {
        this.PlayOneshot("interface.hud.menu.button");
    }

    public void PlayInterfaceHudChatOpen()
    {
        this.PlayOneshot("interface.hud.chat.open");
    }

    public void PlayInterfaceChatSendMessage()
    {
        this.PlayOneshot("interface.chat.send_message");
    }

    public void PlayInterfaceChatContextOpen()
    {
        this.PlayOneshot("interface.chat.context.open");
    }

    public void PlayInterfaceChatContextClose()
    {
        this.PlayOneshot("interface.chat.context.close");
    }

    public void PlayInterfaceCityTileSelect()
    {
        // Nothing here records selection state, so a deselect plays even without an earlier
        // select.
        this.PlayOneshot("interface.city.tile_select");
    }

    public void PlayInterfaceCityTileDeselect()
    {
        this.PlayOneshot("interface.city.tile_deselect");
    }

    public void PlayInterfaceCityTileExplore()
    {
        this.PlayOneshot("interface.city.tile_explore");
    }

    public void PlayInterfaceCityTileBuild()
    {
        this.PlayOneshot("interface.city.tile_build");
    }

    public void PlayInterfaceCityTileCollect()
    {
        this.PlayOneshot("interface.city.tile_collect");
    }

    public void PlayInterfaceCityTileCollectClick()
    {
        // A child path of tile_collect (tile_collect.click) that is separate from the tile_collect
        // event played by PlayInterfaceCityTileCollect.
        this.PlayOneshot("interface.city.tile_collect.click");
    }

    public void PlayInterfaceCityAccumulateGold()
    {
    }

	public void PlayInterfaceCityAccumulateFood()
	{
	}

    public void PlayInterfaceCityExplore()
    {
        this.PlayOneshot("interface.city.explore");
    }

    public void PlayInterfaceCityBuild()
    {
        this.PlayOneshot("interface.city.build");
    }

    public void PlayInterfaceCityUpgrade()
    {
        this.PlayOneshot("interface.city.upgrade");
    }

    public void PlayInterfaceCityHelp()
    {
        this.PlayOneshot("interface.city.help");
    }

    public void PlayInterfaceCitySpeedup()
    {
        this.PlayOneshot("interface.city.speedup");
    }

    public void PlayInterfaceCityAssignVillager()
    {
        this.PlayOneshot("interface.city.assign_villager");
    }

    public void PlayInterfaceCityExpendVillager()
    {
        this.PlayOneshot("interface.city.expend_villager");
    }

    public void PlayInterfaceCityDestroy()
    {
        this.PlayOneshot("interface.city.destroy");
    }

    public void PlayInterfaceCityCreateGold()
    {
        this.PlayOneshot("interface.city.create_gold");
    }

    public void PlayInterfaceCityCreateFood()
    {
        this.PlayOneshot("interface.city.create_food");
    }

    public void PlayInterfaceCityCollect()
    {
        this.PlayOneshot("interface.city.collect");
    }

    public void PlayInterfaceCityDetailExpand()
    {
        this.PlayOneshot("interface.city.detail_expand");
    }

    public void PlayInterfaceCityDetailCollapse()
    {
        this.PlayOneshot("interface.city.detail_collapse");
    }

    public void PlayInterfaceCityContextGenericButton()
    {
        this.PlayOneshot("interface.city.context.generic_button");
    }

    public void PlayInterfaceCityContextUpgradeButtonSpeedup()
    {
        // Speedup and free variants are each separate paths ending in .speedup, .free or
        // .speedup.free; the caller picks the variant, and no cost logic lives here.
        this.PlayOneshot("interface.city.context.upgrade_button.speedup");
    }

    public void PlayInterfaceCityContextUpgradeButtonSpeedupFree()
    {
        this.PlayOneshot("interface.city.context.upgrade_button.speedup.free");
    }

    public void PlayInterfaceCityContextUpgradeButtonCompleted()
    {
        this.PlayOneshot("interface.city.context.upgrade_button.completed");
    }
    public void PlayInterfaceCityContextExploreButton()
    {
        this.PlayOneshot("interface.city.context.explore_button");
    }
    public void PlayInterfaceCityContextExploreButtonFree()
    {
        this.PlayOneshot("interface.city.context.explore_button.free");
    }
    public void PlayInterfaceCityContextExploreButtonSpeedup()
    {
        this.PlayOneshot("interface.city.context.explore_button.speedup");
    }
    public void PlayInterfaceCityContextExploreButtonSpeedupFree()
    {
        this.PlayOneshot("interface.city.context.explore_button.speedup.free");
    }
    public void PlayInterfaceHeroHireButton()
    {
        this.PlayOneshot("interface.hero.hire.button");
    }
    public void PlayInterfaceHeroHireStarted()
    {
        this.PlayOneshot("interface.hero.hire.started");
    }
    public void PlayInterfaceHeroLevelUpProgressBarRolling()
    {
        // Started through PlayEvent with the flag true.
        // TriggerCueInterfaceHeroLevelUpProgressBarRolling sends this same path to CueEvent, so
        // the two strings must stay identical.
        this.PlayEvent("interface.hero.level_up.progress_bar_rolling", true);
    }
    public void PlayInterfaceHeroLevelUpProgressBarFilled()
    {
        // The filled sound is a separate one-shot path, unaffected by the rolling event's play and
        // cue calls.
        this.PlayOneshot("interface.hero.level_up.progress_bar_filled");
    }

	public void TriggerCueInterfaceHeroLevelUpProgressBarRolling()
	{
		// Cue counterpart of PlayInterfaceHeroLevelUpProgressBarRolling, with the flag false.
		this.CueEvent("interface.hero.level_up.progress_bar_rolling",false);
	}

	public void PlayInterfaceHeroTierUpCompleted()
    {
        this.PlayOneshot("interface.hero.tier_up.completed");
    }
    public void PlayInterfaceHeroRankUpCompleted()
    {
        this.PlayOneshot("interface.hero.rank_up.completed");
    }
    public void PlayInterfaceHeroRelicEquipCompleted()
    {
        this.PlayOneshot("interface.hero.relic.equip.completed");
    }
    public void PlayInterfaceCityConstructionStarted()
    {
        this.PlayOneshot("interface.city.construction.started");
    }
    public void PlayInterfaceCityConstructionFinished()
    {
        this.PlayOneshot("interface.city.construction.finished");
    }

    public void PlayInterfaceCityCombatVictory()
    {
        this.PlayOneshot("interface.city.combat.victory");
    }

    public void PlayInterfaceCityCombatDeathPoof()
    {
        this.PlayOneshot("interface.city.combat.death_poof");
    }
	
    public void PlayInterfaceCityCombatDefeat()
    {
        this.PlayOneshot("interface.city.combat.defeat");
    }

	// animation

	public void PlayAnimationBarracksRangedFletch()
    {
        // The animation.* paths follow the same one-shot pattern; only the gold cart below has
        // play, stop and cue wrappers.
        this.PlayOneshot("animation.barracks.ranged.fletch");
    }
	
	public void PlayAnimationBarracksRangedPractice()
    {
        this.PlayOneshot("animation.barracks.ranged.practice");
    }

	public void PlayAnimationCombatArcherAttack()
    {
        this.PlayOneshot("animation.combat.archer.attack");
    }

    public void PlayAnimationBuildingGoldCart()
    {
        // PlayAnimationBuildingGoldCart, StopAnimationBuildingGoldCart and
        // CueAnimationBuildingGoldCart all share this path, so renaming the event means editing
        // all three.
        this.PlayEvent("animation.building.gold.cart", true);
    }

    public void StopAnimationBuildingGoldCart()
    {
        // The only StopEvent call in this class; the other events started with PlayEvent have no
        // stop wrapper here.
        this.StopEvent("animation.building.gold.cart");
    }

    public void CueAnimationBuildingGoldCart()
    {
        this.CueEvent("animation.building.gold.cart", false);
    }

    public void PlayAnimationBuildingGoldCartDump()
    {
        // The dump is its own one-shot path (.dump suffix), independent of the cart event's play,
        // stop and cue calls.
        this.PlayOneshot("animation.building.gold.cart.dump");
    }

    public void PlayAnimationBuildingUniversityPageLift()
    {
        // Unlike most paths, pagelift and pageland are written as single lowercase words with no
        // underscore.
        this.PlayOneshot("animation.building.university.pagelift");
    }


    public void PlayAnimationBuildingUniversityPageLand()
    {
        this.PlayOneshot("animation.building.university.pageland");
    }


	// store

	public void PlayInterfaceStoreShow()
	{
		this.PlayOneshot("interface.store.show");
	}

	public void PlayInterfaceStorePurchaseIap()
	{
		// In-app purchases and point purchases play different paths; the caller must know which
		// currency was used.
		this.PlayOneshot("interface.store.purchase_iap");
	}

	public void PlayInterfaceStorePurchasePoints()
	{
		this.PlayOneshot("interface.store.purchase_points");
	}

    // notifications

    public void PlayNotificationToast()
    {
        // Toast sounds sit under interface.notification.toast, with .details and .dismiss as child
        // paths.
        this.PlayOneshot("interface.notification.toast");
    }

    public void PlayNotificationToastDetails()
    {
        this.PlayOneshot("interface.notification.toast.details");
    }

    public void PlayNotificationToastDismiss()
    {
        this.PlayOneshot("interface.notification.toast.dismiss");
    }

    public void PlayNotificationNeutral()
    {
        this.PlayOneshot("interface.notification.neutral");
    }

    public void PlayNotificationNegative()
    {
        this.PlayOneshot("interface.notification.negative");
    }

    public void PlayNotificationConfirm()
    {
        // Despite the Notification method names, this method and the two after it play
        // interface.generic.* paths, so a search of the notification branch will not find them.
        this.PlayOneshot("interface.generic.confirm");
    }

    public void PlayNotificationLowRes()
    {
        this.PlayOneshot("interface.generic.low_res");
    }

    public void PlayNotificationLowJewel()
    {
        this.PlayOneshot("interface.generic.low_jewel");
    }

	// Settings

	public void PlayInterfaceSettingsLinkUser()
	{
		this.PlayOneshot("interface.settings.link_user");
	}

    // troops

	public void PlayInterfaceTroopHealingStarted()
	{
		// Healing and training each have separate started and finished paths; the caller decides
		// when each phase is reached.
		this.PlayOneshot("interface.troop_healing.started");
	}

	public void PlayInterfaceTroopHealingFinished()
	{
		this.PlayOneshot("interface.troop_healing.finished");
	}

	public void PlayInterfaceTroopTrainingStarted()
	{
		this.PlayOneshot("interface.troop_training.started");
	}

	public void PlayInterfaceTroopTrainingFinished()
	{
		this.PlayOneshot("interface.troop_training.finished");
	}
	
    // groups

    public void PlayInterfaceGroupCreateFinished()
    {
        // Create, join and leave each play on completion only; there are no started variants for
        // groups.
        this.PlayOneshot("interface.group.create.finished");
    }

    public void PlayInterfaceGroupJoinFinished()
    {
        this.PlayOneshot("interface.group.join.finished");
    }
	
    public void PlayInterfaceGroupLeaveFinished()
    {
        this.PlayOneshot("interface.group.leave.finished");
    }
	
    // inventory

    public void PlayInterfaceInventoryGenericBuyCompleted()
    {
        // Each consumable has its own .used path, and nothing builds the path from an item type,
        // so a new item type needs a new method.
        this.PlayOneshot("interface.inventory.generic.buy.completed");
    }

    public void PlayInterfaceInventoryShieldUsed()
    {
        this.PlayOneshot("interface.inventory.shield.used");
    }

    public void PlayInterfaceInventoryFoodUsed()
    {
        this.PlayOneshot("interface.inventory.food.used");
    }

    public void PlayInterfaceInventoryOreUsed()
    {
        this.PlayOneshot("interface.inventory.ore.used");
    }

    public void PlayInterfaceInventoryGoldUsed()
    {
        this.PlayOneshot("interface.inventory.gold.used");
    }

    public void PlayInterfaceInventorySpeedupUsed()
    {
        this.PlayOneshot("interface.inventory.speedup.used");
    }

    public void PlayInterfaceInventoryEnergyUsed()
    {
        this.PlayOneshot("interface.inventory.energy.used");
    }

    // dialogue

    public void PlayDialogueGobbledyGook(string eventName, string message)
    {
        // The event name comes from the caller. VO_Length is the message's word count, clamped to
        // the range 0 to 10 by the int overload and then stored as a float: a 3-word line sends 3,
        // and a 25-word line sends 10.
        this.PlayEvent(eventName, true, new Dictionary<string, float>() { { "VO_Length", Mathf.Clamp(BaseUtility.WordCount(message), 0, 10) } });
    }

    public void PlayInterfaceConversationStart()
    {
        // Conversation start and end are separate one-shots; nothing here checks that they are
        // paired.
        this.PlayOneshot("interface.conversation.start");
    }

    public void PlayInterfaceConversationEnd()
    {
        this.PlayOneshot("interface.conversation.end");
    }

    public void PlayInterfaceConversationCharacterAppear()
    {
        this.PlayOneshot("interface.conversation.character.appear");
    }

    public void PlayInterfaceConversationCharacterDisappear()
    {
        this.PlayOneshot("interface.conversation.character.disappear");
    }

    public void PlayInterfaceConversationBubbleAppear()
    {
        this.PlayOneshot("interface.conversation.bubble.appear");
    }

    public void PlayInterfaceConversationBubbleDisappear()
    {
        this.PlayOneshot("interface.conversation.bubble.disappear");
    }

    public void PlayInterfaceQuestHudOpen()
    {
        // The method names say QuestHud, but the paths are interface.hud.quest.*, and the Bubble
        // methods leave "bubble" out of the path (quest.appear, quest.disappear).
        this.PlayOneshot("interface.hud.quest.open");
    }

    public void PlayInterfaceQuestHudBubbleAppear()
    {
        this.PlayOneshot("interface.hud.quest.appear");
    }

    public void PlayInterfaceQuestHudBubbleDisappear()
    {
        this.PlayOneshot("interface.hud.quest.disappear");
    }

    // tasks

    public void PlayInterfaceTasksStartButtonStarted()
    {
        // The .started path is a child of start_button and plays separately from the plain
        // start_button event below.
        this.PlayOneshot("interface.tasks.start_button.started");
    }

    public void PlayInterfaceTasksStartButton()
    {
        this.PlayOneshot("interface.tasks.start_button");
    }

    public void PlayInterfaceTasksCancelButton()
    {
        this.PlayOneshot("interface.tasks.cancel_button");
    }

    public void PlayInterfaceTasksCollectButton()
    {
        this.PlayOneshot("interface.tasks.collect_button");
    }

    public void PlayInterfaceTasksViewDetailsButton()
    {
        this.PlayOneshot("interface.tasks.view_details_button");
    }

    public void PlayInterfaceSpeedupCompleted(string pointsType)
    {
        // The only path built at runtime: pointsType is appended after a dot, so "gems" gives
        // interface.speedup.completed.gems. A null pointsType concatenates as an empty string and
        // leaves a trailing dot.
        this.PlayOneshot("interface.speedup.completed." + pointsType);
    }

	// realm
	public void PlayInterfaceRealmContextOpen()
	{
		// The realm context has plain and home variants, each with its own open and close path.
		this.PlayOneshot("interface.realm.context.open");
	}

	public void PlayInterfaceRealmContextClose()
	{
		this.PlayOneshot("interface.realm.context.close");
	}

    public void PlayInterfaceRealmContextHomeOpen()
	{
		this.PlayOneshot("interface.realm.context.home.open");
	}

    public void PlayInterfaceRealmContextHomeClose()
	{
		this.PlayOneshot("interface.realm.context.home.close");
	}

	public void PlayInterfaceRealmCombatEventOverlayOpen()
	{
		// The overlay's open and close are separate one-shots; closing without opening still
		// plays.
		this.PlayOneshot("interface.realm.combat_event_overlay.open");
	}

	public void PlayInterfaceRealmCombatEventOverlayClose()
	{
		this.PlayOneshot("interface.realm.combat_event_overlay.close");
	}

	public void PlayInterfaceSetupMarchSelectHero()
	{
		// Hero select and deselect have separate paths, and attack is played on its own when the
		// march is sent.
		this.PlayOneshot("interface.setup_march.select_hero");
	}

	public void PlayInterfaceSetupMarchDeselectHero()
	{
		this.PlayOneshot("interface.setup_march.deselect_hero");
	}

	public void PlayInterfaceSetupMarchAttack()
	{
		this.PlayOneshot("interface.setup_march.attack");
	}

	public void PlayInterfaceDragonLevelUpOpen()
	{
		// Open and continue are distinct paths for the dragon level-up screen.
		this.PlayOneshot("interface.dragon_level_up.open");
	}

	public void PlayInterfaceDragonLevelUpContinue()
	{
		this.PlayOneshot("interface.dragon_level_up.continue");
	}


    #endregion

}
