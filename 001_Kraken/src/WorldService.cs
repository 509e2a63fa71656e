/*
 * Gathers static helpers for the world map. Rule checks read RealmStore's current map and user
 * state to decide about shielding, teleporting, marching, biomes and reinforcements. User actions
 * check their preconditions and build the request as an Action. That Action either runs directly
 * or goes to a confirmation or cost modal, so it only runs when the player agrees. An activity
 * indicator starts on the requesting controller before each request: the scout and teleport
 * handlers stop it themselves, while the other calls pass on the callbacks they were given.
 * GetRelevantSegmentIds collects the map segments that matter for the current view, the user city
 * and user activities.
 */
using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WorldService : AbstractPointsService
{
    private static readonly LocalizedString SCOUT_CONFIRMATION_NORMAL = (LocalizedString) "Would you like to scout the target at a cost relative to Townhall level difference?";
    /// <summary>
    /// The scout cost modal shows this text instead of the normal one while IsUserShielded is true.
    /// </summary>
    private static readonly LocalizedString SCOUT_CONFIRMATION_SHIELD = (LocalizedString) "Scouting this target will break your shield!\n\nAre you sure you want to continue?";
    private static readonly LocalizedString RECALL_CONFIRMATION_NORMAL = (LocalizedString) "Would you like to recall your march?";
    /// <summary>
    /// {0} takes the formatted speedup bonus from SpeedupUserMarchCall.
    /// </summary>
    private static readonly LocalizedString SPEEDUP_CONFIRMATION_NORMAL = (LocalizedString) "Would you like to speedup your march? This will increase your march speed by {0}.";
    private static readonly LocalizedString SHIELD_CONFIRMATION_REPLACE = (LocalizedString) "Applying a new shield will replace the existing one. Continue?";
    private static readonly LocalizedString TELEPORT_ERROR_ACTIVE_MARCH = (LocalizedString) "Cannot teleport while having active marches outside of your city. Recall first.";
    private static readonly LocalizedString TELEPORT_CONFIRMATION_SHIELD_CURRENT = (LocalizedString) "The shield on your city will be removed when teleporting. Continue?";
    private static readonly LocalizedString TELEPORT_CONFIRMATION_SHIELD_TARGET = (LocalizedString) "Your city cannot be shielded while on this island! Continue?";
    private static readonly LocalizedString TELEPORT_CONFIRMATION_SHIELD_BOTH = (LocalizedString) "Shields do not work on this island and existing shield will be removed! Continue?";
    private static readonly LocalizedString TELEPORT_CONFIRMATION_REINFORCEMENT = (LocalizedString) "All your reinforcements currently at your city will be returned. Continue?";

    public static bool CanShield(RealmCoordinate coordinate)
    {
        return WorldService.CanShield(coordinate.x, coordinate.y);
    }

    /// <summary>
    /// Reads the zone of the tile at (x, y) on the current world map.
    /// </summary>
    public static bool CanShield(int x, int y)
    {
        return Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(x, y).tileType.zone.canShield;
    }

    public static bool CanTeleport(RealmCoordinate coordinate)
    {
        return WorldService.CanTeleport(coordinate.x, coordinate.y);
    }

    /// <summary>
    /// Teleporting needs five things: the target and the user city both lie on known islands, the
    /// target island is the city's own or listed in its destinations, the target tile is
    /// teleportable, and its zone allows teleporting. Without a city site the result is false.
    /// </summary>
    public static bool CanTeleport(int x, int y)
    {
        Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
        RealmMapIsland? targetIslandOrNull = Singleton<RealmStore>.Instance.currentWorldMap.GetIsland(x, y);
        RealmMapTileData targetTileData = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(x, y);
        RealmMapIsland? cityIslandOrNull;
        if (userCitySite == null)
        {
            // With no city there is no island, so teleportable stays false.
            cityIslandOrNull = new RealmMapIsland?();
        }
        else
        {
            cityIslandOrNull = Singleton<RealmStore>.Instance.currentWorldMap.GetIsland(userCitySite.x, userCitySite.y);
        }
        bool teleportable = false;
        if (targetIslandOrNull.HasValue && cityIslandOrNull.HasValue)
        {
            RealmMapIsland targetIsland = targetIslandOrNull.Value;
            RealmMapIsland cityIsland = cityIslandOrNull.Value;
            if (targetIsland.id == cityIsland.id || cityIsland.destinations.ContainsKey(targetIsland.id))
                teleportable = targetTileData.teleportable;
        }
        RealmMapTileData tileData = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(x, y);
        if (teleportable)
            return tileData.tileType.zone.canTeleport;
        return false;
    }

    public static bool CanMarch(RealmCoordinate coordinate, MarchType marchType)
    {
        return WorldService.CanMarch(coordinate.x, coordinate.y, marchType);
    }

    /// <summary>
    /// A target on the same island allows every march type. Across islands, destinations maps a
    /// reachable island id to its allowed march type values, where 0 allows any type: {0} allows
    /// all types, while {3} allows only the type whose value is 3. Unknown islands, or no city
    /// site, give false.
    /// </summary>
    public static bool CanMarch(int x, int y, MarchType marchType)
    {
        Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
        if (userCitySite != null)
        {
            RealmMapIsland? targetIslandOrNull = Singleton<RealmStore>.Instance.currentWorldMap.GetIsland(x, y);
            RealmMapIsland? cityIslandOrNull = Singleton<RealmStore>.Instance.currentWorldMap.GetIsland(userCitySite.x, userCitySite.y);
            if (targetIslandOrNull.HasValue && cityIslandOrNull.HasValue)
            {
                RealmMapIsland targetIsland = targetIslandOrNull.Value;
                RealmMapIsland cityIsland = cityIslandOrNull.Value;
                if (targetIsland.id == cityIsland.id)
                    return true;
                if (!cityIsland.destinations.ContainsKey(targetIsland.id))
                    return false;
                IEnumerable<int> allowedMarchTypes = cityIsland.destinations[targetIsland.id];
                return allowedMarchTypes.Contains(0) || allowedMarchTypes.Contains((int) marchType);
            }
        }
        return false;
    }

    public static string GetBiomeName(RealmCoordinate coordiante)
    {
        return WorldService.GetBiomeName(coordiante.x, coordiante.y);
    }

    public static string GetBiomeName(int x, int y)
    {
        // Uses baseTileType rather than tileType, unlike the zone checks above.
        return Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(x, y).baseTileType.name;
    }

    public static string GetBiomeName(int biomeId)
    {
        return Singleton<RealmStore>.Instance.CurrentWorld.GetBiomeName(biomeId);
    }

    public static int GetBiomeId(RealmCoordinate coordinate)
    {
        return WorldService.GetBiomeId(coordinate.x, coordinate.y);
    }

    /// <summary>
    /// Goes through the name: the tile's base tile type name is mapped to an id by the current
    /// world.
    /// </summary>
    public static int GetBiomeId(int x, int y)
    {
        return Singleton<RealmStore>.Instance.CurrentWorld.GetBiomeId(WorldService.GetBiomeName(x, y));
    }

    /// <summary>
    /// False without a city site; otherwise the zone rule at the city's coordinate.
    /// </summary>
    public static bool CanUserShield
    {
        get
        {
            Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
            if (userCitySite == null)
                return false;
            return WorldService.CanShield(userCitySite.Coordinate);
        }
    }

    /// <summary>
    /// True when any user city has a shield expiry time later than the current server time, or else
    /// its site object reports isShielded. The loop stops at the first shielded city.
    /// </summary>
    public static bool IsUserShielded
    {
        get
        {
            bool shielded = false;
            DateTime dateTime = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            foreach (UserCity userCity in Singleton<RealmStore>.Instance.userCities.Values)
            {
                if (BaseUtility.TimestampToDateTime((double) userCity.shieldExpiryTime) > dateTime)
                {
                    shielded = true;
                }
                else
                {
                    int type = ObjectType.SITE;
                    int objectId = userCity.siteObjectId;
                    // The site is found by a key built from the SITE object type and the city's
                    // siteObjectId. A missing site counts as unshielded.
                    RealmKey objectKey = RealmObject.GetObjectKey(type, objectId);
                    Site citySite = Singleton<RealmStore>.Instance.sites.GetValueOrNull<RealmKey, Site>(objectKey);
                    if (citySite != null && citySite.isShielded)
                        shielded = true;
                }
                if (shielded)
                    break;
            }
            return shielded;
        }
    }

    /// <summary>
    /// True if any user march is a teleporting march.
    /// </summary>
    public static bool IsUserTeleporting
    {
        get
        {
            bool teleporting = false;
            foreach (March march in Singleton<RealmStore>.Instance.userMarches.Values)
            {
                if (march.isTeleportingMarch)
                    teleporting = true;
            }
            return teleporting;
        }
    }

    /// <summary>
    /// True when the city site's accumulated reinforcement size is non-zero; false without a city
    /// site.
    /// </summary>
    public static bool IsUserReinforced()
    {
        bool reinforced = false;
        Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
        if (userCitySite != null)
            reinforced = (long) userCitySite.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE) != 0L;
        return reinforced;
    }

    /// <summary>
    /// The camera only follows when the MARCH_SLOTS attribute, truncated to an int, is 1 or less.
    /// With more slots, or with no realm camera controller, nothing happens and false is returned.
    /// </summary>
    public static bool FollowUserMarchConditionally(March march)
    {
        bool following = false;
        if ((int) Singleton<AttributeStore>.Instance.Query(AttributeType.MARCH_SLOTS, 0.0f, AttributeContext.NONE, AttributeTarget.GENERAL, AttributeModifier.ALL, null, null, true, true, true) <= 1)
        {
            RealmCameraController realmCameraController = SingletonBehaviour<NavigationController>.Instance.realmCameraController;
            if (realmCameraController != null)
            {
                realmCameraController.FollowMarch(march, RealmHelper.OBJECT_ONSCREEN_OFFSET);
                following = true;
            }
        }
        return following;
    }

    public static void SendUserScoutingMarchCall(GameObject requestingController, Site site, bool confirmCost = false)
    {
        // Stops silently in three cases: the site is null, the unfolding service shows its
        // missing-march modal, or the scout level or pre-march checks fail. The null check comes
        // first, so site.siteType is never read on null.
        if (site == null || UnfoldingService.ShowMissingMarchUnfoldingModal(new MarchType?(MarchType.USER_SCOUTING), new SiteType?(site.siteType), new ActivityType?()) || !(KrakenUtility.CheckScoutLevel() && KrakenUtility.PreMarchCheck()))
            return;
        Action actionIfOk = () => WorldService.SendScoutCall(requestingController, site);
        // With confirmCost, the player sees the gold scout cost from ConfigStore, with a text that
        // warns when a shield is up. Without it, only a shielded user is asked to confirm;
        // otherwise the scout goes out at once.
        if (confirmCost)
            KrakenScreenController.Instance.ShowCostConfirmationModal((string) new LocalizedString("Scout Enemy?"), (string) (!WorldService.IsUserShielded ? WorldService.SCOUT_CONFIRMATION_NORMAL : WorldService.SCOUT_CONFIRMATION_SHIELD), ExtendedResourceType.GOLD, Singleton<ConfigStore>.Instance.GetScoutCost(site), ActionCostButtonController.Action.SCOUT, actionIfOk, null);
        else if (WorldService.IsUserShielded)
            KrakenUtility.ConfirmIfShielded((string) new LocalizedString("Scout"), actionIfOk);
        else
            actionIfOk();
    }

    private static void SendScoutCall(GameObject requestingController, Site site)
    {
        // The success handler stops the indicator, closes open screens and follows the new march
        // when the packet carries one. Failures use the default handler for this controller.
        ActivityIndicatorController.StartActivityIndicator(requestingController, true);
        WorldManager.SendUserScoutingMarch(site.objectType, site.objectId, site.x, site.y, marchPacket =>
        {
            ActivityIndicatorController.StopActivityIndicator(requestingController);
            KrakenScreenController.Instance.HideAll();
            March requestMarch = marchPacket.RequestMarch;
            if (requestMarch == null)
                return;
            WorldService.FollowUserMarchConditionally(requestMarch);
        }, KrakenUtility.GetDefaultFailureCallback(requestingController, null, null, false), false);
    }

    public static void RecallUserMarchCall(GameObject requestingController, March march, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null)
    {
        if (march == null)
            return;
        // The request is wrapped in doAction so it can run directly or after confirmation; the
        // indicator only starts when the request really runs.
        Action doAction = () =>
        {
            ActivityIndicatorController.StartActivityIndicator(requestingController, true);
            WorldManager.RecallUserMarch(march.objectType, march.objectId, success, failure, true);
        };
        int recallPointCost = Singleton<ConfigStore>.Instance.GameConfig.val.pricing.recallPointCost;
        // A recall is free when the march type is listed in freeDestinationRecalls and the march
        // has already arrived by server time. Otherwise the account at index 2 must cover
        // recallPointCost. When it falls short, the player is sent to the jewel store for that
        // amount; otherwise a jewel cost confirmation is shown.
        if (Singleton<ConfigStore>.Instance.GameConfig.val.pricing.freeDestinationRecalls.Contains(march.marchType) && Singleton<TimeSyncStore>.Instance.CurrentServerTime >= march.ArrivalDateTime)
            doAction();
        else if (Singleton<BankStore>.Instance.bankAccountAmounts[2] < recallPointCost)
            StoreService.JewelStoreLink(recallPointCost);
        else
            KrakenScreenController.Instance.ShowCostConfirmationModal((string) new LocalizedString("Recall March?"), (string) WorldService.RECALL_CONFIRMATION_NORMAL, ExtendedResourceType.JEWEL, recallPointCost, ActionCostButtonController.Action.RECALL, doAction, null);
    }

    public static void RecallUserMarchCall(GameObject requestingController, March march)
    {
        WorldService.RecallUserMarchCall(requestingController, march, KrakenUtility.GetDefaultSuccessCallback(requestingController, null, null), KrakenUtility.GetDefaultFailureCallback(requestingController, null, null, false));
    }

    public static void SpeedupUserMarchCall(GameObject requestingController, March march, RemoteSuccessCallback<UserMarchPacket> success, RemoteFailureCallback<JObject> failure = null)
    {
        if (march == null)
            return;
        // A null failure becomes the default failure callback, built without a controller.
        if (failure == null)
            failure = KrakenUtility.GetDefaultFailureCallback(null, null, null, true);
        // The bonus is stored relative to AttributeUtility.DATA_PERCENTAGE_BASE, and dividing
        // gives the fraction for the text. For example, a bonus of a quarter of that base becomes
        // 0.25 before percentage formatting.
        int marchSpeedSpeedBonus = Singleton<ConfigStore>.Instance.GameConfig.val.pricing.marchSpeedupSpeedBonus;
        int speedupCost = march.speedupCost;
        // Same affordability check as a recall, against the march's own speedupCost.
        if (Singleton<BankStore>.Instance.bankAccountAmounts[2] < speedupCost)
            StoreService.JewelStoreLink(speedupCost);
        else
            KrakenScreenController.Instance.ShowCostConfirmationModal((string) new LocalizedString("Speed Up March?"), string.Format((string) WorldService.SPEEDUP_CONFIRMATION_NORMAL, KrakenUtility.FormatPercentage((float) marchSpeedSpeedBonus / AttributeUtility.DATA_PERCENTAGE_BASE, 2, 2)), ExtendedResourceType.JEWEL, speedupCost, ActionCostButtonController.Action.SPEEDUP, () =>
           {
               // Runs only after the player confirms; the purchase goes through PointsManager
               // rather than WorldManager.
               ActivityIndicatorController.StartActivityIndicator(requestingController, true);
               PointsManager.BuyMarchSpeedup(march.objectType, march.objectId, success, failure, true);
           });
    }

    public static void SpeedupUserMarchCall(GameObject requestingController, March march)
    {
        WorldService.SpeedupUserMarchCall(requestingController, march, KrakenUtility.GetDefaultSuccessCallback<UserMarchPacket>(requestingController, null, null), KrakenUtility.GetDefaultFailureCallback(requestingController, null, null, false));
    }

    public static void SendbackOtherUserMarchCall(GameObject requestingController, March march)
    {
        if (march == null)
            return;
        ActivityIndicatorController.StartActivityIndicator(requestingController, true);
        WorldManager.SendbackOtherUserMarch(march.objectType, march.objectId, KrakenUtility.GetDefaultSuccessCallback(requestingController, null, null), KrakenUtility.GetDefaultFailureCallback(requestingController, null, null, false), true);
    }

    public static void ApplyShieldCall(GameObject requestingController, int counterUnitId, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null)
    {
        // Shielding depends on the zone of the city's current tile. Without a city site, canShield
        // stays false and the Cannot Shield alert is shown.
        bool canShield = false;
        Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
        if (userCitySite != null)
            canShield = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(userCitySite.x, userCitySite.y).tileType.zone.canShield;
        if (canShield)
        {
            Action doAction = () =>
            {
                ActivityIndicatorController.StartActivityIndicator(requestingController, true);
                // The current expiry, or 0 when there is no UserCity, is sent with the spell as
                // shield_expiry_time.
                int shieldExpiryTime = 0;
                UserCity userCity = Singleton<RealmStore>.Instance.UserCity;
                if (userCity != null)
                    shieldExpiryTime = userCity.shieldExpiryTime;
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["shield_expiry_time"] = shieldExpiryTime;
                // This wrapper calls the given success callback first and then plays the shield
                // sound.
                WorldManager.ApplyInstantSpell(counterUnitId, userCitySite.x, userCitySite.y, data, responseData =>
                {
                    success(responseData);
                    AudioController.Instance.PlayInterfaceInventoryShieldUsed();
                }, failure, false);
            };
            // An active shield brings up a replace confirmation before doAction; otherwise the
            // shield applies at once.
            if (WorldService.IsUserShielded)
                KrakenScreenController.Instance.ShowConfirmationModal((string) new LocalizedString("Existing Shield"), (string) WorldService.SHIELD_CONFIRMATION_REPLACE, null, doAction, null, null, null, new ExtendedResourceType?(), new int?());
            else
                doAction();
        }
        else
            KrakenScreenController.Instance.ShowAlertModal((string) new LocalizedString("Cannot Shield"), (string) new LocalizedString("Shields do not work on this island!"), null, null, null);
    }

    public static void ApplyShieldCall(GameObject requestingController, int counterUnitId)
    {
        WorldService.ApplyShieldCall(requestingController, counterUnitId, KrakenUtility.GetDefaultSuccessCallback(requestingController, null, null), KrakenUtility.GetDefaultFailureCallback(requestingController, null, null, false));
    }

    private static void Teleport(GameObject requestingController, int x, int y)
    {
        // Sent as a casting march towards (x, y) with fixed arguments. On success the indicator
        // stops, screens close and the camera may follow the march; on failure an alert shows the
        // server's message.
        ActivityIndicatorController.StartActivityIndicator(requestingController, true);
        WorldManager.SendUserCastingMarch(x, y, 1901000001, 1, marchPacket =>
        {
            ActivityIndicatorController.StopActivityIndicator(requestingController);
            KrakenScreenController.Instance.HideAll();
            March requestMarch = marchPacket.RequestMarch;
            if (requestMarch == null)
                return;
            WorldService.FollowUserMarchConditionally(requestMarch);
        }, KrakenUtility.GetDefaultFailureCallback(requestingController, (data, message) => KrakenScreenController.Instance.ShowAlertModal((string) new LocalizedString("Ooops"), string.Format((string) new LocalizedString("Error when initiating teleport. {0}"), message), null, null, null), null, true), false);
    }

    public static void TeleportCall(GameObject requestingController, int x, int y)
    {
        World currentWorld = Singleton<RealmStore>.Instance.CurrentWorld;
        // Valid coordinates run from 0 to width-1 and from 0 to height-1. With a width of 500, x =
        // 500 is rejected with an Invalid Coordinate alert.
        if (x < 0 || x >= currentWorld.width || (y < 0 || y >= currentWorld.height))
            KrakenScreenController.Instance.ShowAlertModal((string) new LocalizedString("Invalid Coordinate"), string.Format((string) new LocalizedString("Cannot teleport to {0}"), RealmCoordinate.ToString(x, y)), null, null, null);
        else if (Singleton<RealmStore>.Instance.userMarches.Count > 0)
        {
            // Any user march, of any kind, blocks teleporting until it is recalled.
            KrakenScreenController.Instance.ShowAlertModal((string) new LocalizedString("Cannot Teleport"), (string) WorldService.TELEPORT_ERROR_ACTIVE_MARCH, null, null, null);
        }
        else
        {
            // Every warning flag is computed before any modal opens, so the choices below use the
            // state at the moment of the call.
            bool reinforcementWarning = WorldService.IsUserReinforced();
            RealmMapTileTypeData tileType = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(x, y).tileType;
            bool currentCanShield = false;
            Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
            if (userCitySite != null)
                currentCanShield = Singleton<RealmStore>.Instance.currentWorldMap.GetTileData(userCitySite.x, userCitySite.y).tileType.zone.canShield;
            // Warns when leaving a tile whose zone allows shields for one whose zone does not. &
            // evaluates both sides but gives the same result as &&.
            bool shieldTargetWarning = !tileType.zone.canShield & currentCanShield;
            bool shieldCurrentWarning = WorldService.IsUserShielded;
            Action teleport = () => WorldService.Teleport(requestingController, x, y);
            Action actionIfOk = () =>
            {
                string msg = null;
                // Choosing the message: shielded and moving to a no-shield zone gives the combined
                // text; only shielded gives the current-shield text; only the target warning gives
                // the target text. With neither, the teleport runs without a prompt.
                if (shieldCurrentWarning && shieldTargetWarning)
                    msg = (string) WorldService.TELEPORT_CONFIRMATION_SHIELD_BOTH;
                else if (shieldCurrentWarning)
                    msg = (string) WorldService.TELEPORT_CONFIRMATION_SHIELD_CURRENT;
                else if (shieldTargetWarning)
                    msg = (string) WorldService.TELEPORT_CONFIRMATION_SHIELD_TARGET;
                if (string.IsNullOrEmpty(msg))
                    teleport();
                else
                    KrakenScreenController.Instance.ShowConfirmationModal((string) new LocalizedString("Warning"), msg, null, teleport, null, null, null, new ExtendedResourceType?(), new int?());
            };
            // The reinforcement confirmation comes first, and confirming it leads into the shield
            // checks, so a player may see two modals in a row.
            if (reinforcementWarning)
                KrakenScreenController.Instance.ShowConfirmationModal((string) new LocalizedString("Reinforcers..."), (string) new LocalizedString("All your reinforcements currently at your city will be returned. Continue?"), null, actionIfOk, null, null, null, new ExtendedResourceType?(), new int?());
            else
                actionIfOk();
        }
    }

    public static void TeleportCall(GameObject requestingController, RealmCoordinate coordinate)
    {
        WorldService.TeleportCall(requestingController, coordinate.x, coordinate.y);
    }

    /// <summary>
    /// Returns a set, so a segment found by several sources appears once.
    /// </summary>
    public static HashSet<int> GetRelevantSegmentIds(bool alwaysIncludeUserCity)
    {
        HashSet<int> segmentIds = new HashSet<int>();
        World currentWorld = Singleton<RealmStore>.Instance.CurrentWorld;
        // Unity's overloaded comparison treats a destroyed NavigationController as null, so realm
        // view is only assumed for a live controller.
        bool inRealmView = (UnityEngine.Object) SingletonBehaviour<NavigationController>.Instance != (UnityEngine.Object) null && SingletonBehaviour<NavigationController>.Instance.inRealmView;
        if (inRealmView)
        {
            RealmRange currentRange = SingletonBehaviour<NavigationController>.Instance.realmCameraController.currentRange;
            // An invalid camera range adds no segments, even in realm view.
            if (currentRange.IsValid)
                segmentIds.UnionWith(currentWorld.GetSegmentIds(currentRange.Left, currentRange.Bottom, currentRange.Right, currentRange.Top));
        }
        // Outside realm view the user city area is always used; inside it, only when
        // alwaysIncludeUserCity is set.
        if (!inRealmView || alwaysIncludeUserCity)
        {
            Site userCitySite = Singleton<RealmStore>.Instance.UserCitySite;
            if (userCitySite != null)
            {
                // halfWidth is half a segment less one. With segmentSize 20 it is 9, so a city at
                // (100, 50) covers x 91 to 109 and y 41 to 59.
                int halfWidth = Singleton<RealmStore>.Instance.CurrentWorld.segmentSize / 2 - 1;
                RealmRange realmRange = new RealmRange();
                realmRange.Left = userCitySite.x - halfWidth;
                realmRange.Right = userCitySite.x + halfWidth;
                realmRange.Bottom = userCitySite.y - halfWidth;
                realmRange.Top = userCitySite.y + halfWidth;
                segmentIds.UnionWith(currentWorld.GetSegmentIds(realmRange.Left, realmRange.Bottom, realmRange.Right, realmRange.Top));
            }
        }
        using (Dictionary<RealmKey, Activity>.Enumerator enumerator = Singleton<RealmStore>.Instance.userActivities.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                Activity activity = enumerator.Current.Value;
                // Each user activity adds the segment holding its position, whether or not that
                // segment is in view.
                int segmentId = currentWorld.GetSegmentId(activity.x, activity.y, true);
                segmentIds.Add(segmentId);
            }
        }
        return segmentIds;
    }
}
