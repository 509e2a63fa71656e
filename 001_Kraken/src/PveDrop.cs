/*
 * Reward that a PvE can drop, with chance, variance and kill-only settings.
 */
using System;

[Serializable]
public class PveDrop : Reward {
	public int chance;
	public int variance;
	public bool killOnly;
}
