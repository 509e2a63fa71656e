/*
 * Purchase UI hooks called before and after a purchase, each given the calling GameObject, plus an
 * error message display.
 */
using UnityEngine;

public interface IIAPUIDelegate
{
	void PrePurchase(GameObject caller);

	void PostPurchase(GameObject caller);

	void ShowErrorMessage(string errorMessage);
}
