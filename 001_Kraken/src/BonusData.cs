/*
 * One display entry for a bonus: its icon, its value and whether a hero ability buffs it.
 */
using UnityEngine;

public class BonusData
{
	public Sprite bonusIcon ;
	public float bonusValue ;
	public bool isBuffed ;

	public BonusData(Sprite bonusIcon, float bonusValue, bool isBuffed){
		this.bonusIcon = bonusIcon;
		this.bonusValue = bonusValue;
		this.isBuffed = isBuffed;
	}
}
