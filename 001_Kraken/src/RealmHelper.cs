/*
 * Collects static helpers for laying out the realm map and its combat characters. Sorting orders
 * are computed once, on first use, into bands placed end to end starting at -32768, and every
 * getter first makes sure the bands exist. The position helpers place dragons and troops around
 * tile landmarks: CalculateCharacterAngles spreads a group over a fan of angles, and
 * CalculateCharacterPosition turns one angle into a point. The remaining helpers build character
 * controllers, decide whether a combat activity at a site is current or next, order troops, and
 * classify an owner as clan or enemy.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Extension;
using UnityEngine;

public class RealmHelper {
    /// <summary>
    /// Cached on the first read from the screen height at that moment, so a later resize does not
    /// change it. For a screen 1080 pixels high the offset is (0, -180).
    /// </summary>
    private static Vector2? _realmObjectOffset;
    
    public static Vector2 OBJECT_ONSCREEN_OFFSET {
        get {
            if (!_realmObjectOffset.HasValue) {
                _realmObjectOffset = new Vector2(0, -Screen.height / 6f);
            }
            return _realmObjectOffset.Value;
        }
    }

    public readonly static int BASE_SORTING_ORDER = -32768;

    private static bool sortOrdersCalculated = false;

    private static int terrainSortingOrder;
    private static int terrainElevationSortingOrder;
    private static int decalSortingOrder;
    private static int propSortingOrder;
    private static int indicatorSortingOrder;
    private static int objectBaseSortingOrder;
    private static int siteSortingOrder;
    private static int marchSortingOrder;
    private static int activitySortingOrder;
    
    /// <summary>
    /// Each band gets one slot more than its group size, so offsets from 0 up to the size fit. With
    /// a largest biome value of 5: terrain starts at -32768, elevation at -32762, decals at -32756,
    /// props at -32740, indicators at -32724, object bases at -32713, sites at -32702, marches at
    /// -32691 and activities at -32680.
    /// </summary>
    private static void CalculateSortingOrders() {
        if (!sortOrdersCalculated) {
            // Band widths scale with the largest biome value, so adding a biome moves every later
            // band up.
            int biomeEnumCount = RealmMapBiomeExtensions.GetLargestEnumValue();
            
            int terrainSortingGroupCount = biomeEnumCount;
            int terrainElevationSortingGroupCount = biomeEnumCount;
            int decalSortingGroupSize = biomeEnumCount * 3;
            int propSortingGroupSize = biomeEnumCount * 3;
            int indicatorSortingGroupSize = 10;
            int objectBaseSortingGroupSize = 10;
            int siteOrObjectSortingGroupSize = 10;
            int marchSortingGroupSize = 10;

            terrainSortingOrder = BASE_SORTING_ORDER;
            terrainElevationSortingOrder = terrainSortingOrder + terrainSortingGroupCount + 1;
            decalSortingOrder = terrainElevationSortingOrder + terrainElevationSortingGroupCount + 1;
            propSortingOrder = decalSortingOrder + decalSortingGroupSize + 1;
            indicatorSortingOrder = propSortingOrder + propSortingGroupSize + 1;
            objectBaseSortingOrder = indicatorSortingOrder + indicatorSortingGroupSize + 1;

            siteSortingOrder = objectBaseSortingOrder + objectBaseSortingGroupSize + 1;
            marchSortingOrder = siteSortingOrder + siteOrObjectSortingGroupSize + 1;
            activitySortingOrder = marchSortingOrder + marchSortingGroupSize + 1;

            // Set last so that later calls reuse the stored starts instead of recomputing them.
            sortOrdersCalculated = true;
        }
    }

    public static int GetTerrainSortingOrder(RealmMapBiome biome) {
        CalculateSortingOrders();
        // Biome values from 0 up to the largest fit inside the band's count-plus-one slots.
        return terrainSortingOrder + (int)biome;
    }
    
    public static int GetTerrainElevationSortingOrder(RealmMapBiome biome) {
        CalculateSortingOrders();
        return terrainElevationSortingOrder + (int)biome;
    }
    
    public static int GetDecalSortingOrder(RealmLayoutElement[] elements, int index) {
        CalculateSortingOrders();
        int extraSortOrder = 1 + elements[index].sortOrderAdjustment;
        int biome = (int)elements[index].biome;
        // The adjustment multiplies the biome value rather than adding to it. Biome 3 gives offset
        // 3 with adjustment 0 and offset 9 with adjustment 2, while biome 0 always lands on the
        // band start. Adjustments from 0 to 2 keep the offset inside the band's biome-times-three
        // size.
        return decalSortingOrder + extraSortOrder * biome;
    }

    public static int GetPropSortingOrder(RealmLayoutElement[] elements, int index) {
        CalculateSortingOrders();
        int extraSortOrder = 1 + elements[index].sortOrderAdjustment;
        int biome = (int)elements[index].biome;
        // Uses the same formula as decals, applied to the prop band.
        return propSortingOrder + extraSortOrder * biome;
    }
    
    public static int GetIndicatorSortingOrder() {
        CalculateSortingOrders();
        return indicatorSortingOrder;
    }

    public static int GetObjectBaseSortingOrder() {
        CalculateSortingOrders();
        return objectBaseSortingOrder;
    }

    public static int GetSiteSortingOrder() {
        CalculateSortingOrders();
        return siteSortingOrder;
    }
    
    public static int GetMarchSortingOrder() {
        CalculateSortingOrders();
        return marchSortingOrder;
    }

    public static int GetActivitySortingOrder() {
        CalculateSortingOrders();
        return activitySortingOrder;
    }

    public readonly static int CHARACTER_COUNT = 3;
    public readonly static float CHARACTER_TOTAL_ANGLE = 120f;
    public readonly static float[] CHARACTER_NUMBER_THRESHOLDS = new float[] {
        0.000f,
        0.500f,
        0.750f
    };

    /// <summary>
    /// Both distances are fractions of the tile size. CalculateCharacterPosition uses the frontline
    /// value as its base distance.
    /// </summary>
    public readonly static float FRONTLINE_SPAWN_DISTANCE = RealmLayoutTileController.TILE_SIZE * 0.15f;
    public readonly static float BACKLINE_SPAWN_DISTANCE = RealmLayoutTileController.TILE_SIZE * 0.10f;

    public readonly static float MARCH_DRAGON_DISTANCE_MULTIPLIER = 1.4f;
    public readonly static float PVE_CHARACTER_DISTANCE_MULTIPLIER = 1.4f;
    public readonly static float GATHERING_TROOP_DISTANCE_MULTIPLIER = 1.4f;
    public readonly static float GATHERING_DRAGON_DISTANCE_MULTIPLIER = 2.7f;
    
    /// <summary>
    /// Three slots: 0.3 tile to the left of the lower center, 0.3 tile to the right, and the center
    /// itself. The defensive set mirrors this on the upper center with right listed first, so the
    /// same index falls on opposite sides horizontally.
    /// </summary>
    public readonly static Vector2[] OFFENSIVE_DRAGON_POSITIONS = new Vector2[] {
        RealmLayoutTileController.TILE_LOWER_CENTER + Vector2.left * RealmLayoutTileController.TILE_SIZE * 0.3f,
        RealmLayoutTileController.TILE_LOWER_CENTER + Vector2.right * RealmLayoutTileController.TILE_SIZE * 0.3f,
        RealmLayoutTileController.TILE_LOWER_CENTER
    };
    public readonly static Vector2[] DEFENSIVE_DRAGON_POSITIONS = new Vector2[] {
        RealmLayoutTileController.TILE_UPPER_CENTER + Vector2.right * RealmLayoutTileController.TILE_SIZE * 0.3f,
        RealmLayoutTileController.TILE_UPPER_CENTER + Vector2.left * RealmLayoutTileController.TILE_SIZE * 0.3f,
        RealmLayoutTileController.TILE_UPPER_CENTER
    };

    public static RealmCharacterController CreateCharacter(GameObject characterParent, Transform container, DisplayedTroop troop, DisplayedHero hero, CombatSide side, Vector2 position) {
        RealmCharacterController controller = null;
        
        // A non-null hero always wins: a dragon is built and the troop argument is ignored.
        // Otherwise the troop is passed on, and troop setup needs it to be non-null.
        if (hero != null) {
            RealmDragonController dragonController = SingletonBehaviour<RealmController>.Instance.InstantiateRealmDragon();
            dragonController.Setup(characterParent, RealmCharacterType.Dragon, side, hero);
            controller = dragonController;
        } else {
            RealmTroopController troopController = SingletonBehaviour<RealmController>.Instance.InstantiateRealmTroop();
            troopController.Setup(characterParent, RealmCharacterType.Troop, side, troop);
            controller = troopController;
        }

        // Parenting keeps the world position, but the next line overwrites it, so the given
        // position is measured in the container's local space.
        controller.transform.SetParent(container, true);
        controller.transform.localPosition = position;
        
        return controller;
    }

    public static Vector2 CalculateCharacterDestinationPosition(March march, RealmCharacterController character, float angle, bool offensiveToTent) {
        Vector2 position = Vector2.zero;

        // Returning marches always head for the upper center, whatever their type.
        if (!march.returning) {
            switch (march.marchType) {
            case MarchType.USER_OFFENSIVE_STATIC:
                if (offensiveToTent) {
                    // Tent moves need targetActivityId to have a value. They use the tent's stored
                    // position and fall back to the lower center when none is recorded.
                    RealmKey key = RealmObject.GetObjectKey(RealmObjectType.ACTIVITY_TENT, march.targetActivityId.Value);
                    position = RealmStore.Instance.activityPositions.GetValueOrDefault(key, RealmLayoutTileController.TILE_LOWER_CENTER);
                } else {
                    if (character.character == RealmCharacterType.Dragon) {
                        // Dragons stand 1.4 times farther out than troops, and both sit on an arc
                        // around the bottom of the tile.
                        position = CalculateCharacterPosition(RealmLayoutTileController.TILE_BOTTOM, RealmLayoutTileController.TILE_UPPER_CENTER, angle, RealmHelper.MARCH_DRAGON_DISTANCE_MULTIPLIER, true);
                    } else {
                        position = CalculateCharacterPosition(RealmLayoutTileController.TILE_BOTTOM, RealmLayoutTileController.TILE_UPPER_CENTER, angle, 1, true);
                    }
                }
                break;
            case MarchType.USER_DEFENSIVE:
                position = RealmLayoutTileController.TILE_UPPER_CENTER;
                break;
            case MarchType.USER_GATHERING:
                if (character.character == RealmCharacterType.Dragon) {
                    position = CalculateCharacterPosition(RealmLayoutTileController.TILE_BOTTOM, RealmLayoutTileController.TILE_UPPER_CENTER, angle, RealmHelper.MARCH_DRAGON_DISTANCE_MULTIPLIER, true);
                } else {
                    // Gathering troops are placed in a straight row instead of on an arc, because
                    // onCircumference is false.
                    position = CalculateCharacterPosition(RealmLayoutTileController.TILE_BOTTOM, RealmLayoutTileController.TILE_UPPER_CENTER, angle, 1, false);
                }
                break;
            case MarchType.USER_SCOUTING:
                position = RealmLayoutTileController.TILE_TOP;
                break;
            case MarchType.USER_CASTING:
                position = RealmLayoutTileController.TILE_TOP_LEFT;
                break;
            default:
                position = RealmLayoutTileController.TILE_LOWER_CENTER;
                break;
            }
        } else {
            position = RealmLayoutTileController.TILE_UPPER_CENTER;
        }

        return position;
    }

    public static Vector2 CalculateCharacterPosition(Vector2 selfPosition, Vector2 otherPosition, float angle, float distanceMultiplier = 1, bool onCircumference = false) {
        float distance = FRONTLINE_SPAWN_DISTANCE * distanceMultiplier;
        
        // Takes the direction from self toward other and rotates it counterclockwise about Z by
        // the given angle in degrees.
        Vector2 lineVector = Quaternion.Euler(0, 0, angle) * (otherPosition - selfPosition).normalized;

        if (!onCircumference) {
            // Off the circumference, dividing by the direction's vertical part stretches tilted
            // directions so every point has the same vertical offset, which forms a straight row.
            // For example, straight up rotated by 60 degrees gives (-0.866, 0.5), so the distance
            // doubles and the point still rises by the base distance. Directions that are nearly
            // horizontal skip the division to avoid huge values.
            float normalizationFactor = Mathf.Abs(lineVector.y);
            distance = (normalizationFactor > 0.0001f) ? distance / normalizationFactor : distance;
        }

        return selfPosition + lineVector * distance;
    }
    
    public static float[] CalculateCharacterAngles(int characterTotal) {
        // A count of zero or less returns null, not an empty array.
        if (characterTotal <= 0) {
            return null;
        }

        float padding = 0;
        // A single character gets padding 0 and so angle 0. Larger groups span 120 degrees centred
        // on 0.
        if (characterTotal > 1) {
            padding = CHARACTER_TOTAL_ANGLE / (characterTotal - 1);
        }

        float[] angles = new float[characterTotal];
        float startAngle = -(characterTotal - 1) * 0.5f * padding;
        int n = angles.Length;
        for (int i = 0; i < angles.Length; i++) {
            // Even indexes walk inward from the highest angle and odd indexes from the lowest, so
            // early entries take the outer slots. For 3 characters the padding is 60 and the start
            // is -60, giving [60, -60, 0]. For 4 the result is [60, -60, 20, -20].
            int displayedOrder = (i % 2 == 0) ? n - i / 2 - 1 : i / 2;
            angles[i] = startAngle + padding * displayedOrder;
        }

        return angles;
    }
    
    public static bool IsCombatActivityCurrentOrNext(Activity activity) {
        // A missing activity counts as current.
        if (activity == null) {
            return true;
        }

        if (activity.activityType != ActivityType.COMBAT) {
            return false;
        }

        DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;

        // An activity whose end has not yet passed counts as current.
        if (activity.endTime.HasValue && activity.EndDateTime.Value >= now) {
            return true;
        }

        if (activity.scheduledTime.HasValue) {
            // A scheduled activity counts as next only if no combat activity at its site is still
            // running and none scheduled earlier than it is still upcoming. A scheduled time that
            // is already past is not rejected.
            Dictionary<RealmKey, Activity> allActivities = RealmStore.Instance.activitiesBySite.GetValueOrDefault(activity.siteKey);
            if (allActivities != null) {
                foreach (Activity a in allActivities.Values) {
                    if (a.activityType != ActivityType.COMBAT) {
                        continue;
                    }

                    if (a.endTime.HasValue && a.EndDateTime.Value >= now) {
                        return false;
                    }

                    if (a.scheduledTime.HasValue && a.ScheduledDateTime.Value >= now && a.scheduledTime.Value < activity.scheduledTime) {
                        return false;
                    }
                }
            }
            
            return true;
        }
        
        // With neither an unexpired end time nor a scheduled time, the activity is neither current
        // nor next.
        return false;
    }

    public static int CompareTroops(DisplayedTroop t1, DisplayedTroop t2) {
        if (t1 == null && t2 == null) {
            return 0;
        } else if (t1 == null) {
            return 1;
        } else if (t2 == null) {
            return -1;
        }

        // Nulls sort after all troops; the rest sort by descending id. Ids 3 and 7 compare as 1,
        // so 7 comes first.
        return -t1.troopId.CompareTo(t2.troopId);
    }
    
    public enum OwnerColorType {
        CLAN,
        ENEMY,
        OTHER,
        NONE
    }

    public static OwnerColorType GetOwnerColorType(int? ownerUserId, int? ownerGroupId, bool isPve = false) {
        OwnerColorType type = OwnerColorType.NONE;

        int? groupId = Singleton<GroupStore>.Instance.groupId;
        
        // Every branch yields CLAN or ENEMY; OTHER and NONE are never returned here. Group
        // ownership is checked before user ownership, so a group-owned object counts as an enemy
        // whenever the local player's group differs or is missing, even if the player owns it.
        if (isPve) {
            type = OwnerColorType.ENEMY;
        } else if (ownerGroupId.HasValue && groupId.HasValue && ownerGroupId.Value == groupId.Value) {
            type = OwnerColorType.CLAN;
        } else if (ownerGroupId.HasValue) {
            type = OwnerColorType.ENEMY;
        } else if (ownerUserId.HasValue && ownerUserId.GetValueOrDefault() == UserStore.Instance.gameUser.userId && ownerUserId.HasValue) {
            type = OwnerColorType.CLAN;
        } else {
            type = OwnerColorType.ENEMY;
        }

        return type;
    }
}
