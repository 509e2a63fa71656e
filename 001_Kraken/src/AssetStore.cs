/*
 * Turns a channel plus type and state parts into bracketed asset keys, and uses them to load
 * sprites, prefabs and data containers through the inherited BaseAssetStore calls. The
 * integer-typed key builder looks up display names in TechTreeStore's tech tree or in
 * BuildingStats. The string-typed key builder only joins the non-null parts with underscores. Many
 * async getters first load a default synchronously, then pass it to the base async load as the
 * fallback, or hand it straight to the callback when the input is missing. Managed loads use a
 * throwaway holder GameObject as the query owner, and that holder releases its queried assets when
 * destroyed. A nested mapper tries a themed key before the plain one, and the logging hooks record
 * the names of the last bundle and asset handled.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class AssetStore : BaseAssetStore
{
    /// <summary>
    /// Returns the shared base instance cast with `as`, so it is null when _instance is unset or
    /// holds a different BaseAssetStore subclass.
    /// </summary>
    public new static AssetStore Instance
    {
        get { return BaseAssetStore._instance as AssetStore; }
    }

    public AssetStore() : base() { }

    /// <summary>
    /// The debugging config is assigned before base.Initialize so it already exists during the base
    /// setup. The mapper is built afterwards from the assetConfig and assetLoader fields and
    /// replaces whatever assetMapper held at that point.
    /// </summary>
    protected override void Initialize()
    {
        BaseAssetDebuggingConfig.Instance = new AssetDebuggingConfig();
        base.Initialize();

        assetMapper = new KrakenAssetMapper(assetConfig, assetLoader);
    }

    protected override BaseAssetConfig GetAssetConfig()
    {
        return AssetConfig.instance;
    }

    protected override BaseAssetDebuggingConfig GetAssetDebuggingConfig()
    {
        return AssetDebuggingConfig.instance;
    }

    /// <summary>
    /// Every key this class builds starts with this bracketed channel name. KrakenAssetMapper
    /// relies on the closing ']' to know where to insert a theme.
    /// </summary>
    public static string GetChannelName(AssetChannel channel)
    {
        return "[" + channel.ToStringCached() + "]";
    }

    /// <summary>
    /// Writes the same bracketed form as GetChannelName straight into a caller's builder, without
    /// creating a temporary string.
    /// </summary>
    public static void BuildChannelName(StringBuilder stringBuilder, AssetChannel assetChannel)
    {
        stringBuilder.Append("[");
        stringBuilder.Append(assetChannel.ToStringCached());
        stringBuilder.Append("]");
    }

    /// <summary>
    /// Integer overload: applies a rule for each channel to turn a numeric type and optional states
    /// into a name, then prefixes the bracketed channel and an underscore. It returns null for
    /// channels with an empty case (CityCharacter, Dragon, MapProps, MapFx, Chest, Item, Research,
    /// Story), for channels with no case, and for tech-tree lookups that miss. The callers then
    /// pass that null on to the base loader.
    /// </summary>
    public string GetAssetName(AssetChannel channel, int type, int? majorState = null, string minorState = null)
    {
        string assetName = null;

        TechTreeStore techtree = TechTreeStore.Instance;

        switch (channel)
        {
            case AssetChannel.RealmCharacter:
                RealmCharacterType characterType = (RealmCharacterType)type;
                assetName = characterType.ToStringCached();
                break;
            case AssetChannel.RealmTroop:
            case AssetChannel.Troop:
            {
                // The troop stage defaults to 1. The table is indexed first by type, then by
                // stage, and displayedAsset from that entry is the base name. Example:
                // displayedAsset "Archer" with minorState "Icon" gives "Archer_Icon" before the
                // channel prefix is added.
                int stage = majorState ?? 1;
                assetName = techtree.techTree.troops[type].stats[stage].displayedAsset;
                if (!string.IsNullOrEmpty(minorState))
                {
                    assetName = string.Format("{0}_{1}", assetName, minorState);
                }
                break;
            }
            case AssetChannel.RealmDragon:
            {
                int heroRank = majorState ?? 1;
                // heroRanks is keyed first by hero type and then by rank, and the rank defaults to
                // 1. A non-empty minorState is appended after an underscore, as for troops.
                assetName = techtree.techTree.heroRanks[type][heroRank].displayedAsset;
                if (!string.IsNullOrEmpty(minorState))
                {
                    assetName = string.Format("{0}_{1}", assetName, minorState);
                }

                break;
            }
            case AssetChannel.RealmBuilding:
            {
                SiteType siteType = (SiteType)type;
                int mstate = majorState ?? 1;

                // For the user city, the major state is the level, clamped to 1..15. Example:
                // majorState 20 gives "Townhall_Lv15", and a null majorState gives "Townhall_Lv1".
                if (siteType == SiteType.USER_CITY)
                {
                    assetName = string.Format("Townhall_Lv{0}", Mathf.Clamp(mstate, 1, 15));
                }
                else if (siteType == SiteType.WORLD_PVE)
                {
                    WorldPve pve = null;
                    // For PVE, resource-node and wonder sites, the major state is the key into the
                    // matching tech-tree table. A miss, or any other site type, leaves assetName
                    // null, so the method returns null.
                    if (techtree.techTree.pves.TryGetValue(mstate, out pve))
                    {
                        assetName = pve.displayedAsset;
                    }
                }
                else if (siteType == SiteType.RESOURCE_NODE)
                {
                    ResourceNode node = null;
                    if (techtree.techTree.resourceNodes.TryGetValue(mstate, out node))
                    {
                        assetName = node.displayedAsset;
                    }
                }
                else if (KrakenUtility.wonderSiteTypes.Contains(siteType))
                {
                    Wonder wonder = null;
                    if (techtree.techTree.wonders.TryGetValue(mstate, out wonder))
                    {
                        assetName = wonder.displayedAsset;
                    }
                }
                break;
            }
            case AssetChannel.CityCharacter:
                break;
            case AssetChannel.Dragon:
                break;
            case AssetChannel.CityBuilding:
            {
                Building.BuildingType buildingType = (Building.BuildingType)type;
                int mstate = majorState.HasValue ? majorState.Value : 1;

                // The name comes from the stats for this building type at this level. When Get
                // returns null, the building falls back to the "Construction" asset.
                BuildingStats buildingStats = BuildingStats.Get(type, mstate);
                if (buildingStats != null)
                {
                    assetName = buildingStats.assetName;
                }
                else
                {
                    assetName = "Construction";
                }
                break;
            }
            case AssetChannel.MapTerrain:
            {
                // The tile type number itself is the name. Example: 7 becomes "7" after the
                // channel prefix.
                int tileType = type;
                assetName = tileType.ToString();
                break;
            }
            case AssetChannel.MapProps:
                break;
            case AssetChannel.MapFx:
                break;
            case AssetChannel.Chest:
                break;
            case AssetChannel.Equipment:
            {
                string setPrefix = null;
                string slotPostfix = null;
                // Types 1..9 get the "Set" prefix and 10 and above get "Stone". Only 1..5 and
                // 10..15 also get a slot postfix. Types 6..9, 16 and above, 0 and negatives all
                // fall through to "Default".
                if (type > 0 && type < 10)
                {
                    setPrefix = "Set";
                    switch (type)
                    {
                        case 1:
                            slotPostfix = "Helm";
                            break;
                        case 2:
                            slotPostfix = "Belly";
                            break;
                        case 3:
                            slotPostfix = "Wings";
                            break;
                        case 4:
                            slotPostfix = "Tail";
                            break;
                        case 5:
                            slotPostfix = "Legs";
                            break;
                    }
                }
                else if (type >= 10)
                {
                    setPrefix = "Stone";
                    switch (type)
                    {
                        case 10:
                            slotPostfix = "Research";
                            break;
                        case 11:
                            slotPostfix = "Building";
                            break;
                        case 12:
                            slotPostfix = "Healing";
                            break;
                        case 13:
                            slotPostfix = "Training";
                            break;
                        case 14:
                            slotPostfix = "Exploring";
                            break;
                        case 15:
                            slotPostfix = "Upgrading";
                            break;
                    }
                }

                if (string.IsNullOrEmpty(setPrefix) || string.IsNullOrEmpty(slotPostfix))
                {
                    assetName = "Default";
                }
                else
                {
                    // majorState must have a value on this path. It is zero-padded to three
                    // digits. Example: type 3 with majorState 7 gives "Set_007_Wings", and type 12
                    // with majorState 42 gives "Stone_042_Healing".
                    assetName = string.Format("{0}_{1:D3}_{2}", setPrefix, majorState.Value, slotPostfix);
                }
                break;
            }
            case AssetChannel.Item:
                break;
            case AssetChannel.Research:
                break;
            case AssetChannel.Story:
                break;

            case AssetChannel.Shared:
                // The type and major state are ignored here. A null minorState formats as empty,
                // giving "Tent_". GetTentPOIAssetAsync passes "POI" and so gets "Tent_POI".
                assetName = string.Format("{0}_{1}", "Tent", minorState);
                break;
        }

        // The prefix is added only when a name was resolved, so a failed mapping stays null
        // instead of becoming a bare channel key.
        if (assetName != null)
        {
            StringBuilder sb = new StringBuilder();
            BuildChannelName(sb, channel);
            sb.Append("_");
            sb.Append(assetName);
            assetName = sb.ToString();
        }

        return assetName;
    }

    /// <summary>
    /// String overload: starts from the bracketed channel name and appends "_" plus each part that
    /// is not null, in order. Example: (Dragon, "Rank", "Default") gives the channel name followed
    /// by "_Rank_Default". Empty strings are not skipped and produce a doubled underscore. A call
    /// with only a channel resolves to this overload and returns just the bracketed name.
    /// </summary>
    public static string GetAssetName(AssetChannel channel, string type = null, string majorState = null, string minorState = null)
    {
        string assetName = GetChannelName(channel);
        if (type != null)
        {
            assetName += "_" + type;
        }
        if (majorState != null)
        {
            assetName += "_" + majorState;
        }
        if (minorState != null)
        {
            assetName += "_" + minorState;
        }

        return assetName;
    }

    /// <summary>
    /// Builds the key with the integer overload and loads it synchronously for the given caller. A
    /// null key from a failed mapping is passed through unchanged.
    /// </summary>
    public T GetAsset<T>(object caller, AssetChannel channel, int type, int? majorState = null, string minorState = null) where T : Object
    {
        string assetName = GetAssetName(channel, type, majorState, minorState);
        return base.GetAsset<T>(caller, assetName);
    }

    public T GetAsset<T>(object caller, AssetChannel channel, string type, string majorState = null, string minorState = null) where T : Object
    {
        string assetName = GetAssetName(channel, type, majorState, minorState);
        return base.GetAsset<T>(caller, assetName);
    }

    /// <summary>
    /// The trailing underscore limits the prefix match to whole parts. Example: a type of "Default"
    /// matches "Default_UI" but not "Default2".
    /// </summary>
    public Dictionary<string, T> GetAssetAll<T>(object caller, AssetChannel channel, string type = null, string majorState = null, string minorState = null) where T : Object
    {
        string assetName = GetAssetName(channel, type, majorState, minorState);
        assetName += "_";

        return base.GetAssetAllByPrefix<T>(caller, assetName);
    }

    public void GetAssetInBackground<T>(object caller, AssetChannel channel, string assetname, System.Action<T> callback) where T : Object
    {
        string fullAssetName = GetAssetName(channel, assetname, null, null);
        base.GetAssetInBackground<T>(caller, fullAssetName, callback);
    }

    /// <summary>
    /// The LoadingStatus passed to the base load is the same object returned here, so the caller
    /// holds the instance that load received.
    /// </summary>
    public LoadingStatus GetAssetInBackgroundWithProgress<T>(object caller, AssetChannel channel, string assetname, System.Action<T> callback) where T : Object
    {
        LoadingStatus loadingStatus = new LoadingStatus();
        string fullAssetName = GetAssetName(channel, assetname, null, null);
        base.GetAssetInBackground<T>(caller, fullAssetName, loadingStatus, callback);
        return loadingStatus;
    }

    /// <summary>
    /// The dictionary starts empty and is the same instance handed to the base call. The prefix is
    /// the bracketed channel plus "_", so every key in that channel is selected.
    /// </summary>
    public Dictionary<string, LoadingStatus> GetAllChannelAssetsInBackgroundWithProgress<T>(object caller, AssetChannel channel, System.Action<Dictionary<string, T>> callback) where T : Object
    {
        Dictionary<string, LoadingStatus> allAssetsInChannel = new Dictionary<string, LoadingStatus>();
        string channelFullName = GetAssetName(channel) + "_";
        base.GetAllAssetsWithPrefixInBackground<T>(caller, channelFullName, allAssetsInChannel, callback);
        return allAssetsInChannel;
    }

    /// <summary>
    /// Loads a whole bundle by its bundle name. No channel key is involved.
    /// </summary>
    public LoadingStatus GetAllBundleAssetsInBackgroundWithProgress<T>(object caller, string bundleName, System.Action<Dictionary<string, T>> callback) where T : Object
    {
        LoadingStatus loadingStatus = new LoadingStatus();
        base.GetAllAssetsInBackground<T>(caller, bundleName, loadingStatus, callback);
        return loadingStatus;
    }

	public void GetManagedAssetAsync<T>(string assetName, System.Action<T> callback) where T : MonoBehaviour
	{
		GetManagedAssetAsync<T>(assetName, null, null, callback);
	}

	/// <summary>
	/// A new GameObject carrying ManagedAssetReference acts as the query owner. On success the
	/// holder is parented under the new instance, so destroying the instance destroys the holder,
	/// which then releases the queried assets. On failure the holder is destroyed at once and an
	/// error is logged. The callback still runs, with null in that case.
	/// </summary>
	public void GetManagedAssetAsync<T>(string assetName, T defaultAsset, Transform parent, System.Action<T> callback) where T : MonoBehaviour
	{
		ManagedAssetReference referenceHolder = new GameObject().AddComponent<ManagedAssetReference>();		
        Instance.GetAssetAsync<T>(referenceHolder, assetName, (prefab) =>
		{
			T asset = null;
			if (prefab != null)
			{
				// Passing false to Instantiate keeps the prefab's local transform under the parent
				// instead of its world position. Copying the name drops the "(Clone)" suffix Unity
				// adds to instances.
				asset = (parent == null) ? GameObject.Instantiate(prefab) : GameObject.Instantiate(prefab, parent, false);
				asset.name = prefab.name;
				referenceHolder.transform.SetParent(asset.transform);
			}
			else
			{
				Object.Destroy(referenceHolder.gameObject);
				Debug.LogError(string.Format("Failed to load managed asset with name {0}", assetName));
			}

			if (callback != null)
			{
				callback(asset);
			}
		}, defaultAsset);
	}

	/// <summary>
	/// Plain GameObject variant with the same holder and ownership handling, but with no parent, no
	/// default and no rename, so the instance keeps the "(Clone)" suffix.
	/// </summary>
	public void GetManagedAssetAsync(string assetName, System.Action<GameObject> callback)
	{
		ManagedAssetReference referenceHolder = new GameObject().AddComponent<ManagedAssetReference>();
        Instance.GetAssetAsync<GameObject>(referenceHolder, assetName, (prefab) =>
		{
			GameObject asset = null;
			if (prefab != null)
			{
				asset = GameObject.Instantiate(prefab);
				referenceHolder.transform.SetParent(asset.transform);
			}
			else
			{
				Object.Destroy(referenceHolder.gameObject);
				Debug.LogError(string.Format("Failed to load managed asset with name {0}", assetName));
			}

			if (callback != null)
			{
				callback(asset);
			}
		});
	}
	
	//USED WHEN THERE IS EXISTING CACHED CHANNEL/TYPE/PROPERTIES
    public GameObject GetDefaultCityBuildingPrefab(object caller)
    {
        // Synchronous load of the "Default" key in the CityBuilding channel, built with the string
        // overload.
        return GetAsset<GameObject>(caller, AssetChannel.CityBuilding, "Default");
    }

    public Sprite GetDefaultCityBuildingSprite(object caller)
    {
        GameObject buildingPrefab = GetDefaultCityBuildingPrefab(caller);
        Sprite spriteResult = null;

        // Takes the first SpriteRenderer found, inactive children included, and returns null if
        // the prefab has none.
        foreach (var spriteRenderer in buildingPrefab.GetComponentsInChildren<SpriteRenderer>(true))
        {
            spriteResult = spriteRenderer.sprite;
            break;
        }

        return spriteResult;
    }

    public Sprite GetDefaultEquipmentIcon(object caller, ExperienceUnitSlot expectedSlot)
    {
        // Uses the integer overload with type 0, which the Equipment branch maps to "Default". The
        // slot argument does not take part in the key.
        return GetAsset<Sprite>(caller, AssetChannel.Equipment, 0);
    }

    /// <summary>
    /// The synchronous reward getters share GetRewardAsset and differ only in variant type. Only
    /// jewel, resource and energy rewards get a specific name there.
    /// </summary>
    public Sprite GetRewardIconAsset(object caller, Reward.Type rewardType, int rewardId, SizeVarientSprite.Size sizeVariant)
    {
        return GetRewardAsset(caller, rewardType, rewardId, RewardAsset.VariantType.ICON, sizeVariant);
    }

    public Sprite GetRewardBtnAsset(object caller, Reward.Type rewardType, int rewardId = 0, SizeVarientSprite.Size sizeVariant = SizeVarientSprite.Size.NONE)
    {
        return GetRewardAsset(caller, rewardType, rewardId, RewardAsset.VariantType.BTN, sizeVariant);
    }

    public Sprite GetRewardPOIAsset(object caller, Reward.Type rewardType, int rewardId, SizeVarientSprite.Size sizeVariant = SizeVarientSprite.Size.NONE)
    {
        return GetRewardAsset(caller, rewardType, rewardId, RewardAsset.VariantType.POI, sizeVariant);
    }

    //DEPRECATED
    public QuestAssetContainer GetQuestAssets(object caller)
    {
        // Builds the container key from the DeprecatedAssetContainer channel and the fixed name
        // "QuestAsset".
        string assetName = GetAssetName(AssetChannel.DeprecatedAssetContainer, "QuestAsset");
        return base.GetAsset<QuestAssetContainer>(caller, assetName);
    }

    /// <summary>
    /// Each string-container getter loads one fixed key from the StringContainer channel
    /// synchronously, typed as its container class.
    /// </summary>
    public TimerStringContainer GetTimerStrings(object caller)
    {
        string assetName = GetAssetName(AssetChannel.StringContainer, "TimerStrings");
        return base.GetAsset<TimerStringContainer>(caller, assetName);
    }

    public AttributeStringContainer GetAttributeStrings(object caller)
    {
        string assetName = GetAssetName(AssetChannel.StringContainer, "AttributeStrings");
        return base.GetAsset<AttributeStringContainer>(caller, assetName);
    }

    public NotificationStringContainer GetNotificationStrings(object caller)
    {
        string assetName = GetAssetName(AssetChannel.StringContainer, "NotificationStrings");
        return base.GetAsset<NotificationStringContainer>(caller, assetName);
    }

    /// <summary>
    /// Font materials come from the Font channel, under a single fixed key.
    /// </summary>
    public FontMaterialAssetContainer GetFontMaterials(object caller)
    {
        string assetName = GetAssetName(AssetChannel.Font, "FontMaterialAsset");
        return base.GetAsset<FontMaterialAssetContainer>(caller, assetName);
    }

    /// <summary>
    /// The key is "Default_Chest" plus the major state when one is given. Example: "UI" gives
    /// "Default_Chest_UI". GetChestAssetAsync uses this as its fallback.
    /// </summary>
    public T GetDefaultChestAsset<T>(object caller, string majorState = null) where T : Object
    {
        return GetAsset<T>(caller, AssetChannel.Chest, "Default_Chest", majorState);
    }

    public T GetDefaultGroupAsset<T>(object caller, string majorState = null) where T : Object
    {
        // Group default: type "Default" plus the optional major state, used as
        // GetGroupAssetAsync's fallback.
        return GetAsset<T>(caller, AssetChannel.Group, "Default", majorState);
    }

    public RoleStringContainer GetRolePermissionStrings(object caller)
    {
        string assetName = GetAssetName(AssetChannel.StringContainer, "RoleStrings");
        return base.GetAsset<RoleStringContainer>(caller, assetName);
    }

    /// <summary>
    /// With withDefault set, the default prefab is loaded synchronously first and becomes the
    /// fallback. Otherwise the fallback is null. The key comes from BuildingStats for this id and
    /// level.
    /// </summary>
    public void GetCityBuildingPrefabAsync(object caller, int buildingId, int level, System.Action<GameObject> callback, bool withDefault = false)
    {
        GameObject defaultPrefab = (withDefault)? GetDefaultCityBuildingPrefab(caller) : null;

        string assetName = GetAssetName(AssetChannel.CityBuilding, buildingId, level);
        base.GetAssetAsync<GameObject>(caller, assetName, callback, defaultPrefab);
    }

    public void GetCityBuildingSpriteAsync(object caller, int buildingId, int level, System.Action<Sprite> callback, bool withDefault = false)
    {
        // The callback always runs, with the first SpriteRenderer's sprite or with null.
        GetCityBuildingPrefabAsync(caller, buildingId, level, (buildingPrefab) =>
        {
            Sprite spriteResult = null;

            // A null prefab, which happens when the load fails without a default, leaves the
            // sprite null and the callback still runs.
            if (buildingPrefab != null)
            foreach (var spriteRenderer in buildingPrefab.GetComponentsInChildren<SpriteRenderer>(true))
            {
                spriteResult = spriteRenderer.sprite;
                break;
            }

            callback(spriteResult);
        }, withDefault);
    }

    /// <summary>
    /// The default icon is loaded up front because the branch for missing equipment or a missing
    /// assetName hands it straight to the callback. With a known assetName, the default is the
    /// fallback only when withDefault is set.
    /// </summary>
    public void GetEquipmentAssetAsync(object caller, ExperienceUnit equipment, ExperienceUnitSlot expectedSlot, System.Action<Sprite> callback, bool withDefault = false)
    {
        Sprite defaultAsset = GetDefaultEquipmentIcon(caller, expectedSlot);

        if (equipment != null && equipment.assetName != null)
        {
            string assetName = GetAssetName(AssetChannel.Equipment, equipment.assetName);
            if (withDefault)
            {
                base.GetAssetAsync<Sprite>(caller, assetName, callback, defaultAsset);
            }
            else
            {
                base.GetAssetAsync<Sprite>(caller, assetName, callback);
            }
        }
        else
        {
            callback(defaultAsset);
        }
    }

    /// <summary>
    /// A null sprite name returns the default conversation sprite synchronously. Otherwise the
    /// Story-channel key is loaded async, with the default as fallback only when withDefault is
    /// set.
    /// </summary>
    public void GetConversationSpriteAsync(object caller, string spriteName, System.Action<Sprite> callback, bool withDefault = false)
    {
        if (spriteName == null)
        {
            Sprite sprite = GetDefaultConversationSprite(caller);
            callback(sprite);
        }
        else
        {
            string assetName = GetAssetName(AssetChannel.Story, spriteName);
            if (withDefault)
            {
                Sprite sprite = GetDefaultConversationSprite(caller);
                base.GetAssetAsync<Sprite>(caller, assetName, callback, sprite);
            }
            else
            {
                base.GetAssetAsync<Sprite>(caller, assetName, callback);
            }
        }
    }

    /// <summary>
    /// Synchronous load of a fixed Story-channel sprite, which the conversation getter uses as its
    /// fallback.
    /// </summary>
    public Sprite GetDefaultConversationSprite(object caller)
    {
        return GetAsset<Sprite>(caller, AssetChannel.Story, "Flox_Tutorial");
    }

    public void GetItemAssetAsync(object caller, CounterUnit itemInstance, System.Action<Sprite> callback)
    {
        GetItemAssetAsync(caller, itemInstance, callback, false);
    }

    /// <summary>
    /// Turns the flag into a default name: "Default_Asset" when set, otherwise null.
    /// </summary>
    public void GetItemAssetAsync(object caller, CounterUnit itemInstance, System.Action<Sprite> callback, bool withDefault)
    {
        string defaultAssetName = null;
        if (withDefault)
        {
            defaultAssetName = "Default_Asset";
        }
        GetItemAssetAsync(caller, itemInstance, callback, defaultAssetName);
    }

    /// <summary>
    /// When the item or its assetName is null, the default key is loaded synchronously and passed
    /// to the callback. A null defaultAssetName makes that key just the bracketed Item channel.
    /// When an item name exists, the default becomes the async fallback only if defaultAssetName is
    /// given.
    /// </summary>
    public void GetItemAssetAsync(object caller, CounterUnit itemInstance, System.Action<Sprite> callback, string defaultAssetName)
    {
        Sprite spriteResult = null;

        if (itemInstance == null || itemInstance.assetName == null)
        {
            spriteResult = Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Item, defaultAssetName));
            callback(spriteResult);
        }
        else
        {
            if (defaultAssetName != null)
            {
                spriteResult = Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Item, defaultAssetName));
                base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Item, itemInstance.assetName), callback, spriteResult);
            }
            else
            {
                base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Item, itemInstance.assetName), callback);
            }
        }
    }

    /// <summary>
    /// Turns the flag into "Default_Asset" or null and continues with the id-based overload.
    /// </summary>
    public void GetItemAssetAsync(object caller, int itemId, System.Action<Sprite> callback, bool withDefault = false)
    {
        string defaultAssetName = null;
        if (withDefault)
        {
            defaultAssetName = "Default_Asset";
        }
        GetItemAssetAsync(caller, itemId, callback, defaultAssetName);
    }

    /// <summary>
    /// The item id is looked up in the tech tree's items. A miss takes the same synchronous default
    /// path as a null item.
    /// </summary>
    public void GetItemAssetAsync(object caller, int itemId, System.Action<Sprite> callback, string defaultAssetName)
    {
        CounterUnit counterUnit = null;
        if (TechTreeStore.Instance.techTree.items.TryGetValue(itemId, out counterUnit))
        {
            GetItemAssetAsync(caller, counterUnit, callback, defaultAssetName);
        }
        else
        {
            Sprite spriteResult = Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Item, defaultAssetName));
            callback(spriteResult);
        }
    }

    /// <summary>
    /// The "List_Default" Dragon sprite is always loaded and used as the fallback, whatever
    /// withDefault is. A null rank or displayedAsset gives that default to the callback
    /// synchronously.
    /// </summary>
    public void GetHeroListAssetAsync(object caller, HeroRank heroRank, System.Action<Sprite> callback, bool withDefault = false)
    {
        Sprite defaultAsset = Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "List", "Default"));

        if (heroRank != null && heroRank.displayedAsset != null)
        {
            base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "List", heroRank.displayedAsset), callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    /// <summary>
    /// Resolves the hero type, then the rank. A missing or null table, rank entry or displayedAsset
    /// routes through the null-rank path, which delivers the default.
    /// </summary>
    public void GetHeroListAssetAsync(object caller, int heroType, int heroRank, System.Action<Sprite> callback, bool withDefault = false)
    {
        Dictionary<int, HeroRank> heroRanks;
        if (!TechTreeStore.Instance.techTree.heroRanks.TryGetValue(heroType, out heroRanks) || heroRanks == null)
        {
            GetHeroListAssetAsync(caller, null, callback, withDefault);
            return;
        }

        HeroRank heroRanking = null;
        if (!heroRanks.TryGetValue(heroRank, out heroRanking) || heroRanking == null || heroRanking.displayedAsset == null)
        {
            GetHeroListAssetAsync(caller, null, callback, withDefault);
            return;
        }
        else
        {
            GetHeroListAssetAsync(caller, heroRanking, callback, withDefault);
        }
    }

    /// <summary>
    /// asReward picks the fallback: the Item "Default_Asset" for rewards, the Dragon "Rank_Default"
    /// otherwise. The sprite always comes from rank 1. Example: displayedAsset "Fire" with asReward
    /// gives "Rank_Fire_Reward".
    /// </summary>
    public void GetHeroRankAssetAsync(object caller, int heroType, System.Action<Sprite> callback, bool asReward, bool withDefault = true)
    {
        Sprite defaultAsset = asReward ? Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Item, "Default_Asset")) : Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "Rank", "Default"));
        Dictionary<int, HeroRank> heroRanks;
        if (!TechTreeStore.Instance.techTree.heroRanks.TryGetValue(heroType, out heroRanks) || heroRanks == null)
        {
            callback(defaultAsset);
            return;
        }

        HeroRank heroRankOne = null;
        if (!heroRanks.TryGetValue(1, out heroRankOne) || heroRankOne == null || heroRankOne.displayedAsset == null)
        {
            callback(defaultAsset);
            return;
        }
        else
        {
            base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "Rank", heroRankOne.displayedAsset, asReward ? "Reward" : null), callback, defaultAsset);
        }
    }

    /// <summary>
    /// The tier number becomes the last part of the key. Example: 3 gives "Tier_3", with
    /// "Tier_Default" as the fallback.
    /// </summary>
    public void GetHeroTierAssetAsync(object caller, int tier, System.Action<Sprite> callback, bool withDefault = false)
    {
        Sprite defaultAsset = Instance.GetAsset<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "Tier", "Default"));

        base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Dragon, "Tier", string.Format("{0}", tier)), callback, defaultAsset);
    }

    /// <summary>
    /// Uses the integer Troop rule with stage fixed at 1 and minor state "POI". Example:
    /// displayedAsset "Archer" gives "Archer_POI". The level argument does not take part in the
    /// key.
    /// </summary>
    public void GetTroopPOIAssetAsync(object caller, int troopId, int level, System.Action<Sprite> callback, bool withDefault = false)
    {
        base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Troop, troopId, 1, "POI"), callback, null);
    }

    /// <summary>
    /// Same as the POI lookup but with the "Icon" minor state, again at stage 1 and with no
    /// fallback.
    /// </summary>
    public void GetTroopIconAssetAsync(object caller, int troopId, int level, System.Action<Sprite> callback, bool withDefault = false)
    {
        base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Troop, troopId, 1, "Icon"), callback, null);
    }

    public void GetRewardIconAssetAsync(object caller, Reward.Type rewardType, int rewardId, SizeVarientSprite.Size sizeVariant, System.Action<Sprite> callback, bool withDefault = false)
    {
        GetRewardAssetAsync(caller, rewardType, rewardId, callback, RewardAsset.VariantType.ICON, sizeVariant, withDefault);
    }

    public void GetRewardBtnAssetAsync(object caller, Reward.Type rewardType, int rewardId, System.Action<Sprite> callback, bool withDefault = false, SizeVarientSprite.Size sizeVariant = SizeVarientSprite.Size.NONE)
    {
        GetRewardAssetAsync(caller, rewardType, rewardId, callback, RewardAsset.VariantType.BTN, sizeVariant, withDefault);
    }

    /// <summary>
    /// Returns true only for jewel, resource and energy rewards, which have POI names. Every other
    /// type loads "Unknown_POI" from the Resource channel and returns false.
    /// </summary>
    public bool GetRewardPOIAssetAsync(object caller, Reward.Type rewardType, int rewardId, System.Action<Sprite> callback, bool withDefault = false, SizeVarientSprite.Size sizeVariant = SizeVarientSprite.Size.NONE)
    {
        Sprite spriteResult = null;

        switch (rewardType)
        {
            case Reward.Type.JEWEL:
            case Reward.Type.RESOURCE:
            case Reward.Type.USER_ENERGY:
                {
                    GetRewardAssetAsync(caller, rewardType, rewardId, callback, RewardAsset.VariantType.POI, sizeVariant, withDefault);
                }
                return true;
            default:
                {
                    base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Resource, "Unknown_POI"), callback);
                }
                break;
        }
        return false;
    }

    public void GetTentPOIAssetAsync(object caller, System.Action<Sprite> callback, bool withDefault = false)
    {
        // The Shared channel ignores the type and major state, so this key is "Tent_POI" under the
        // Shared channel.
        base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Shared, 0, 0, "POI"), callback, null);
    }

    /// <summary>
    /// Sends each reward type to the loader that knows its table. REQUIREMENT and HERO_EXPERIENCE
    /// call back with null immediately. A reward type with no case here returns without calling the
    /// callback.
    /// </summary>
    public void GetRewardAssetAsync(object caller, Reward.Type rewardType, int rewardId, System.Action<Sprite> callback, RewardAsset.VariantType variantType = RewardAsset.VariantType.NONE, SizeVarientSprite.Size sizeVariant = SizeVarientSprite.Size.NONE, bool withDefault = false)
    {
        Sprite spriteResult = null;

        switch (rewardType)
        {
            case Reward.Type.JEWEL:
            case Reward.Type.RESOURCE:
            case Reward.Type.USER_ENERGY:
                {
                    string assetName = GetRewardAssetName(rewardType, rewardId, variantType, sizeVariant);
                    base.GetAssetAsync<Sprite>(caller, assetName, callback);
                }
                break;
            case Reward.Type.ITEM:
                {
                    GetItemAssetAsync(caller, rewardId, callback, withDefault);
                }
                break;
            case Reward.Type.EQUIPMENT:
                {
                    ExperienceUnit equipment = null;
                    TechTreeStore.Instance.techTree.equipment.TryGetValue(rewardId, out equipment);
                    // The slot is the equipment's first valid slot, or BELLY when the id is
                    // unknown. A null equipment makes GetEquipmentAssetAsync deliver the default
                    // icon.
                    GetEquipmentAssetAsync(caller, equipment, equipment != null ? equipment.validSlots[0].slot : ExperienceUnitSlot.BELLY, callback, withDefault);
                }
                break;
            case Reward.Type.CHEST:
                {
                    RewardContainer container = null;
                    TechTreeStore.Instance.techTree.rewardContainers.TryGetValue(rewardId, out container);
                    if (container != null)
                    {
                        // Reward chests use the "Reward" major state. An unknown id falls back to
                        // the default chest sprite in that same state.
                        GetChestSpriteAsync(caller, container.displayedAsset, callback, "Reward");
                    }
                    else
                    {
                        GetDefaultChestSprite(caller, callback, "Reward");
                    }
                }
                break;
            case Reward.Type.REQUIREMENT:
                {
                    Requirement requirement = null;
                    TechTreeStore.Instance.techTree.requirements.TryGetValue(rewardId, out requirement);
                    spriteResult = null;
                    callback(spriteResult);
                }
                break;
            case Reward.Type.HERO_EXPERIENCE:
                {
                    spriteResult = null;
                    callback(spriteResult);
                }
                break;
            case Reward.Type.HERO_SHARD:
                {
                    GetHeroRankAssetAsync(caller, rewardId, callback, true, withDefault);
                }
                break;
            case Reward.Type.HERO_UNLOCK:
            case Reward.Type.HERO_HIRE:
                {
                    GetHeroListAssetAsync(caller, rewardId, 1, callback, withDefault);
                }
                break;
            case Reward.Type.CLAN_CHEST_EXPERIENCE:
                {
                    // Clan chest experience and keys have no table entry. They use the default
                    // chest with the "Experience" or "Key" state.
                    GetDefaultChestSprite(caller, callback, "Experience");
                }
                break;
            case Reward.Type.CLAN_CHEST_KEYS:
                {
                    GetDefaultChestSprite(caller, callback, "Key");
                }
                break;
            case Reward.Type.CLAN_CHEST:
            case Reward.Type.SENDER_AND_CLAN_SHARED_CLAN_CHEST:
            case Reward.Type.CLAN_ONLY_SHARED_CLAN_CHEST:
                {
                    ClanChest clanChest = null;
                    // The three clan-chest types share the clanChests table. A miss shows the
                    // default chest in the "Reward" state.
                    if (TechTreeStore.Instance.techTree.clanChests.TryGetValue(rewardId, out clanChest))
                    {
                        GetChestSpriteAsync(caller, clanChest.displayedAsset, callback, "Reward");
                    }
                    else
                    {
                        GetDefaultChestSprite(caller, callback, "Reward");
                    }
                    break;
                }
            default:
                break;
        }
    }

    public void GetChestAssetAsync<T>(object caller, string chestType, System.Action<T> callback, string majorState = null) where T : Object
    {
        // The default for the same major state is loaded synchronously first. A null chestType
        // hands it straight to the callback, and otherwise it is the async fallback.
        T defaultAsset = GetDefaultChestAsset<T>(caller, majorState);
        if (chestType != null)
        {
            base.GetAssetAsync<T>(caller, GetAssetName(AssetChannel.Chest, chestType, majorState), callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    public void GetChestSpriteAsync(object caller, string chestType, System.Action<Sprite> callback, string majorState = null)
    {
        // Sprites default to the "UI" major state. The prefab variants below pass none, so their
        // keys have no state part.
        GetChestAssetAsync<Sprite>(caller, chestType, callback, majorState ?? "UI");
    }

    public void GetDefaultChestSprite(object caller, System.Action<Sprite> callback, string majorState = null)
    {
        GetChestAssetAsync<Sprite>(caller, null, callback, majorState ?? "UI");
    }

    public void GetChestPrefabAsync(object caller, string chestType, System.Action<GameObject> callback)
    {
        GetChestAssetAsync<GameObject>(caller, chestType, callback);
    }

    public void GetDefaultChestPrefab(object caller, System.Action<GameObject> callback)
    {
        GetChestAssetAsync<GameObject>(caller, null, callback);
    }

    public void GetGroupAssetAsync<T>(object caller, string groupName, System.Action<T> callback, string majorState = null) where T : Object
    {
        // The same pattern as chests: the default group asset for this state first, then the named
        // group with that default as fallback.
        T defaultAsset = GetDefaultGroupAsset<T>(caller, majorState);
        if (groupName != null)
        {
            base.GetAssetAsync<T>(caller, GetAssetName(AssetChannel.Group, groupName, majorState), callback, defaultAsset);
        }
        else
        {
            callback(defaultAsset);
        }
    }

    public void GetGroupSpriteAsync(object caller, int groupAvatarId, System.Action<Sprite> callback, string majorState = null)
    {
        // The avatar id becomes the type, with "Icon" as the default state. Example: id 12 gives
        // "12_Icon".
        GetGroupAssetAsync<Sprite>(caller, groupAvatarId.ToString(), callback, majorState ?? "Icon");
    }

    public void GetBlankSpriteAsync(object caller, System.Action<Sprite> callback, string majorState = null)
    {
        GetGroupAssetAsync<Sprite>(caller, "Blank", callback, majorState ?? "Icon");
    }

    public void GetDefaultGroupSprite(object caller, System.Action<Sprite> callback, string majorState = null)
    {
        GetGroupAssetAsync<Sprite>(caller, null, callback, majorState ?? "Icon");
    }

    public void GetResearchSpriteAsync(object caller, string researchCategory, System.Action<Sprite> callback, string majorState = null)
    {
        // A null category or state simply drops that part of the key. No fallback is given.
        base.GetAssetAsync<Sprite>(caller, GetAssetName(AssetChannel.Research, researchCategory, majorState), callback, null);
    }

    /// <summary>
    /// Maps the tab type to a key part. An unmapped type calls back with (null, null)
    /// synchronously. Otherwise a holder GameObject owns the query and is passed back, and
    /// destroying it releases what was loaded under it.
    /// </summary>
    public void GetInventoryTabListManaged(InventoryTabType tabType, System.Action<GameObject, InventoryDialogTabList> callback)
    {
        string tabTypeString = null;
        ManagedAssetReference referenceHolder = null;
        switch (tabType)
        {
            case InventoryTabType.FeedDragon:
                tabTypeString = "FeedDragon";
                break;
            case InventoryTabType.PveEnergy:
                tabTypeString = "PveEnergy";
                break;
            case InventoryTabType.Resource:
                tabTypeString = "Resource";
                break;
            case InventoryTabType.Shield:
                tabTypeString = "Shield";
                break;
            case InventoryTabType.Speedup:
                tabTypeString = "Speedup";
                break;
            case InventoryTabType.Teleport:
                tabTypeString = "Teleport";
                break;
        }

        if (!string.IsNullOrEmpty(tabTypeString))
        {
            referenceHolder = new GameObject().AddComponent<ManagedAssetReference>();

            string assetName = GetAssetName(AssetChannel.UI, "InventoryTabList", tabTypeString);
            base.GetAssetAsync<InventoryDialogTabList>(referenceHolder, assetName,
            (obj) =>
            {
                callback(referenceHolder.gameObject, obj);
            });
        }
        else
        {
            callback(null, null);
        }
    }

    //PRIVATE

    private string GetRewardAssetName(Reward.Type rewardType, int rewardId, RewardAsset.VariantType variantType, SizeVarientSprite.Size sizeVariant)
    {
        // The channel is Resource unless the reward is energy. A resource or energy id with no
        // case leaves asset null, so that part is dropped from the key.
        string asset = null;
        AssetChannel channel = AssetChannel.Resource;
        switch (rewardType)
        {
            case Reward.Type.JEWEL:
                asset = "Jewel";
                break;
            case Reward.Type.RESOURCE:
                switch ((ResourceType)rewardId)
                {
                    case ResourceType.GOLD:
                        asset = "Gold";
                        break;
                    case ResourceType.FOOD:
                        asset = "Food";
                        break;
                    case ResourceType.STONE:
                        asset = "Ore";
                        break;
                    case ResourceType.EVENT:
                        asset = "Event";
                        break;
                    default:
                        break;
                }
                break;
            case Reward.Type.USER_ENERGY:
                switch ((EnergyType)rewardId)
                {
                    case EnergyType.PVE:
                        asset = "Pve";
                        break;
                    default:
                        break;
                }
                // The suffix is added even when no energy name matched: null plus "_Energy" gives
                // "_Energy" in C#.
                asset += "_Energy";
                channel = AssetChannel.Energy;
                break;
            default:
                break;
        }

        // The variant and size enums are turned into strings by their helpers. Any that come back
        // null are skipped by the string overload.
        return GetAssetName(channel, asset, RewardAsset.GetAssetVariantType(variantType), SizeVarientSprite.GetAssetSizeVariant(sizeVariant));
    }

    /// <summary>
    /// Synchronous counterpart of the async reward path. It loads only the name GetRewardAssetName
    /// gives, with no per-type dispatch.
    /// </summary>
    private Sprite GetRewardAsset(object caller, Reward.Type rewardType, int rewardId, RewardAsset.VariantType variantType, SizeVarientSprite.Size sizeVariant)
    {
        string assetName = GetRewardAssetName(rewardType, rewardId, variantType, sizeVariant);
        return base.GetAsset<Sprite>(caller, assetName);
    }

    #region Assetbundle Logging

    /// <summary>
    /// Each logging hook passes the bundle or asset name to CrashlyticsHelper.SetKeyValue under a
    /// fixed key, so each call overwrites the previous value.
    /// </summary>
    protected override void OnAssetBundleLoaded(string bundleName, AssetBundle bundle)
    {
        CrashlyticsHelper.SetKeyValue("LastBundleLoaded", bundleName);
    }

    protected override void OnAssetBundleUnloaded(string bundleName)
    {
        CrashlyticsHelper.SetKeyValue("LastBundleUnloaded", bundleName);
    }

    protected override void OnBeforeAssetLoaded(string assetName)
    {
        CrashlyticsHelper.SetKeyValue("LastAssetStartedLoading", assetName);
    }

    protected override void OnAssetLoaded(string assetName, Object asset)
    {
        CrashlyticsHelper.SetKeyValue("LastAssetLoaded", assetName);
    }
    #endregion

    /// <summary>
    /// Subclasses AssetMapper only to add theme lookup to bundle resolution.
    /// </summary>
    private class KrakenAssetMapper : AssetMapper
    {

        public KrakenAssetMapper(BaseAssetConfig assetConfig, AssetLoader assetLoader)
            :base(assetConfig, assetLoader)
        {

        }
        
        /// <summary>
        /// When a bundleTheme is set, it is inserted right after the first ']'. Example: theme
        /// "Winter" and "[Troop]_Archer" give "[Troop]Winter_Archer". IndexOf returns -1 when there
        /// is no ']', and index &lt;= 0 then inserts at the start.
        /// </summary>
        public override string FindBundleName(ref string assetName)
        {
            string bundleName = null;

            if (ConfigStore.Instance != null && !string.IsNullOrEmpty(ConfigStore.Instance.GameConfig.val.bundleTheme))
            {
                int index = assetName.IndexOf(']');
                string themedAssetName = assetName.Insert(index <= 0 ? 0 : index + 1, ConfigStore.Instance.GameConfig.val.bundleTheme);
                bundleName = base.FindBundleName(ref themedAssetName);
                // The ref name is replaced only when the themed key has a bundle, so the caller
                // loads the themed asset. Otherwise the plain name is tried unchanged.
                if (bundleName != null)
                {
                    assetName = themedAssetName;
                }
            }

            if (bundleName == null)
            {
                bundleName = base.FindBundleName(ref assetName);
            }
            return bundleName;
        }
    }

    private class ManagedAssetReference : MonoBehaviour
    {
        /// <summary>
        /// Runs when the holder is destroyed, either with its parent instance or directly, and
        /// frees every asset queried with this component as the caller.
        /// </summary>
        private void OnDestroy()
        {
            Instance.ClearQueriedAssets(this);
        }
    }
}
