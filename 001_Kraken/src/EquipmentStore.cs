using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using JALMELIO;
using JALMELIO.Extension;
using JALMELIO.Observation;
using System;

/// <summary>
/// Synchronizes the client with the current data for the player's equipment
/// and provides interface functions for manipulating that state.
/// </summary>
public class EquipmentStore : KrakenBaseStore<EquipmentStore> {

    /// <summary>
    /// Indicates the crafting status for a piece of equipment
    /// </summary>
    public enum CraftableState {
        /// <summary>
        /// The associated data is out of date and needs to be updated
        /// </summary>
        DIRTY = 0,

        /// <summary>
        /// The associated equipment is available for crafting
        /// </summary>
        CRAFTABLE = 1,

        /// <summary>
        /// The associated equipment cannot be crafted right now
        /// </summary>
        UNCRAFTABLE = 2
    }

    /// <summary>
    /// Mapping of all equipment the player owns by id
    /// </summary>
    public readonly ObservableDictionary<int, UserExperienceUnit> userEquipment;

    /// <summary>
    /// Mapping of the equipment the player owns by experience unit id
    /// </summary>
    public readonly ObservableDictionary<int, UserExperienceUnit> unitMappedUserEquipment;

    /// <summary>
    /// Mapping of active equipment crafts by the id of the equipment being crafted.
    /// </summary>
    public readonly ObservableDictionary<int, Crafting> crafts;

    /// <summary>
    /// Mapping of equipment types to the currently worn equipment for that type. If there is no equipment worn in that inventory slot, the mapping will be null.
    /// </summary>
    public readonly ObservableDictionary<ExperienceUnitSlot, UserExperienceUnit> equippedEquipment;

    /// <summary>
    /// Mapping of equipment that the player has not viewed before.
    /// </summary>
    public readonly ObservableDictionary<int, ExperienceUnit> newEquipment;

    /// <summary>
    /// Mapping of equipment that can be crafted using the player's current set of resources.
    /// </summary>
    public Dictionary<int, CraftableState> craftableEquipment;

    public EquipmentStore() {

        // Every observable is registered with the store transaction so batched changes notify
        // together.
        storeTrx.Add(userEquipment = new ObservableDictionary<int, UserExperienceUnit>());
        storeTrx.Add(unitMappedUserEquipment = new ObservableDictionary<int, UserExperienceUnit>());
        storeTrx.Add(crafts = new ObservableDictionary<int, Crafting>());
        storeTrx.Add(equippedEquipment = new ObservableDictionary<ExperienceUnitSlot, UserExperienceUnit>());
        storeTrx.Add(newEquipment = new ObservableDictionary<int, ExperienceUnit>());

        // Create an empty equipment slot on the player for every slot
        // Also the collection tabs go by the same slots, available collection screens rely on this to show up
        craftableEquipment = new Dictionary<int, CraftableState>();
        // Every slot starts with a null entry so that indexing equippedEquipment by slot does not
        // throw for a known slot.
        foreach(ExperienceUnitSlot slot in ExperienceUnit.EQUIPMENT_SLOTS) {
            equippedEquipment[slot] = null;
        }
        foreach(ExperienceUnitSlot slot in ExperienceUnit.DRAGONSTONE_SLOTS) {
            equippedEquipment[slot] = null;
        }

        // Hook update responses
        KrakenApplication.Instance.remoteClient.AddResponseHook
            <Dictionary<int, UserExperienceUnit>>(
                "user_equipment",
                this,
                OnUserEquipmentUpdate
            );
        KrakenApplication.Instance.remoteClient.AddResponseHook
            <Crafting>(
                "crafting",
                this,
                OnCraftingUpdate
            );
    }

    public void OnToastClick(ToastOverlayController<ToastType>.ToastNotification toast) {
        // The cast expects toast data to be a UserExperienceUnit, as both toasts raised in this
        // store set it.
        var unit = (UserExperienceUnit)toast.data;

        EquipmentService.EquipmentLink(unit.id);
    }

    /// <summary>
    /// Updates the store's data with a response containing user equipment data.
    /// Also checks equipment preferences, in case an equipment response is the only
    /// one that the player sees before returning to the game.
    /// </summary>
    /// <param name="userEquipmentUpdate">
    /// The system's current list of equipment, as received from the server
    /// </param>
    public void OnUserEquipmentUpdate(Dictionary<int, UserExperienceUnit> userEquipmentUpdate) {

        if(userEquipmentUpdate == null) {
            return;
        }

        // All four maps change inside one aggregated transaction so observers see a consistent
        // state after the batch.
        var trx = new AggregatedTransactional(userEquipment, unitMappedUserEquipment, equippedEquipment, newEquipment);
        var trxToken = trx.BeginTransaction();

        // Loop through each equipment piece and figure out what has changed
        foreach(var updateRec in userEquipmentUpdate) {
            // The previous unit is read before any write, since the comparisons below need the old
            // experience and location.
            var myUnit = userEquipment.GetValueOrDefault(updateRec.Key);

            // If the update has a null value for a unit, it was automatically removed on the server
            // This happens for fused or if the decided to drop the equipment
            if(updateRec.Value == null) {
                userEquipment.Remove(updateRec.Key);
                if(myUnit != null) {
                    unitMappedUserEquipment.Remove(myUnit.experienceUnitId);
                }

                // Forced, so a removed unit is marked uncraftable even if it was cached as
                // craftable.
                SetCraftableFlags(updateRec.Key, CraftableState.UNCRAFTABLE, true);

                // Remove a discovery preference, for when the item is either fused or discarded
                if(myUnit != null) {
                    PreferenceStore.Instance.ResetEquipmentDiscovery(myUnit.experienceUnitId);
                }

                // Note "In"equipmentStore
                if(myUnit != null && myUnit.location != null && equippedEquipment[myUnit.location.slot] != null && equippedEquipment[myUnit.location.slot].id == myUnit.id) {
                    equippedEquipment[myUnit.location.slot] = null;
                }
            } else {
                userEquipment[updateRec.Key] = updateRec.Value;
                unitMappedUserEquipment[updateRec.Value.experienceUnitId] = updateRec.Value;

                // Recalculate crafting when the experience changed
                if(myUnit == null || myUnit.experience != updateRec.Value.experience) {
                    // A new unit, or one that already met its required experience, forces
                    // re-evaluation; otherwise a cached CRAFTABLE result is kept.
                    SetCraftableFlags(updateRec.Key, CraftableState.DIRTY,
                        myUnit == null || !myUnit.experienceRequired.HasValue || myUnit.experience >= myUnit.experienceRequired.Value);
                }

                // Report increased experience to the user
                if(gameLoaded) {
                    // A new unit counts its whole experience as gain; for example, going from 40
                    // to 55 raises a toast with a gain of 15.
                    int experienceGain = updateRec.Value.experience - (myUnit != null ? myUnit.experience : 0);

                    if(experienceGain > 0) {
                        var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.EquipmentCollected, OnToastClick);
                        toast.data = updateRec.Value;
                        toast.arguments = new object[] {
                            experienceGain,
                        };

                        EnqueueToast(toast);
                    }
                }

                // Test if there is a new piece to discover
                var discovered = PreferenceStore.Instance.discoveredEquipmentDictionary.GetValueOrDefault(updateRec.Value.experienceUnitId);
                // A level above the last one discovered marks the piece as new; a level-up toast
                // appears only when an earlier level had been seen.
                if(discovered < updateRec.Value.level) {
                    if(discovered > 0) {
                        var toast = new ToastOverlayController<ToastType>.ToastNotification(ToastType.CraftingComplete, OnToastClick);
                        toast.data = updateRec.Value;
                        toast.arguments = new object[] {
                            updateRec.Value.level,
                            updateRec.Value.ExperienceUnit.name,
                        };

                        EnqueueToast(toast);
                    }

                    // Add it to the new equipment list
                    newEquipment[updateRec.Value.experienceUnitId] = updateRec.Value.ExperienceUnit;
                }

                // Check equipped state
                if(updateRec.Value.location != null) {
                    // Assigned before the old-slot check below, so a unit that moves between slots
                    // ends up only in its new slot.
                    equippedEquipment[updateRec.Value.location.slot] = updateRec.Value;
                }

                // Note "In"equipmentStore
                if(myUnit != null && myUnit.location != null && !myUnit.location.Equals(updateRec.Value.location) && equippedEquipment[myUnit.location.slot] != null && equippedEquipment[myUnit.location.slot].id == myUnit.id) {
                    equippedEquipment[myUnit.location.slot] = null;
                }
            }
        }

        if(trxToken) {
            trx.CommitTransaction();
        }

        // Crafts are not in the aggregated transaction, so observers are notified separately after
        // each equipment update.
        crafts.NotifyObservers();
    }

    /// <summary>
    /// Updates the store's data with a response containing current equipment crafting data.
    /// </summary>
    /// <param name="crafting">Current crafting data</param>
    public void OnCraftingUpdate(Crafting crafting) {
        ProcessCrafting(crafting);
    }

    /// <summary>
    /// Updates the store's data with a complete response from the server.
    /// </summary>
    /// <param name="gameState">The store's complete data, as received from the server</param>
    public void OnGameStateUpdate(GameState gameState) {

        // Equipment is applied first so unitMappedUserEquipment is current when stale discoveries
        // are checked below.
        OnUserEquipmentUpdate(gameState.userEquipment);
        ProcessCrafting(gameState.crafting);

        // Copy keys rather than retaining an enumerator
        var staleUnitIds = new List<int>();

        // Check for discovered pieces
        // You cannot "undiscover" a piece so removing by id is complicated
        foreach(var discovered in PreferenceStore.Instance.discoveredEquipmentDictionary) {
            if(!unitMappedUserEquipment.ContainsKey(discovered.Key)) {
                staleUnitIds.Add(discovered.Key);
            }
        }

        foreach(var unitId in staleUnitIds) {
            PreferenceStore.Instance.ResetEquipmentDiscovery(unitId);
        }
    }

    /// <summary>
    /// Handles EquipmentStore response data for crafting, updating internal state as necessary
    /// </summary>
    /// <param name="crafting">Current crafting data, or null if nothing is being crafted</param>
    private void ProcessCrafting(Crafting crafting) {

        // Update crafting
        var trx = crafts.BeginTransaction();
        // Only one craft is held at a time; a null response leaves no active craft.
        crafts.Clear();
        if(crafting != null) {
            crafts[crafting.equipmentId] = crafting;
        }

        if(trx) {
            crafts.CommitTransaction();
        }
    }

    public bool CraftingAvailable() {
        // Relies on unit ids being positive, since zero is the value returned when nothing is
        // craftable.
        return GetCraftableExperienceUnitId() > 0;
    }

    public int GetCraftableExperienceUnitId() {
        int id = 0;
        // Copies the keys because IsCraftable writes to craftableEquipment while the loop runs.
        foreach(var keyValue in craftableEquipment.Keys.ToList()) {
            if(IsCraftable(keyValue)) {
                id = keyValue;
                break;
            }
        }
        return id;
    }

    private void SetCraftableFlags(int userExperienceUnitId, CraftableState state, bool forced) {
        // The out argument below overwrites this initial value, so an id with no cached state is
        // stored as DEFAULT, which is DIRTY.
        var currentState = state;
        // idempotent iff (state == CRAFTABLE || state == UNCRAFTABLE || forced == false)
        //               || (state == DIRTY && currentState == CRAFTABLE && forced == false)
        //               || (state == DIRTY && currentState != CRAFTABLE)
        if(craftableEquipment.TryGetValue(userExperienceUnitId, out currentState)) {
            // A DIRTY request leaves a cached CRAFTABLE value alone unless forced; any other state
            // replaces the cached one.
            if(state != CraftableState.DIRTY || currentState != CraftableState.CRAFTABLE || forced) {
                currentState = state;
            }
        }
        craftableEquipment[userExperienceUnitId] = currentState;
    }

    public void DiscoverEquipment(UserExperienceUnit userUnit) {
        // Ignored unless the unit is pending as new, so repeated views do not rewrite the
        // preference.
        if(newEquipment.ContainsKey(userUnit.experienceUnitId)) {
            PreferenceStore.Instance.DiscoverEquipment(userUnit.experienceUnitId, userUnit.level);
            newEquipment.Remove(userUnit.experienceUnitId);
        }
    }

    /// <summary>
    /// Determines whether a particular case of equipment is craftable, i.e. whether the player has
    /// sufficient resources to upgrade the piece of equipment if they were to do so.
    /// </summary>
    /// <param name="equipmentId">The user-specific unit id of the equipment being checked for crafting availability</param>
    public bool IsCraftable(int equipmentId) {
        // Calculate if not already done
        CraftableState state = CraftableState.UNCRAFTABLE;
        // A state is computed lazily only for DIRTY entries; an id missing from the map reads as
        // DIRTY from TryGetValue but is not computed and returns false.
        if(craftableEquipment.TryGetValue(equipmentId, out state) && state == CraftableState.DIRTY) {
            var userUnit = userEquipment.GetValueOrDefault(equipmentId);
            if(userUnit == null || !userUnit.CanLevelUp()) {
                state = CraftableState.UNCRAFTABLE;
            } else {
                var newState = CraftableState.CRAFTABLE;
                craftableEquipment[equipmentId] = newState;
                state = newState;
            }
            // The result is cached so later checks skip CanLevelUp until the entry is marked dirty
            // again.
            craftableEquipment[equipmentId] = state;
        }
        return state == CraftableState.CRAFTABLE;
    }

    /// <summary>
    /// Returns the unit id of the piece of equipment that is current being crafted.
    /// </summary>
    public int GetCraftingEquipmentId() {
        // Zero means no craft is in progress.
        int equipmentId = 0;
        foreach(var s in crafts.Values) {
            if(s != null) {
                equipmentId = s.equipmentId;
                break;
            }
        }

        return equipmentId;
    }

    /// <summary>
    /// Returns the user equipment that is occupying a particular equipment slot.
    /// </summary>
    /// <param name="slot">The equipment slot</param>
    /// <returns>The user equipment occupying the specified slot, or null if the slot is empty</returns>
    public UserExperienceUnit GetEquippedEquipment(ExperienceUnitSlot slot) {
        UserExperienceUnit unit = null;
        equippedEquipment.TryGetValue(slot, out unit);
        return unit;
    }

    /// <summary>
    /// Gets the total value of all stats associated with the currently equipped gear set.
    /// </summary>
    /// <param name="filter">List of attribute names to query, each starting at zero.</param>
    /// <returns>Mapping of attribute names to aggregate total values</returns>
    public Dictionary<string, float> GetTotalEquippedAttributes(ICollection<string> filter) {

        var totalAttributes = new Dictionary<string, float>();
        // Every filtered name starts at zero so the += in ApplyEquipmentAttributes never meets a
        // missing key.
        foreach(string attributeName in filter) {
            totalAttributes[attributeName] = 0f;
        }

        foreach(var unit in equippedEquipment.Values) {
            if(unit != null) {
                ApplyEquipmentAttributes(
                    unit.ExperienceUnit,
                    unit.level,
                    totalAttributes,
                    filter);
            }
        }

        return totalAttributes;
    }

    /// <summary>
    /// Gets the total value of all stats associated with a single unit of equipment
    /// </summary>
    /// <param name="filter">List of attribute names to query, each starting at zero.</param>
    /// <returns>Mapping of attribute names to aggregate value in the equipment</returns>
    public Dictionary<string, float> GetAttributesOfEquipment(ExperienceUnit unit, int level, ICollection<string> filter) {

        var totalAttributes = new Dictionary<string, float>();
        foreach(string attributeName in filter) {
            totalAttributes[attributeName] = 0f;
        }

        if(unit != null) {
            ApplyEquipmentAttributes(
                unit,
                level,
                totalAttributes,
                filter);
        }

        return totalAttributes;
    }

    public Dictionary<string, float> GetTotalAttributesWithEquipment(ExperienceUnitSlot slot, ExperienceUnit inputEquipment, ICollection<string> filter = null) {

        // Build full filter if not set
        if(filter == null) {
            // With no filter given, the attribute names of the candidate piece and of the piece
            // currently in that slot are combined, so stats the swap would remove still show as
            // zero.
            var equipAttributeNames = inputEquipment != null && inputEquipment.attributes != null ? inputEquipment.attributes.Keys : null;
            var equipAttributeCurvesNames = inputEquipment != null && inputEquipment.attributeCurves != null ? inputEquipment.attributeCurves.Keys : null;

            IEnumerable<string> equippedAttributeNames = null;
            IEnumerable<string> equippedAttributeCurvesNames = null;
            ExperienceUnit equippedItem = null;
            if(equippedEquipment.ContainsKey(slot) && equippedEquipment[slot] != null) {
                equippedItem = equippedEquipment[slot].ExperienceUnit;
            }
            if(equippedItem != null) {
                equippedAttributeNames = equippedItem.attributes == null ? null : equippedItem.attributes.Keys;
                equippedAttributeCurvesNames = equippedItem.attributeCurves == null ? null : equippedItem.attributeCurves.Keys;
            }

            filter = new List<string>();
            if(equipAttributeNames != null) { filter = filter.Union(equipAttributeNames).ToList(); }
            if(equipAttributeCurvesNames != null) { filter = filter.Union(equipAttributeCurvesNames).ToList(); }
            if(equippedAttributeNames != null) { filter = filter.Union(equippedAttributeNames).ToList(); }
            if(equippedAttributeCurvesNames != null) { filter = filter.Union(equippedAttributeCurvesNames).ToList(); }
        }

        var attributes = new Dictionary<string, float>();
        foreach(string attributeName in filter) {
            attributes[attributeName] = 0f;
        }

        if(inputEquipment != null) {
            // Looked up by experience unit id; a piece the player does not own is scored at level
            // 1.
            UserExperienceUnit unit = unitMappedUserEquipment.GetValueOrDefault(inputEquipment.id);
            ApplyEquipmentAttributes(inputEquipment, unit != null ? unit.level : 1, attributes, filter);
        }

        foreach(var entry in equippedEquipment) {
            // The target slot is skipped so the candidate replaces the equipped piece instead of
            // adding to it.
            if(slot == entry.Key || entry.Value == null) {
                continue;
            }

            ApplyEquipmentAttributes(entry.Value.ExperienceUnit, entry.Value.level, attributes, filter);
        }

        return attributes;
    }

    /// <summary>
    /// Helper function that adds the stats for a specific piece of equipment to the aggregate
    /// stats for a selection of attribute names
    /// </summary>
    /// <param name="equipment">The experience unit whose stats to apply to the map</param>
    /// <param name="level">The level of the equipment</param>
    /// <param name="attributeMap">The mapping of attribute names to aggregate stat values</param>
    /// <param name="attributeFilter">The list of attribute names to apply the equipment attributes to</param>
    private void ApplyEquipmentAttributes(ExperienceUnit equipment, int level,
                                          Dictionary<string, float> attributeMap, ICollection<string> attributeFilter) {
        if(equipment.attributes != null) {
            foreach(string attributeName in attributeFilter) {
                // Flat attributes and curve values for the same name both add to the total.
                attributeMap[attributeName] += equipment.attributes.GetValueOrDefault(attributeName, 0f);
            }
        }
        if(equipment.attributeCurves != null) {
            foreach(string attributeName in attributeFilter) {
                AttributeCurve attributeCurve = null;
                int attributeCurveId = 0;
                // A curve id that is missing from the tech tree adds nothing, as does a level the
                // curve does not define.
                if(equipment.attributeCurves.TryGetValue(attributeName, out attributeCurveId)
                   && Singleton<TechTreeStore>.Instance.techTree.attributeCurves.TryGetValue(attributeCurveId, out attributeCurve))
                    attributeMap[attributeName] += attributeCurve.levels.GetValueOrDefault(level, 0f);
            }
        }
    }

    /// <summary>
    /// Gets the number of newly discovered equipment items matching a specific (aggregate) equipment type.
    /// </summary>
    /// <param name="equipmentType">The aggregate equipment type to search for newly discovered items</param>
    /// <returns>The number of newly discovered equipment items</returns>
    public int GetDiscoveredEquipmentOfType(ExperienceUnitType equipmentType) {
        var count = 0;
        foreach(var kvp in newEquipment) {
            if(kvp.Value == null) {
                continue;
            }
            if(kvp.Value.type == equipmentType) {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Gets the number of newly discovered equipment items matching a specific equipment slot
    /// </summary>
    /// <param name="slot">The specific slot to search for newly discovered items</param>
    /// <returns>The number of newly discovered equipment items</returns>
    public int GetDiscoveredEquipmentForSlot(ExperienceUnitSlot slot) {
        var count = 0;
        foreach(var kvp in newEquipment) {
            if(kvp.Value == null) {
                continue;
            }
            // A piece with several matching valid slots counts once per matching entry.
            foreach(var location in kvp.Value.validSlots) {
                if(location.slot != slot) {
                    continue;
                }
                count++;
            }
        }
        return count;
    }
}
