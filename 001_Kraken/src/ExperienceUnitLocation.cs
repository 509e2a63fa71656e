using System;

[Serializable]
public class ExperienceUnitLocation {
    public ExperienceUnitType type;
    public ExperienceUnitSlot slot;
    public int heroType;

    /// <summary>
    /// Equality uses only type and slot; heroType is ignored, so locations differing only by hero
    /// compare equal.
    /// </summary>
    public override bool Equals(object obj) {
		// If parameter is null return false.
		if (obj == null) {
			return false;
		}

		// If parameter cannot be cast to ExperienceUnitLocation return false.
        ExperienceUnitLocation p = obj as ExperienceUnitLocation;
		if ((System.Object)p == null) {
			return false;
		}

        return (type == p.type) && (slot == p.slot);
    }

    public bool Equals(ExperienceUnitLocation p) {
		// If parameter is null return false:
        if (p == null) {
			return false;
		}

        return (type == p.type) && (slot == p.slot);
    }
}
