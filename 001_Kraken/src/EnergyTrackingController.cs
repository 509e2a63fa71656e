/*
 * Shows one energy type's amount, cap and time until full, and keeps them in step with the energy
 * store. StartObservation registers a handler for that energy key and draws the values
 * immediately. Each store change cancels any scheduled refresh and redraws with a one-second
 * tween. Every refresh reschedules itself through Invoke after the energy's TimeToRefresh, so the
 * display keeps advancing with no store event. StopObservation removes the key handler.
 */
using UnityEngine;
using DG.Tweening;
using System;
using TMPro;

public class EnergyTrackingController : MonoBehaviour
{
	public TextMeshProUGUI titleText;
    public ProgressBarStyleController progressBar;
	public TextMeshProUGUI timeUntilFullText;

	private string displayFormat;
	private EnergyType energyType;
	private Energy actualEnergy;

	private Tweener tweener;
	/// <summary>
	/// MinValue sentinels guarantee that the first refresh sees a change, so the progress bar is
	/// set up and the amount is drawn.
	/// </summary>
	private float currentEnergyCap = float.MinValue;
	private float currentEnergyAmount = float.MinValue;

    public void SetRequiredAmount(float requiredAmount)
    {
    }

	public void StartObservation(EnergyType energyType)
	{
		// The default format prints the amount and the cap with no decimals. For example, 12.6 and
		// 20 give "13/20".
		StartObservation(energyType, "{0:F0}/{1:F0}");
	}
	
    public void StartObservation(EnergyType energyType, string displayFormat)
    {
        this.energyType = energyType;
        this.displayFormat = displayFormat;
		ResourceStore.Instance.userEnergy.ObserveKey((int) energyType, OnUserEnergyUpdated);

		// The first draw is immediate, so opening the view shows the real value instead of a tween
		// from the sentinel.
		RefreshEnergy(true);
    }

    public void StopObservation()
    {
        ResourceStore.Instance.userEnergy.RemoveObservationOnKey((int) energyType, OnUserEnergyUpdated);
    }

    private void OnUserEnergyUpdated(Energy oldValue, Energy newValue)
    {
        // Cancels the pending timed refresh so that only one is queued. The refresh below
        // schedules a new one.
        CancelInvoke("RefreshEnergy");

        RefreshEnergy();
    }
	

	private void RefreshEnergy()
	{
		// Invoke calls methods by name with no arguments, so this overload exists for the timed
		// path. That path always animates.
		RefreshEnergy(false);
	}

	private void RefreshEnergy(bool immediate)
	{
		actualEnergy = ResourceStore.Instance.userEnergy[(int) energyType];
		
		// Update progress bar on cap change
		float energyCap = (float) actualEnergy.cap;
		// The progress bar is only reconfigured when the cap really changes, not on every amount
		// update.
		if (energyCap != currentEnergyCap)
		{
			if (progressBar != null)
			{
				progressBar.Setup(energyCap);
			}
			
			currentEnergyCap = energyCap;
		}

		// Update everything else
		float targetEnergyAmount = actualEnergy.DisplayedAmount;
		if (targetEnergyAmount != currentEnergyAmount)
		{
			if (immediate)
			{
				SetDisplayedEnergyAmount(targetEnergyAmount);
			}
			else
			{
				// Kill existing tween if it exists
				if (tweener != null)
				{
					// Kills the running tween so that two tweens never write the displayed amount
					// at once.
					tweener.Kill();
					tweener = null;
				}

				// Tweens from the currently displayed amount to the target. Each step goes through
				// SetDisplayedEnergyAmount, which updates currentEnergyAmount.
				tweener = DOTween.To(() => currentEnergyAmount, SetDisplayedEnergyAmount, targetEnergyAmount, 1f);
				tweener.SetEase(Ease.OutQuad);
				// Clears the reference when the tween ends or is killed, so a finished tween is
				// not killed again.
				tweener.OnKill(() => tweener = null);
				tweener.Play();
			}
		}

		float deltaTime = actualEnergy.TimeToRefresh;
		// A negative TimeToRefresh schedules no further refresh.
		if (deltaTime >= 0f)
		{
			Invoke("RefreshEnergy", deltaTime);
		}
	}

    private void SetDisplayedEnergyAmount(float amount)
    {
        if (titleText != null)
        {
            titleText.text = string.Format(displayFormat, amount, actualEnergy.cap);
        }

        if (progressBar != null)
        {
            progressBar.SetProgress(amount);
        }

        if (timeUntilFullText != null)
        {
			// Time to full is computed from the displayed amount, so the countdown matches the
			// number on screen during a tween.
			float timeToFull = actualEnergy.TimeToFullFromAmount (amount);

            if (timeToFull > 0f)
            {
                timeUntilFullText.text = TimeSpan.FromSeconds(timeToFull).FormatAbbreviatedTimeSpan(true);
            }
            else
            {
                timeUntilFullText.text = (LocalizedString) "FULL";
            }
        }

        // Stores what is now shown, so the next refresh compares against it and a later tween
        // starts from it.
        currentEnergyAmount = amount;
    }
}
