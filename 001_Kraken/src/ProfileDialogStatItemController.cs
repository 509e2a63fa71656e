/*
 * Fills one title and value pair of text fields for a profile stat, formatting the value by its
 * type and colouring each field from the shared colour assets.
 */
using UnityEngine;
using UnityEngine.UI;
using JALMELIO.Utility;
using JALMELIO.Observation;

public class ProfileDialogStatItemController : MonoBehaviour
{
	public enum ValueType
	{
		ABSOLUTE,
		POSITIVE_PERCENT,
		RATE_PER_SECONDS,
	};

	public Text title;
	public Text value;

	public void Setup(
		string title,
		float value,
		ValueType valueType)
	{
		ColorAssetContainer colorAsset = AssetContainerController.Instance.colorAsset;
		this.title.text = title;
		this.title.color = colorAsset.statNameText;

		// ABSOLUTE and RATE_PER_SECONDS cast to long, so 3.9 shows as 3 and "3/s".
		// POSITIVE_PERCENT keeps the float as it is, so 12.5 gives "+12.5%".
		switch (valueType)
		{
		case ValueType.ABSOLUTE:
			this.value.text = KrakenUtility.FormatDecimal((long)value, KrakenUtility.NameOfNumber.NONE);
			this.value.color = colorAsset.statValueAbsoluteText;
			break;
		case ValueType.POSITIVE_PERCENT:
			this.value.text = string.Format(new LocalizedString("+{0}%"), value);
			this.value.color = colorAsset.statValueBonusText;
			break;
		case ValueType.RATE_PER_SECONDS:
			this.value.text = string.Format(new LocalizedString("{0}/s"), KrakenUtility.FormatDecimal((long)value, KrakenUtility.NameOfNumber.NONE));
			this.value.color = colorAsset.statValueBonusText;
			break;
		}
	}
}
