/*
 * Forwards sound requests from scene components to the AudioController singleton, either by event
 * name or through one dedicated method per fixed interface, notification or animation sound. The
 * play methods, and TriggerCueInterfaceGenericClose, first check isPlayerEnabled and silently do
 * nothing when it is false. The stop and cue methods skip that check, so they still reach
 * AudioController while this component is disabled, and they rely on AudioController.Instance
 * being set. The class keeps no state of its own, and every call ends in a call on Instance.
 */
using UnityEngine;

public class AudioPlayerController : MonoBehaviour
{
    /// <summary>
    /// True only when this component is enabled and an AudioController instance exists, so
    /// disabling the component mutes the guarded methods without destroying anything. It is read
    /// again on every call, so re-enabling the component takes effect at once.
    /// </summary>
    public bool isPlayerEnabled => enabled && AudioController.Instance != null;

    /// <summary>
    /// The looping flag is passed through unchanged. The third argument is null here, whereas
    /// BackgroundAudioSequenceController passes a name-to-value parameter dictionary in that
    /// position.
    /// </summary>
    public void PlayEvent(string name, bool looping)
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayEvent(name, looping, null);
        }
    }

    /// <summary>
    /// There is no isPlayerEnabled check, so an event can still be stopped after this component is
    /// disabled, for example one started before the disable. It does require
    /// AudioController.Instance to be set.
    /// </summary>
    public void StopEvent(string name)
    {
        AudioController.Instance.StopEvent(name);
    }

    /// <summary>
    /// Passes false as the second argument to AudioController.CueEvent, and CueAndRetainEvent is
    /// the same call with true. Neither checks isPlayerEnabled.
    /// </summary>
    public void CueEvent(string name)
    {
        AudioController.Instance.CueEvent(name, false);
    }

    public void CueAndRetainEvent(string name)
    {
        AudioController.Instance.CueEvent(name, true);
    }

    /// <summary>
    /// Guarded like PlayEvent, and passes null as the second argument to
    /// AudioController.PlayOneshot.
    /// </summary>
    public void PlayOneshot(string name)
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayOneshot(name, null);
        }
    }
    
    /// <summary>
    /// Same as PlayEvent(name, true), so the isPlayerEnabled guard applies, but it takes a single
    /// string argument.
    /// </summary>
    public void PlayLoopingEvent(string name)
    {
        PlayEvent(name, true);
    }

    #region "Generated Interface Method" Methods

    /// <summary>
    /// Each method from here on calls the AudioController method of the same name with no
    /// arguments. All of them except StopAnimationBuildingGoldCart and CueAnimationBuildingGoldCart
    /// are guarded by isPlayerEnabled. Adding a sound here also means adding a matching method on
    /// AudioController.
    /// </summary>
    public void PlayInterfaceGenericBack()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericBack();
        }
    }

    public void PlayInterfaceGenericForward()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericForward();
        }
    }

    public void PlayInterfaceGenericTab()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericTab();
        }
    }
    public void PlayInterfaceGenericCancel()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericCancel();
        }
    }
    public void PlayInterfaceGenericClose()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericClose();
        }
    }

    /// <summary>
    /// Unlike CueEvent and CueAnimationBuildingGoldCart, this cue is guarded, so it does nothing
    /// while the component is disabled or no AudioController exists.
    /// </summary>
    public void TriggerCueInterfaceGenericClose()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.TriggerCueInterfaceGenericClose();
        }
    }
    
    public void PlayInterfaceGenericProfileButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericProfileButton();
        }
    }

    public void PlayInterfaceGenericInfoButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericInfoButton();
        }
    }

    public void PlayInterfaceGenericHelpButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericHelpButton();
        }
    }
    
    public void PlayInterfaceGenericCarouselPrevious()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericCarouselPrevious();
        }
    }

    public void PlayInterfaceGenericCarouselNext()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericCarouselNext();
        }
    }

    public void PlayInterfaceGenericSliderLess()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericSliderLess();
        }
    }

    public void PlayInterfaceGenericSliderMore()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericSliderMore();
        }
    }

    public void PlayInterfaceGenericForwardDisabled()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceGenericForwardDisabled();
        }
    }

    public void PlayInterfaceHudTransitionCity()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceHudTransitionCity();
        }
    }

    public void PlayInterfaceHudTransitionRealm()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceHudTransitionRealm();
        }
    }

    public void PlayInterfaceHudMenuButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceHudMenuButton();
        }
    }

    public void PlayInterfaceHudChatOpen()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceHudChatOpen();
        }
    }

    public void PlayInterfaceChatSendMessage()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceChatSendMessage();
        }
    }

    public void PlayInterfaceCityCreateGold()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceCityCreateGold();
        }
    }

    public void PlayInterfaceCityCreateFood()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceCityCreateFood();
        }
    }

    public void PlayInterfaceStoreShow()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceStoreShow();
        }
    }

    public void PlayInterfaceStorePurchaseIap()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceStorePurchaseIap();
        }
    }

    public void PlayInterfaceStorePurchasePoints()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceStorePurchasePoints();
        }
    }

    public void PlayNotificationNeutral()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayNotificationNeutral();
        }
    }

    public void PlayNotificationNegative()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayNotificationNegative();
        }
    }

    public void PlayNotificationToastDetails()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayNotificationToastDetails();
        }
    }

    public void PlayNotificationToastDismiss()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayNotificationToastDismiss();
        }
    }

    public void PlayAnimationBuildingGoldCart()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayAnimationBuildingGoldCart();
        }
    }

    /// <summary>
    /// Unguarded, unlike PlayAnimationBuildingGoldCart above, so this call reaches AudioController
    /// even while this component is disabled.
    /// </summary>
    public void StopAnimationBuildingGoldCart()
    {
        AudioController.Instance.StopAnimationBuildingGoldCart();
    }

    /// <summary>
    /// Also unguarded, so it needs AudioController.Instance to be set.
    /// </summary>
    public void CueAnimationBuildingGoldCart()
    {
        AudioController.Instance.CueAnimationBuildingGoldCart();
    }

    public void PlayAnimationBuildingGoldCartDump()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayAnimationBuildingGoldCartDump();
        }
    }
    
    public void PlayAnimationBuildingUniversityPageLift()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayAnimationBuildingUniversityPageLift();
        }
    }
    
    public void PlayAnimationBuildingUniversityPageLand()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayAnimationBuildingUniversityPageLand();
        }
    }

    public void PlayInterfaceSetupMarchAttack()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceSetupMarchAttack();
        }
    }

    public void PlayInterfaceDragonLevelUpContinue()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceDragonLevelUpContinue();
        }
    }

    public void PlayInterfaceHeroHireButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceHeroHireButton();
        }
    }

    /// <summary>
    /// This is the last generated forwarder and follows the same guard-and-forward pattern as the
    /// rest of the region.
    /// </summary>
    public void PlayInterfaceCityContextGenericButton()
    {
        if (isPlayerEnabled)
        {
            AudioController.Instance.PlayInterfaceCityContextGenericButton();
        }
    }

    #endregion
}
