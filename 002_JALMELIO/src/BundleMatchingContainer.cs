/*
 * Base ScriptableObject whose protected helpers pass bundle-name prefix checks and index lookups
 * on to AssetBundleUtility, so derived assets share one matching rule.
 */
using System;
using UnityEngine;

[Serializable]
public class BundleMatchingContainer : ScriptableObject
{
	protected bool IsPrefix (string bundleString)
	{
		return AssetBundleUtility.IsPrefix (bundleString);
	}

	protected string GetPrefix (string bundleString)
	{
		return AssetBundleUtility.GetPrefix (bundleString);
	}

	protected int GetExactMatchingIndex (string[] bundleList, string bundleName)
	{
		// Both lookups pass null as the third argument to AssetBundleUtility.
		return AssetBundleUtility.GetExactMatchingIndex (bundleList, bundleName, null);
	}

	protected int GetPrefixMatchingIndex (string[] bundleList, string bundleName)
	{
		return AssetBundleUtility.GetPrefixMatchingIndex (bundleList, bundleName, null);
	}
}
