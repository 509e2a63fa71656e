/*
 * Serializable wonder definition: display and banner assets, a wonder type, and an optional biome
 * id.
 */
using System;

[Serializable]
public class Wonder {
	public int id;
	public string name;
	public string displayedAsset;
	public string displayedPreviewBannerAsset;
	public string displayedResultBannerAsset;
	public int wonderType;
	public int? biomeId;
}
