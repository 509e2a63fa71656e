/*
 * Shows one resource type from the shared resource store on whichever of its optional widgets are
 * assigned: amount text, cap text, fill bar and rate text. Start subscribes to changes on that
 * type's key and to creation events for the type, then draws the current value once. Each later
 * change redraws through ResourceUpdate, and each creation event pulses the amount text.
 */
using JALMELIO.Extension;
using JALMELIO.Observation;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A resource meter simplified for designers.
/// </summary>
public class ResourceMeterController : MonoBehaviour
{

    [Header("Components")]
    public Image icon;
    public ResourceType resourceType;
    public Text amountText;
    public TextMeshProUGUI amountTextTMP;
    public Text capText;
    public Image amountFill;

    public GameObject rateContainer;
    public Text rateText;

    public string DISPLAY_FORMAT;

    private PulseController ratePulseController;
    private PulseController amountPulseController;
    ObservableDictionary<int, Resource> displayedResources;

    // Use this for initialization
    void Start()
    {
        displayedResources = ResourceStore.Instance.displayedResources;
        displayedResources.ObserveKey((int)resourceType, OnUpdate);
        ResourceUpdateController.Instance.ObserveResourceCreations(resourceType, OnActiveGeneration);

        if (rateText != null)
        {
            ratePulseController = rateText.GetComponent<PulseController>();
        }
        if (amountText != null)
        {
            amountPulseController = amountText.GetComponent<PulseController>();
        }
        if (amountTextTMP != null)
        {
            // When both amount texts are set, the pulse controller on the TextMeshPro text
            // replaces the one taken from the legacy Text.
            amountPulseController = amountTextTMP.GetComponent<PulseController>();
        }
        // Draws the current value right away, since the key observer only reports later changes.
        ResourceUpdate(displayedResources[(int)resourceType]);
    }

    void OnDestroy()
    {
        ResourceStore.Instance.displayedResources.RemoveObservationOnKey((int)resourceType, OnUpdate);
    }

    public void OnUpdate(Resource oldValue, Resource newValue)
    {
        ResourceUpdate(newValue);
    }

    public void OnActiveGeneration(ResourceType resourceType)
    {
        if (amountPulseController != null)
        {
            amountPulseController.Pulse();
        }
    }
		
    private void ResourceUpdate(Resource resource)
    {
		// The amount is floored before it is displayed and used for the fill, so 12.9 shows as 12.
		float displayAmount = Mathf.Floor(resource.amount);
        // amount
        if (amountText != null)
        {
            amountText.text = ApplyDisplayFormat(displayAmount);
        }
        if (amountTextTMP != null)
        {
			amountTextTMP.text = ApplyDisplayFormat(displayAmount);
        }

        // Handle Cap
        if (capText != null)
        {
            // A null cap leaves the cap text as it was.
            if (resource.cap != null)
            {
                capText.text = string.Format((string)new LocalizedString("/{0}"), ApplyDisplayFormat(resource.cap.Value));
            }
        }

        // Handle amount fill
        if (amountFill != null)
        {
            if (resource.cap != null)
            {
				// With an amount of 750.6 floored to 750 and a cap of 1000 this gives 0.75. A cap
				// of 0 gives 0, and an amount over the cap is held at 1.
				float fillAmount = resource.cap.Value > 0 ? displayAmount / resource.cap.Value : 0.0f;
				amountFill.fillAmount = (fillAmount <= 1.0f) ? fillAmount : 1.0f;
            }
        }

        string rate = string.Format((string)new LocalizedString("{0}/sec"), resource.rate);
        // Text and pulse change only when the formatted rate differs from what is shown, so
        // repeated updates at the same rate do not pulse.
        if (rateText != null && rate != rateText.text)
        {
            rateText.text = rate;
            if (ratePulseController != null)
            {
                ratePulseController.Pulse();
            }
        }

        if (rateContainer != null)
        {
            rateContainer.SetActive(resource.rate != 0);
        }
    }
    
    private string ApplyDisplayFormat(float value)
    {
        // With no format set, the long cast cuts the value to a whole number before the shared
        // formatter shortens it. Otherwise the value is the single argument to DISPLAY_FORMAT.
        if (DISPLAY_FORMAT == string.Empty)
        {
            return KrakenUtility.FormatTruncatedDecimal((long)value, hideTrailingDecimalZero: true, shortenNumbers: true);
        }
        return string.Format(DISPLAY_FORMAT, value);
    }
}
