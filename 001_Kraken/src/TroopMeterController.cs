/*
 * Shows the troop count against the troop cap as text and as a fill bar, and redraws whenever city
 * troops, march troops, lands or the troop-cap addition attribute change. Start subscribes to all
 * four sources and draws once. OnDestroy removes the same callbacks. UpdateTroops deactivates the
 * meter when the cap is exactly zero.
 */
using UnityEngine;
using UnityEngine.UI;
public class TroopMeterController : MonoBehaviour
{
    public Text amountText;
    public Text capText;
    public Image amountFill;

    public GameObject timeContainer;
    public Text timeText;

    float lastUpdateTime = -1.0f;

    // Use this for initialization
    void Start()
    {
        TroopStore troopStore = Singleton<TroopStore>.Instance;
        troopStore.cityTroops.Observe(UpdateTroops);
        troopStore.marchTroops.Observe(UpdateTroops);

        LandStore landStore = Singleton<LandStore>.Instance;
        landStore.lands.Observe(UpdateTroops);

        AttributeStore attributeStore = Singleton<AttributeStore>.Instance;
        attributeStore.attributes.ObserveKey(AttributeKey.TROOP_CAP_ADDITION, TroopCapUpdate);

        UpdateTroops();
    }

    /// <summary>
    /// The meter hides itself while there is no cap, so it stays subscribed until it is destroyed.
    /// </summary>
    void OnDestroy()
    {
        Singleton<TroopStore>.Instance.cityTroops.RemoveObservation(UpdateTroops);
        Singleton<TroopStore>.Instance.marchTroops.RemoveObservation(UpdateTroops);
        Singleton<LandStore>.Instance.lands.RemoveObservation(UpdateTroops);
        Singleton<AttributeStore>.Instance.attributes.RemoveObservationOnKey(AttributeKey.TROOP_CAP_ADDITION, TroopCapUpdate);
    }

    /// <summary>
    /// Matches the signature of a key observer. The old and new values are ignored because
    /// UpdateTroops queries the cap again.
    /// </summary>
    public void TroopCapUpdate(object OldValue, object NewValue)
    {
        UpdateTroops();
    }

    public void UpdateTroops()
    {
        ulong cityTroopCount = Singleton<TroopStore>.Instance.GetTroopCount();
        float cap = Singleton<AttributeStore>.Instance.Query(AttributeType.TROOP_CAP);

        amountText.text = KrakenUtility.FormatDecimal(cityTroopCount);
        // The cap is floored before formatting, so a cap of 999.7 displays as "/999".
        capText.text = string.Format(new LocalizedString("/{0}"), KrakenUtility.FormatDecimal(Mathf.FloorToInt(cap)));

        // Example: 750 troops with a cap of 1000 gives 0.75. A cap of zero or below gives 0, which
        // avoids dividing by zero.
        float fillAmount = cap > 0 ? cityTroopCount * 1.0f / cap : 0;

        // The fill is clamped at full, so 1200 troops against a cap of 1000 shows a full bar.
        amountFill.fillAmount = fillAmount <= 1 ? fillAmount : 1;

        // A negative cap leaves the meter active with an empty bar.
        gameObject.SetActive((cap != 0));
    }

    // Update is called once per frame
    void Update()
    {
        if (Time.time - lastUpdateTime >= 1f)
        {
            lastUpdateTime = Time.time;
        }
    }
}
