/*
 * Shown only for another player's march with no site selected, where the march button row stays
 * hidden.
 */
using UnityEngine;

public class RealmContextControlMarchSpacingItemController : RealmContextControlItemController {
	public override void Setup(RealmContextControlController parent) {
		InternalSetup(parent);
		this.gameObject.SetActive((parent.site == null) && (parent.march != null) && (!parent.march.OwnedByMe));
	}
}
