/*
 * Parameterless void callbacks for purchase buttons and equipment display widget clicks.
 */
using UnityEngine;
using UnityEngine.UI;

public delegate void PurchaseButtonCallback();

public delegate void EquipmentDisplayWidgetClickDelegate();
