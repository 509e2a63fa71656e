/*
 * Holds up to three sizes of one sprite and returns the requested size, or the nearest present
 * size by a fixed fallback order. Implicit conversions let it stand in for a plain Sprite, and a
 * display name is derived from the large sprite.
 */
using UnityEngine;

[System.Serializable]
public class SizeVarientSprite
{
	public static readonly string ASSET_SMALL = "Small";
	public static readonly string ASSET_LARGE = "Large";

	public enum Size
	{
		SMALL,
		MEDIUM,
		LARGE,
		NONE = 9999
	}

	/// <summary>
	/// Fallbacks: small tries medium then large, medium tries large then small, and large tries
	/// medium then small.
	/// </summary>
	private static readonly Size[] SMALL_ROTATION = new[] {Size.SMALL, Size.MEDIUM, Size.LARGE};
	private static readonly Size[] MEDIUM_ROTATION = new[] {Size.MEDIUM, Size.LARGE, Size.SMALL};
	private static readonly Size[] LARGE_ROTATION = new[] {Size.LARGE, Size.MEDIUM, Size.SMALL};

	public Sprite smallSprite;
	public Sprite mediumSprite;
	public Sprite largeSprite;

	[System.NonSerialized]
	private string _name;

	public string name
	{
		get
		{
			if (_name == null)
			{
				Sprite sprite = Sprite(Size.LARGE);
				if (sprite != null)
				{
					// Uses whatever the large request falls back to. For example, "Crate_Large"
					// gives "Crate", while a name with no underscore past index 0 is kept whole;
					// the result is cached.
					int lastIndexOf = sprite.name.LastIndexOf("_");
					_name = lastIndexOf > 0 ? sprite.name.Substring(0, lastIndexOf) : sprite.name;
				}
				else
				{
					_name = "Unknown";
				}
			}
			return _name;
		}
		private set { }
	}

	public Sprite Sprite(Size size)
	{
		switch (size)
		{
			case Size.SMALL:
				return GetSpriteFromRotation(SMALL_ROTATION);
			case Size.MEDIUM:
				return GetSpriteFromRotation(MEDIUM_ROTATION);
			case Size.LARGE:
				return GetSpriteFromRotation(LARGE_ROTATION);
		}
		// NONE and any value outside the three sizes give null.
		return null;
	}

	private Sprite GetSpriteFromRotation(Size[] rotation)
	{
		for (int i = 0; i < rotation.Length; i++)
		{
			switch (rotation[i])
			{
				case Size.SMALL:
					if (smallSprite != null)
					{
						return smallSprite;
					}
					break;
				case Size.MEDIUM:
					if (mediumSprite != null)
					{
						return mediumSprite;
					}
					break;
				case Size.LARGE:
					if (largeSprite != null)
					{
						return largeSprite;
					}
					break;
			}
		}

		return null;
	}

	public static implicit operator Sprite(SizeVarientSprite svs)
	{
		// Asks for the small size, so a wrapper holding only a large sprite still returns it
		// through the fallback.
		return svs.Sprite(Size.SMALL);
	}

	public static implicit operator SizeVarientSprite(Sprite sprite)
	{
		// Only largeSprite is filled, so every size request falls back to it.
		return new SizeVarientSprite { largeSprite = sprite };
	}

	public static string GetAssetSizeVariant(Size size)
	{
		switch (size)
		{
			case Size.SMALL:
				return ASSET_SMALL;
			case Size.MEDIUM:
			case Size.LARGE:
				return ASSET_LARGE;
			default: 
				return null;
		}
	}
}
