/*
 * Displays the balance of one bank account type, formatted by
 * KrakenUtility.FormatTruncatedDecimal, in whichever of the two text fields is assigned. Start
 * hides the object, subscribes to changes on that account's key and renders the current amount,
 * which shows it again. OnDestroy unsubscribes only while the store and its amounts still exist.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;

public class BankMeterController : MonoBehaviour {

    public BankAccountType bankAccountType;
    public Image icon;
    public Text amountText;
    public TMP_Text amountTextTMP;

    void Start () {
        gameObject.SetActive(false);
        Singleton<BankStore>.Instance.bankAccountAmounts.ObserveKey((int) bankAccountType, OnUpdate);
        int amount = Singleton<BankStore>.Instance.bankAccountAmounts[(int) bankAccountType];
        ResourceUpdate(amount);
    }

    void OnDestroy() {
        if (Singleton<BankStore>.Instance != null && Singleton<BankStore>.Instance.bankAccountAmounts != null) {
            Singleton<BankStore>.Instance.bankAccountAmounts.RemoveObservationOnKey((int) bankAccountType, OnUpdate);
        }
    }

    public void OnUpdate(int oldValue, int newValue) {
        ResourceUpdate(newValue);
    }

    void ResourceUpdate(int newValue) {
        string amountStr = KrakenUtility.FormatTruncatedDecimal(newValue, true, true);
        if (amountTextTMP != null) {
            amountTextTMP.text = amountStr;
        }

        if (amountText != null) {
            amountText.text = amountStr;
        }

        RefreshVisibility(newValue);
    }

    /// <summary>
    /// Any amount, zero included, makes the meter visible.
    /// </summary>
    void RefreshVisibility(int amount) {
        gameObject.SetActive(true);
    }

}
