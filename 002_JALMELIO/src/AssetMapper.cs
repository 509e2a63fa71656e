using System.Collections.Generic;

/// <summary>
/// Finds the bundle that holds an asset: an exact entry wins over a prefix, a longer prefix over a
/// shorter one; among bundles that match alike, the preferred variants (the part of the bundle
/// name after its last '.') come first and the undesirable ones last.
/// </summary>
public class AssetMapper
{
	protected readonly BaseAssetConfig assetConfig;
	protected readonly AssetLoader assetLoader;

	public AssetMapper(BaseAssetConfig assetConfig, AssetLoader assetLoader)
	{
		this.assetConfig = assetConfig;
		this.assetLoader = assetLoader;
	}

	/// <summary>
	/// Null when no bundle holds the asset. Subclasses may change the name (to a themed one).
	/// </summary>
	public virtual string FindBundleName(ref string assetName)
	{
		if (string.IsNullOrEmpty(assetName))
		{
			return null;
		}
		string best = null;
		int bestScore = -1;
		int bestRank = int.MaxValue;
		foreach (KeyValuePair<string, string[]> bundle in assetLoader.Catalog)
		{
			int score;
			int index = AssetBundleUtility.GetExactMatchingIndex(bundle.Value, assetName, null);
			if (index >= 0)
			{
				score = int.MaxValue;
			}
			else
			{
				index = AssetBundleUtility.GetPrefixMatchingIndex(bundle.Value, assetName, null);
				if (index < 0)
				{
					continue;
				}
				score = AssetBundleUtility.GetPrefix(bundle.Value[index]).Length;
			}
			int rank = VariantRank(bundle.Key);
			if (score > bestScore || (score == bestScore && rank < bestRank))
			{
				best = bundle.Key;
				bestScore = score;
				bestRank = rank;
			}
		}
		return best;
	}

	private int VariantRank(string bundleName)
	{
		int dot = bundleName.LastIndexOf(AssetBundleUtility.VARIANT_SEPARATOR);
		if (dot < 0)
		{
			return 1000;
		}
		string variant = bundleName.Substring(dot + 1);
		List<string> preferred = assetConfig.OVERRIDE_PREFERRED_BUNDLE_VARIANTS;
		int preferredIndex = preferred != null ? preferred.IndexOf(variant) : -1;
		if (preferredIndex >= 0)
		{
			return preferredIndex;
		}
		List<string> undesirable = assetConfig.OVERRIDE_UNDESIRABLE_BUNDLE_VARIANTS;
		if (undesirable != null && undesirable.Contains(variant))
		{
			return 2000;
		}
		return 1000;
	}
}
