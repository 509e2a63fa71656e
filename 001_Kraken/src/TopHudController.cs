/*
 * Extends the resource top bar with the player's name, avatar, total power and PVE energy.
 * Observation runs only while enabled: OnEnable subscribes to troop, attribute, energy and user
 * changes and draws each value once, and OnDisable removes those subscriptions. Power is
 * recomputed in full on any troop or attribute change. Energy text is refreshed by one coroutine
 * that wakes each time the next refresh is due. Awake also grows the bar by the top safe-area
 * inset and listens for application resume to redraw energy.
 */
using JALMELIO.Extension;
using JALMELIO.Observation;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class that handles the top hud of the game screen. Can be manually dragged and placed on the top hud area to
/// capture the puerpose of this class.
/// </summary>
public class TopHudController : ResourceTopHudController
{
    [Header("Full Top Hud")]
    public Button profileButton;
    public Image avatar;
    public TMP_Text userDisplayNameText;
    public TMP_Text powerText;

    public TMP_Text energyText;

    [Space]
    public GameObject questPartContainer;

    /// <summary>
    /// Notified whenever this rect changes size, for anything that positions itself against the
    /// bar.
    /// </summary>
    public SimpleObservable rectTransformChanged = new SimpleObservable();

    /// <summary>
    /// The single running energy refresh loop, or null; it is replaced on each energy update.
    /// </summary>
    private Coroutine energyUpdateCoroutine;

    protected override void OnRectTransformDimensionsChange()
    {
        rectTransformChanged.NotifyObservers();
    }

    protected override void Awake()
    {
        base.Awake();

        // Inset any top hud backgrounds by safe area offset
        gameObject.GetComponentInChildren<LayoutElement>().minHeight += KrakenUtility.GetSafeAreaTop();

        KrakenApplication.Instance.OnApplicationResumed += OnApplicationResumed;
    }

    private void OnApplicationResumed()
    {
        // Restarts the energy loop from the stored value, so its wait is recomputed after a
        // resume.
        OnEnergyUpdated(null, ResourceStore.Instance.userEnergy.GetValueOrNull((int)EnergyType.PVE));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The check guards against the application object being gone during teardown.
        if (KrakenApplication.Instance != null)
        {
            KrakenApplication.Instance.OnApplicationResumed -= OnApplicationResumed;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        StartObservation();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        StopObservation();
    }

    protected void StartObservation()
    {
        TroopStore.Instance.allTroops.Observe(OnTroopUpdate);
        AttributeStore.Instance.attributes.Observe(OnAttributeUpdate);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.BUILDING_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.RESEARCH_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.EQUIPMENT_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.ObserveKey(AttributeKey.DRAGON_POWER_ADDITION, OnPowerUpdated);
        // Each display is drawn once here, since the observers only report later changes.
        OnPowerUpdated(null, null);

        ResourceStore.Instance.userEnergy.ObserveKey((int)EnergyType.PVE, OnEnergyUpdated);
        OnEnergyUpdated(null, ResourceStore.Instance.userEnergy.GetValueOrNull((int)EnergyType.PVE));

        UserStore.Instance.observableGameUser.Observe(OnUserUpdate);
        OnUserUpdate();
    }

    protected void StopObservation()
    {
        TroopStore.Instance.allTroops.RemoveObservation(OnTroopUpdate);
        AttributeStore.Instance.attributes.RemoveObservation(OnAttributeUpdate);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.BUILDING_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.RESEARCH_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.EQUIPMENT_POWER_ADDITION, OnPowerUpdated);
        AttributeStore.Instance.attributes.RemoveObservationOnKey(AttributeKey.DRAGON_POWER_ADDITION, OnPowerUpdated);

        ResourceStore.Instance.userEnergy.RemoveObservationOnKey((int)EnergyType.PVE, OnEnergyUpdated);
        CancelInvoke("RefreshEnergy");

        UserStore.Instance.observableGameUser.RemoveObservation(OnUserUpdate);
    }

    public void OnTroopUpdate()
    {
        OnPowerUpdated(null, null);
    }

    public void OnAttributeUpdate()
    {
        OnPowerUpdated(null, null);
    }

    public void OnPowerUpdated(object oldValue, object newValue)
    {
        // The total is the queried attribute power plus each troop count times that troop's power:
        // for example, 1000 plus 50 troops of power 3 gives 1150. Troops missing from the tech
        // tree lookup add nothing.
        float totalPower = AttributeStore.Instance.Query(AttributeType.POWER, 0f, AttributeContext.POWER_ALL,
            AttributeTarget.GENERAL, AttributeModifier.ALL, null, null, true, true, true);

        TechTreeDictionary<int, Troop> troopLookup = TechTreeStore.Instance.techTree.troops;
        foreach (var pair in TroopStore.Instance.allTroops)
        {
            Troop troop = null;
            troopLookup.TryGetValue(pair.Key, out troop);

            if (troop != null)
            {
                totalPower += pair.Value * (ulong)troop.power;
            }
        }

        powerText.text = KrakenUtility.FormatDecimal((long)totalPower, KrakenUtility.NameOfNumber.B_BILLION);
    }

    public void OnUserUpdate()
    {
        GameUser user = UserStore.Instance.gameUser;
        userDisplayNameText.text = user.username;
        int avatarItemId = user.avatarType == (int)GameUser.AvatarType.ITEM ? user.avatarId : 0;
        AssetStore.Instance.GetItemAssetAsync(this, avatarItemId, sprite => avatar.sprite = sprite, "Default_Avatar");
    }

    public void OnEnergyUpdated(Energy oldValue, Energy newValue)
    {
        // Stopping the previous loop first keeps one loop per bar. A null value only stops it and
        // leaves the last text in place.
        if (energyUpdateCoroutine != null)
        {
            StopCoroutine(energyUpdateCoroutine);
            energyUpdateCoroutine = null;
        }

        // Unity cannot start a coroutine on an inactive object, so while hidden the loop waits for
        // OnEnable, which draws energy again.
        if (newValue != null && gameObject.activeInHierarchy)
        {
            energyUpdateCoroutine = StartCoroutine(UpdateEnergyDisplay(newValue));
        }
    }

    IEnumerator UpdateEnergyDisplay(Energy energy)
    {
        // Starting at 1 only enters the loop; after that, seconds holds the time until the next
        // refresh.
        float seconds = 1;

        while (seconds > 0)
        {
            string displayedEnergy = KrakenUtility.FormatDecimal(energy.DisplayedAmount, KrakenUtility.NameOfNumber.k_KILO, false);
            string energyCap = KrakenUtility.FormatDecimal(energy.cap, KrakenUtility.NameOfNumber.k_KILO, false);
            energyText.text = string.Format("{0}/{1}", displayedEnergy, energyCap);

            // When TimeToRefresh is 0 or less the text is final and the loop ends. Otherwise, for
            // example, 45/100 with 30 seconds left is shown and then redrawn after 30 seconds.
            seconds = energy.TimeToRefresh;

            if (seconds > 0)
            {
                yield return new WaitForSeconds(seconds);
            }
        }
    }

    // Button down events

    public void OnProfileButtonClicked()
    {
        AudioController.Instance.PlayInterfaceHudProfile();
        ProfileService.ProfileLink(UserStore.Instance.gameUser.userId);
    }

    public void OnEnergyClicked()
    {
        InventoryService.PveEnergyLink();
    }

}
