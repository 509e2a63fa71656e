/*
 * Sorts inventory counter units in ascending order, first by sortType and then by value; 0 only
 * when both are equal. Null arguments throw.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InventoryCounterUnitComparer : IComparer<InventoryCounterUnit> {

	public InventoryCounterUnitComparer() {}

	public int Compare(InventoryCounterUnit x, InventoryCounterUnit y) {
		if (x.sortType > y.sortType) {
			return 1;
		} else if (x.sortType < y.sortType) {
			return -1;
        } else if (x.value > y.value) {
            return 1;
        } else if (x.value < y.value) {
            return -1;
        }

		return 0;
	}
}
