/*
 * Pooled row for one ability stat; the description gets a TextMeshPro line-indent tag, so 25 gives
 * "<line-indent=25%>".
 */
using System;
using TMPro;
using UnityEngine;

public class DragonSpireDialogAbilityAttributeController : PoolableObject {
	public TextMeshProUGUI statValueText;
	public TextMeshProUGUI descriptionText;
	[Range(0f, 100f)]
	public int lineIndentPercent;

	public void Setup (string description, string value)
	{
		descriptionText.text = string.Format ("<line-indent={0}%>", lineIndentPercent) + description;
		statValueText.text = value;
	}
}
