/// <summary>
/// Maps each attribute to a fixed integer code and, through AttributeMeta, to a snake_case string
/// key. Every value is written out explicitly, so declaration order and numeric order can differ,
/// and the numbers are grouped into themed ranges with gaps between them. Beyond the key, a few
/// members set Scale, IndexType or IsCumulative on the attribute, and all others leave those at the
/// attribute's defaults. UNKNOWN is 0, so it is also the value that default(AttributeKey) and any
/// unassigned AttributeKey field hold.
/// </summary>
public enum AttributeKey
{
    /// <summary>
    /// The string key is not derived from the member name. Here the key drops the _ADDITION suffix,
    /// and later members use different wording altogether. Calling Enum.Parse with a key such as
    /// research_power would not find this member, so any mapping from key to member has to read the
    /// attribute.
    /// </summary>
    [AttributeMeta("research_power")]
    RESEARCH_POWER_ADDITION = 1,

    [AttributeMeta("building_power")]
    BUILDING_POWER_ADDITION = 2,

    [AttributeMeta("equipment_power")]
    EQUIPMENT_POWER_ADDITION = 3,

    /// <summary>
    /// DRAGON_POWER_ADDITION holds 6 but is declared above 4 and 5. Because every value is
    /// explicit, reordering lines leaves every code unchanged. Editing a number does change what
    /// (int)AttributeKey returns for that member.
    /// </summary>
    [AttributeMeta("dragon_power")]
    DRAGON_POWER_ADDITION = 6,

    /// <summary>
    /// Codes 4 and 5 fill the gap that DRAGON_POWER_ADDITION skipped, so 1 through 13 form an
    /// unbroken run across these declarations.
    /// </summary>
    [AttributeMeta("speedup_help_slots")]
    SPEEDUP_HELP_SLOTS_ADDITION = 4,

    [AttributeMeta("free_speedup_period")]
    FREE_SPEEDUP_PERIOD_ADDITION = 5,

    [AttributeMeta("ally_slots")]
    ALLY_SLOTS_ADDITION = 7,

    /// <summary>
    /// PVE_ENERGY_CAP_ADDITION and the next member are the only entries in the 1–13 run that set
    /// Scale, and both use the float literal 10000f. The matching _BONUS keys at 12 and 13 leave
    /// Scale unset, so the addition and bonus of one stat can be scaled differently.
    /// </summary>
    [AttributeMeta("pve_energy_cap_addition", Scale = 10000f)]
    PVE_ENERGY_CAP_ADDITION = 8,

    [AttributeMeta("pve_energy_rate_addition", Scale = 10000f)]
    PVE_ENERGY_RATE_ADDITION = 9,

    [AttributeMeta("hero_experience_bonus")]
    HERO_EXPERIENCE_BONUS = 10,

    [AttributeMeta("hero_ability_multiplier_addition")]
    HERO_ABILITY_MULTIPLIER_ADDITION = 11,

    [AttributeMeta("pve_energy_cap_bonus")]
    PVE_ENERGY_CAP_BONUS = 12,

    [AttributeMeta("pve_energy_rate_bonus")]
    PVE_ENERGY_RATE_BONUS = 13,

    /// <summary>
    /// Training and healing caps take 20–23, while the troop_heal_energy entries declared after
    /// them take the lower codes 16–19. Code 15 is used much further down by
    /// PER_BIOME_ALLY_STATS_GIVEN_BONUS. C# accepts two members with the same number without any
    /// error, so check the whole list before picking a code.
    /// </summary>
    [AttributeMeta("training_cap_addition")]
    TRAINING_CAP_ADDITION = 20,

    [AttributeMeta("training_cap_bonus")]
    TRAINING_CAP_BONUS = 21,

    [AttributeMeta("healing_cap_addition")]
    HEALING_CAP_ADDITION = 22,

    [AttributeMeta("healing_cap_bonus")]
    HEALING_CAP_BONUS = 23,

    /// <summary>
    /// From here on, member names and keys diverge: each HEALING_ENERGY_* member carries a
    /// troop_heal_energy_* key. A search of data for the member name will not find these entries.
    /// </summary>
    [AttributeMeta("troop_heal_energy_cap_addition")]
    HEALING_ENERGY_CAP_ADDITION = 16,

    [AttributeMeta("troop_heal_energy_cap_bonus")]
    HEALING_ENERGY_CAP_BONUS = 17,

    [AttributeMeta("troop_heal_energy_rate_addition")]
    HEALING_ENERGY_RATE_ADDITION = 18,

    [AttributeMeta("troop_heal_energy_rate_bonus")]
    HEALING_ENERGY_RATE_BONUS = 19,

    /// <summary>
    /// Troop cap addition and bonus continue the 20s block at 24 and 25, right after the healing
    /// caps at 22 and 23.
    /// </summary>
    [AttributeMeta("troop_cap_addition")]
    TROOP_CAP_ADDITION = 24,

    [AttributeMeta("troop_cap_bonus")]
    TROOP_CAP_BONUS = 25,

    /// <summary>
    /// Each reinforcement _ADDITION is paired with a _BONUS exactly ten higher: 26 with 36, 27 with
    /// 37, 28 with 38 and 29 with 39. Their keys say offensive and defensive where the member names
    /// say ATTACKER and DEFENDER.
    /// </summary>
    [AttributeMeta("offensive_reinforcement_capacity_addition")]
    ATTACKER_REINFORCEMENT_CAP_ADDITION = 26,

    [AttributeMeta("offensive_reinforcement_capacity_bonus")]
    ATTACKER_REINFORCEMENT_CAP_BONUS = 36,

    [AttributeMeta("offensive_reinforcement_march_capacity_addition")]
    ATTACKER_REINFORCEMENT_MARCH_CAP_ADDITION = 27,

    [AttributeMeta("offensive_reinforcement_march_capacity_bonus")]
    ATTACKER_REINFORCEMENT_MARCH_CAP_BONUS = 37,

    [AttributeMeta("defensive_reinforcement_capacity_addition")]
    DEFENDER_REINFORCEMENT_CAP_ADDITION = 28,

    [AttributeMeta("defensive_reinforcement_capacity_bonus")]
    DEFENDER_REINFORCEMENT_CAP_BONUS = 38,

    [AttributeMeta("defensive_reinforcement_march_capacity_addition")]
    DEFENDER_REINFORCEMENT_MARCH_CAP_ADDITION = 29,

    [AttributeMeta("defensive_reinforcement_march_capacity_bonus")]
    DEFENDER_REINFORCEMENT_MARCH_CAP_BONUS = 39,

    /// <summary>
    /// Stretcher cap addition and bonus take 30 and 31, which sit between the reinforcement
    /// additions (26–29) and their bonuses (36–39).
    /// </summary>
    [AttributeMeta("stretcher_cap_addition")]
    STRETCHER_CAP_ADDITION = 30,

    [AttributeMeta("stretcher_cap_bonus")]
    STRETCHER_CAP_BONUS = 31,

    [AttributeMeta("protect_rate_addition")]
    PROTECT_RATE_ADDITION = 32,

    /// <summary>
    /// This is the first member that sets IndexType, here to TROOP. The global
    /// PROTECT_RATE_ADDITION just above sets none. The per-troop twin takes 41 rather than a code
    /// next to 32, and lethal rate repeats the split with 33 and 44.
    /// </summary>
    [AttributeMeta("per_troop_protect_rate_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_PROTECT_RATE_ADDITION = 41,

    [AttributeMeta("lethal_rate_addition")]
    LETHAL_RATE_ADDITION = 33,

    [AttributeMeta("per_troop_lethal_rate_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_LETHAL_RATE_ADDITION = 44,

    [AttributeMeta("ally_resource_bonus_cap")]
    ALLY_RESOURCE_BONUS_CAP_ADDITION = 34,

    /// <summary>
    /// The global ally stats bonuses take 48 and 49. Their BIOME-indexed counterparts just below
    /// take 35 and 15, codes that sit inside the older low ranges rather than next to these.
    /// </summary>
    [AttributeMeta("ally_stats_gained_bonus")]
    ALLY_STATS_GAINED_BONUS = 48,

    [AttributeMeta("ally_stats_given_bonus")]
    ALLY_STATS_GIVEN_BONUS = 49,

    [AttributeMeta("per_biome_ally_stats_gained_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ALLY_STATS_GAINED_BONUS = 35,

    [AttributeMeta("per_biome_ally_stats_given_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ALLY_STATS_GIVEN_BONUS = 15,

    /// <summary>
    /// Garrison cap takes 42 and 43, filling the space between PER_TROOP_PROTECT_RATE_ADDITION at
    /// 41 and PER_TROOP_LETHAL_RATE_ADDITION at 44.
    /// </summary>
    [AttributeMeta("garrison_cap_addition")]
    GARRISON_CAP_ADDITION = 42,

    [AttributeMeta("garrison_cap_bonus")]
    GARRISON_CAP_BONUS = 43,

    [AttributeMeta("per_biome_protect_rate_addition", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_PROTECT_RATE_ADDITION = 45,

    [AttributeMeta("per_biome_lethal_rate_addition", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_LETHAL_RATE_ADDITION = 46,

    /// <summary>
    /// The key city_hero_slots drops the _addition suffix that the member name carries. Its code 40
    /// lies between the reinforcement bonuses in the 30s and 41.
    /// </summary>
    [AttributeMeta("city_hero_slots")]
    CITY_HERO_SLOTS_ADDITION = 40,

    /// <summary>
    /// Member names here say CLAN_XP, while the keys say clan_chest_xp. Code 51 is skipped between
    /// the slots entry at 50 and the XP addition at 52.
    /// </summary>
    [AttributeMeta("clan_chest_slots_addition")]
    CLAN_CHEST_SLOTS_ADDITION = 50,

    [AttributeMeta("clan_chest_xp_addition")]
    CLAN_XP_ADDITION = 52,

    [AttributeMeta("clan_chest_xp_bonus")]
    CLAN_XP_BONUS = 53,

    /// <summary>
    /// Timer help entries run 54–56 as slots, amount addition and amount bonus, which closes the
    /// 1–56 range before the per-troop block at 80.
    /// </summary>
    [AttributeMeta("timer_help_slots")]
    TIMER_HELP_SLOTS_ADDITION = 54,

    [AttributeMeta("timer_help_amount_addition")]
    TIMER_HELP_AMOUNT_ADDITION = 55,

    [AttributeMeta("timer_help_amount_bonus")]
    TIMER_HELP_AMOUNT_BONUS = 56,

    /// <summary>
    /// IsCumulative = false is set on exactly six members: these two per-troop unlocks and the four
    /// level entries at 206–209. Every other member leaves the flag at the attribute's default.
    /// </summary>
    [AttributeMeta("per_troop_training_unlock", IndexType = AttributeIndexType.TROOP, IsCumulative = false)]
    PER_TROOP_TRAINING_UNLOCK_ADDITION = 80,

    [AttributeMeta("per_troop_level_unlock", IndexType = AttributeIndexType.TROOP, IsCumulative = false)]
    PER_TROOP_LEVEL_UNLOCK_ADDITION = 81,

    /// <summary>
    /// Per-troop timer and cost boosts take 85 and 86 for training and 88 and 89 for healing.
    /// PER_TROOP_MARCH_SPEED_BONUS holds 87 but is declared after both pairs. All of them set TROOP
    /// indexing.
    /// </summary>
    [AttributeMeta("per_troop_training_timer_boost", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_TRAINING_TIMER_BOOST = 85,

    [AttributeMeta("per_troop_training_cost_boost", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_TRAINING_COST_BOOST = 86,

    [AttributeMeta("per_troop_healing_timer_boost", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_HEALING_TIMER_BOOST = 88,

    [AttributeMeta("per_troop_healing_cost_boost", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_HEALING_COST_BOOST = 89,

    [AttributeMeta("per_troop_march_speed_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_MARCH_SPEED_BONUS = 87,

    [AttributeMeta("per_troop_ability_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_ABILITY_POWER_BONUS = 90,

    /// <summary>
    /// Codes 100–131 come in timer/cost pairs. The timer entry comes first, the cost entry is one
    /// higher, and each pair starts on a multiple of five. For example, exploring is 100/101,
    /// construction 105/106, and hero progress 130/131.
    /// </summary>
    [AttributeMeta("exploring_timer_boost")]
    EXPLORING_TIMER_BOOST = 100,

    [AttributeMeta("exploring_cost_boost")]
    EXPLORING_COST_BOOST = 101,

    [AttributeMeta("construction_timer_boost")]
    CONSTRUCTION_TIMER_BOOST = 105,

    [AttributeMeta("construction_cost_boost")]
    CONSTRUCTION_COST_BOOST = 106,

    [AttributeMeta("research_timer_boost")]
    RESEARCH_TIMER_BOOST = 110,

    [AttributeMeta("research_cost_boost")]
    RESEARCH_COST_BOOST = 111,

    [AttributeMeta("training_timer_boost")]
    TRAINING_TIMER_BOOST = 115,

    [AttributeMeta("training_cost_boost")]
    TRAINING_COST_BOOST = 116,

    [AttributeMeta("healing_timer_boost")]
    HEALING_TIMER_BOOST = 120,

    [AttributeMeta("healing_cost_boost")]
    HEALING_COST_BOOST = 121,

    [AttributeMeta("crafting_timer_boost")]
    CRAFTING_TIMER_BOOST = 125,

    [AttributeMeta("crafting_cost_boost")]
    CRAFTING_COST_BOOST = 126,

    [AttributeMeta("hero_progress_timer_boost")]
    HERO_PROGRESS_TIMER_BOOST = 130,

    [AttributeMeta("hero_progress_cost_boost")]
    HERO_PROGRESS_COST_BOOST = 131,

    /// <summary>
    /// The march block spans 200–240. Code 204 is skipped between MARCH_SPEED_BONUS at 203 and
    /// RECALL_SPEED_BONUS at 205.
    /// </summary>
    [AttributeMeta("march_slots")]
    MARCH_SLOTS_ADDITION = 200,

    [AttributeMeta("march_troop_cap")]
    MARCH_TROOP_CAP_ADDITION = 201,

    [AttributeMeta("scout_level")]
    SCOUT_LEVEL_ADDITION = 202,

    [AttributeMeta("march_speed_bonus")]
    MARCH_SPEED_BONUS = 203,

    [AttributeMeta("recall_speed_bonus")]
    RECALL_SPEED_BONUS = 205,

    /// <summary>
    /// These four level entries, 206–209, turn off IsCumulative. They are the only members of the
    /// march block that do so.
    /// </summary>
    [AttributeMeta("pve_offensive_level", IsCumulative = false)]
    PVE_OFFENSIVE_LEVEL_ADDITION = 206,

    [AttributeMeta("gathering_level", IsCumulative = false)]
    GATHERING_LEVEL_ADDITION = 207,

    [AttributeMeta("pve_elite_offensive_level", IsCumulative = false)]
    PVE_ELITE_OFFENSIVE_LEVEL_ADDITION = 208,

    [AttributeMeta("jewel_gathering_level", IsCumulative = false)]
    JEWEL_GATHERING_LEVEL_ADDITION = 209,

    [AttributeMeta("spell_casting_cooldown")]
    SPELL_CASTING_COOLDOWN_ADDITION = 210,

    /// <summary>
    /// Resource sending cap and tax take 211 and 212, which ends the general march block before the
    /// mission-specific speed bonuses start at 220.
    /// </summary>
    [AttributeMeta("resource_sending_cap")]
    RESOURCE_SENDING_CAP_ADDITION = 211,

    [AttributeMeta("resource_sending_tax")]
    RESOURCE_SENDING_TAX_ADDITION = 212,

    /// <summary>
    /// Mission-specific march speed bonuses use 220–231, with 221, 223 and 229 skipped. Each is its
    /// own key, separate from the general MARCH_SPEED_BONUS at 203.
    /// </summary>
    [AttributeMeta("offensive_march_speed_bonus")]
    ATTACKER_MARCH_SPEED_BONUS = 220,

    [AttributeMeta("defensive_march_speed_bonus")]
    DEFENDER_MARCH_SPEED_BONUS = 222,

    [AttributeMeta("scouting_march_speed_bonus")]
    SCOUTING_MARCH_SPEED_BONUS = 224,

    [AttributeMeta("casting_march_speed_bonus")]
    CASTING_MARCH_SPEED_BONUS = 225,

    [AttributeMeta("resource_march_speed_bonus")]
    RESOURCE_MARCH_SPEED_BONUS = 226,

    [AttributeMeta("gathering_march_speed_bonus")]
    GATHERING_MARCH_SPEED_BONUS = 227,

    [AttributeMeta("rally_join_march_speed_bonus")]
    RALLY_JOIN_MARCH_SPEED_BONUS = 228,

    [AttributeMeta("pvp_offensive_march_speed_bonus")]
    PVP_ATTACKER_MARCH_SPEED_BONUS = 230,

    [AttributeMeta("pve_offensive_march_speed_bonus")]
    PVE_ATTACKER_MARCH_SPEED_BONUS = 231,

    /// <summary>
    /// March hero slots stands alone at 240, set apart from the march slot and troop cap entries at
    /// 200 and 201.
    /// </summary>
    [AttributeMeta("march_hero_slots")]
    MARCH_HERO_SLOTS_ADDITION = 240,

    [AttributeMeta("reward_loot_bonus")]
    REWARD_LOOT_BONUS = 250,

    /// <summary>
    /// Each rarityN loot bonus sits at 254 + N, so RARITY3_REWARD_LOOT_BONUS is 254 + 3 = 257.
    /// Codes 251–254 are not taken, and the general REWARD_LOOT_BONUS stays at 250.
    /// </summary>
    [AttributeMeta("reward_rarity1_loot_bonus")]
    RARITY1_REWARD_LOOT_BONUS = 255,

    [AttributeMeta("reward_rarity2_loot_bonus")]
    RARITY2_REWARD_LOOT_BONUS = 256,

    [AttributeMeta("reward_rarity3_loot_bonus")]
    RARITY3_REWARD_LOOT_BONUS = 257,

    [AttributeMeta("reward_rarity4_loot_bonus")]
    RARITY4_REWARD_LOOT_BONUS = 258,

    [AttributeMeta("reward_rarity5_loot_bonus")]
    RARITY5_REWARD_LOOT_BONUS = 259,

    /// <summary>
    /// The combat block starts at 300. March-wide attack, defence and load bonuses take 300, 305
    /// and 310. From 318 on, the pvp/pve attacker/defender troop bonuses follow in steps of two.
    /// </summary>
    [AttributeMeta("march_attack_bonus")]
    MARCH_ATTACK_BONUS = 300,

    [AttributeMeta("march_defence_bonus")]
    MARCH_DEFENCE_BONUS = 305,

    [AttributeMeta("march_load_bonus")]
    MARCH_LOAD_BONUS = 310,

    [AttributeMeta("pvp_attacker_troop_attack_bonus")]
    PVP_ATTACKER_TROOP_ATTACK_BONUS = 318,

    [AttributeMeta("pve_attacker_troop_attack_bonus")]
    PVE_ATTACKER_TROOP_ATTACK_BONUS = 320,

    [AttributeMeta("pvp_defender_troop_attack_bonus")]
    PVP_DEFENDER_TROOP_ATTACK_BONUS = 322,

    [AttributeMeta("pve_defender_troop_attack_bonus")]
    PVE_DEFENDER_TROOP_ATTACK_BONUS = 324,

    /// <summary>
    /// Per-troop attack bonuses run 326–332. The per-troop defence set below mirrors them 16 higher
    /// (326→342, 332→348), just as the global defence set (334–340) sits 16 above the global attack
    /// set (318–324).
    /// </summary>
    [AttributeMeta("pvp_attacker_per_troop_attack_bonus", IndexType = AttributeIndexType.TROOP)]
    PVP_ATTACKER_PER_TROOP_ATTACK_BONUS = 326,

    [AttributeMeta("pve_attacker_per_troop_attack_bonus", IndexType = AttributeIndexType.TROOP)]
    PVE_ATTACKER_PER_TROOP_ATTACK_BONUS = 328,

    [AttributeMeta("pvp_defender_per_troop_attack_bonus", IndexType = AttributeIndexType.TROOP)]
    PVP_DEFENDER_PER_TROOP_ATTACK_BONUS = 330,

    [AttributeMeta("pve_defender_per_troop_attack_bonus", IndexType = AttributeIndexType.TROOP)]
    PVE_DEFENDER_PER_TROOP_ATTACK_BONUS = 332,

    [AttributeMeta("pvp_attacker_troop_defence_bonus")]
    PVP_ATTACKER_TROOP_DEFENCE_BONUS = 334,

    [AttributeMeta("pve_attacker_troop_defence_bonus")]
    PVE_ATTACKER_TROOP_DEFENCE_BONUS = 336,

    [AttributeMeta("pvp_defender_troop_defence_bonus")]
    PVP_DEFENDER_TROOP_DEFENCE_BONUS = 338,

    [AttributeMeta("pve_defender_troop_defence_bonus")]
    PVE_DEFENDER_TROOP_DEFENCE_BONUS = 340,

    [AttributeMeta("pvp_attacker_per_troop_defence_bonus", IndexType = AttributeIndexType.TROOP)]
    PVP_ATTACKER_PER_TROOP_DEFENCE_BONUS = 342,

    [AttributeMeta("pve_attacker_per_troop_defence_bonus", IndexType = AttributeIndexType.TROOP)]
    PVE_ATTACKER_PER_TROOP_DEFENCE_BONUS = 344,

    [AttributeMeta("pvp_defender_per_troop_defence_bonus", IndexType = AttributeIndexType.TROOP)]
    PVP_DEFENDER_PER_TROOP_DEFENCE_BONUS = 346,

    [AttributeMeta("pve_defender_per_troop_defence_bonus", IndexType = AttributeIndexType.TROOP)]
    PVE_DEFENDER_PER_TROOP_DEFENCE_BONUS = 348,

    /// <summary>
    /// TROOP_ATTACK_BONUS at 350 and TROOP_DEFENCE_BONUS at 360 each have a per-troop addition and
    /// bonus at +3 and +4 (353/354 and 363/364). Load uses 367/368 and has no global entry.
    /// </summary>
    [AttributeMeta("troop_attack_bonus")]
    TROOP_ATTACK_BONUS = 350,

    [AttributeMeta("per_troop_attack_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_ATTACK_ADDITION = 353,

    [AttributeMeta("per_troop_attack_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_ATTACK_BONUS = 354,

    [AttributeMeta("troop_defence_bonus")]
    TROOP_DEFENCE_BONUS = 360,

    [AttributeMeta("per_troop_defence_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_DEFENCE_ADDITION = 363,

    [AttributeMeta("per_troop_defence_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_DEFENCE_BONUS = 364,

    [AttributeMeta("per_troop_load_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_LOAD_ADDITION = 367,

    [AttributeMeta("per_troop_load_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_LOAD_BONUS = 368,

    /// <summary>
    /// Troop types 1–3 take attack codes 370, 375 and 380, each with defence two higher at 372, 377
    /// and 382.
    /// </summary>
    [AttributeMeta("troop_type1_attack_bonus")]
    TROOP_TYPE1_ATTACK_BONUS = 370,

    [AttributeMeta("troop_type1_defence_bonus")]
    TROOP_TYPE1_DEFENCE_BONUS = 372,

    [AttributeMeta("troop_type2_attack_bonus")]
    TROOP_TYPE2_ATTACK_BONUS = 375,

    [AttributeMeta("troop_type2_defence_bonus")]
    TROOP_TYPE2_DEFENCE_BONUS = 377,

    [AttributeMeta("troop_type3_attack_bonus")]
    TROOP_TYPE3_ATTACK_BONUS = 380,

    [AttributeMeta("troop_type3_defence_bonus")]
    TROOP_TYPE3_DEFENCE_BONUS = 382,

    /// <summary>
    /// Formation entries are declared out of numeric order. Formation1 is 390/392 and formation2 is
    /// 400/402. PvP formation1 is 410/412 and PvE formation1 is 414/416. PvP formation2 is 421/423
    /// and PvE formation2 is 425/427. Attack always comes first, with defence two higher.
    /// </summary>
    [AttributeMeta("troop_formation1_attack_bonus")]
    TROOP_FORMATION1_ATTACK_BONUS = 390,

    [AttributeMeta("troop_formation1_defence_bonus")]
    TROOP_FORMATION1_DEFENCE_BONUS = 392,

    [AttributeMeta("troop_pvp_formation1_attack_bonus")]
    TROOP_PVP_FORMATION1_ATTACK_BONUS = 410,

    [AttributeMeta("troop_pvp_formation1_defence_bonus")]
    TROOP_PVP_FORMATION1_DEFENCE_BONUS = 412,

    [AttributeMeta("troop_pve_formation1_attack_bonus")]
    TROOP_PVE_FORMATION1_ATTACK_BONUS = 414,

    [AttributeMeta("troop_pve_formation1_defence_bonus")]
    TROOP_PVE_FORMATION1_DEFENCE_BONUS = 416,

    [AttributeMeta("troop_formation2_attack_bonus")]
    TROOP_FORMATION2_ATTACK_BONUS = 400,

    [AttributeMeta("troop_formation2_defence_bonus")]
    TROOP_FORMATION2_DEFENCE_BONUS = 402,

    [AttributeMeta("troop_pvp_formation2_attack_bonus")]
    TROOP_PVP_FORMATION2_ATTACK_BONUS = 421,

    [AttributeMeta("troop_pvp_formation2_defence_bonus")]
    TROOP_PVP_FORMATION2_DEFENCE_BONUS = 423,

    [AttributeMeta("troop_pve_formation2_attack_bonus")]
    TROOP_PVE_FORMATION2_ATTACK_BONUS = 425,

    [AttributeMeta("troop_pve_formation2_defence_bonus")]
    TROOP_PVE_FORMATION2_DEFENCE_BONUS = 427,

    /// <summary>
    /// In 440–449 each _ADDITION takes the even code and its _BONUS the next odd one. The order is
    /// global, pvp attacker, pve attacker, pvp defender, pve defender. The BIOME-indexed set at
    /// 450–459 repeats this layout exactly ten higher, so PVE_DEFENDER_ATTACK_MULTIPLIER_BONUS at
    /// 449 maps to 459.
    /// </summary>
    [AttributeMeta("attack_multiplier_addition")]
    ATTACK_MULTIPLIER_ADDITION = 440,

    [AttributeMeta("attack_multiplier_bonus")]
    ATTACK_MULTIPLIER_BONUS = 441,

    [AttributeMeta("pvp_attacker_attack_multiplier_addition")]
    PVP_ATTACKER_ATTACK_MULTIPLIER_ADDITION = 442,

    [AttributeMeta("pvp_attacker_attack_multiplier_bonus")]
    PVP_ATTACKER_ATTACK_MULTIPLIER_BONUS = 443,

    [AttributeMeta("pve_attacker_attack_multiplier_addition")]
    PVE_ATTACKER_ATTACK_MULTIPLIER_ADDITION = 444,

    [AttributeMeta("pve_attacker_attack_multiplier_bonus")]
    PVE_ATTACKER_ATTACK_MULTIPLIER_BONUS = 445,

    [AttributeMeta("pvp_defender_attack_multiplier_addition")]
    PVP_DEFENDER_ATTACK_MULTIPLIER_ADDITION = 446,

    [AttributeMeta("pvp_defender_attack_multiplier_bonus")]
    PVP_DEFENDER_ATTACK_MULTIPLIER_BONUS = 447,

    [AttributeMeta("pve_defender_attack_multiplier_addition")]
    PVE_DEFENDER_ATTACK_MULTIPLIER_ADDITION = 448,

    [AttributeMeta("pve_defender_attack_multiplier_bonus")]
    PVE_DEFENDER_ATTACK_MULTIPLIER_BONUS = 449,

    [AttributeMeta("per_biome_attack_multiplier_addition", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ATTACK_MULTIPLIER_ADDITION = 450,

    [AttributeMeta("per_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ATTACK_MULTIPLIER_BONUS = 451,

    [AttributeMeta("pvp_attacker_per_biome_attack_multiplier_addition", IndexType = AttributeIndexType.BIOME)]
    PVP_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_ADDITION = 452,

    [AttributeMeta("pvp_attacker_per_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_BONUS = 453,

    [AttributeMeta("pve_attacker_per_biome_attack_multiplier_addition", IndexType = AttributeIndexType.BIOME)]
    PVE_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_ADDITION = 454,

    [AttributeMeta("pve_attacker_per_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_BONUS = 455,

    [AttributeMeta("pvp_defender_per_biome_attack_multiplier_addition", IndexType = AttributeIndexType.BIOME)]
    PVP_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_ADDITION = 456,

    [AttributeMeta("pvp_defender_per_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_BONUS = 457,

    [AttributeMeta("pve_defender_per_biome_attack_multiplier_addition", IndexType = AttributeIndexType.BIOME)]
    PVE_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_ADDITION = 458,

    [AttributeMeta("pve_defender_per_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_BONUS = 459,

    /// <summary>
    /// Affixes have no addition/bonus split. Codes 460–464 hold the five global variants in the
    /// same order as the multipliers. The per-biome set at 465–469 adds five, so PVP_DEFENDER at
    /// 463 has its per-biome form at 468.
    /// </summary>
    [AttributeMeta("attack_multiplier_affix")]
    ATTACK_MULTIPLIER_AFFIX = 460,

    [AttributeMeta("pvp_attacker_attack_multiplier_affix")]
    PVP_ATTACKER_ATTACK_MULTIPLIER_AFFIX = 461,

    [AttributeMeta("pve_attacker_attack_multiplier_affix")]
    PVE_ATTACKER_ATTACK_MULTIPLIER_AFFIX = 462,

    [AttributeMeta("pvp_defender_attack_multiplier_affix")]
    PVP_DEFENDER_ATTACK_MULTIPLIER_AFFIX = 463,

    [AttributeMeta("pve_defender_attack_multiplier_affix")]
    PVE_DEFENDER_ATTACK_MULTIPLIER_AFFIX = 464,

    [AttributeMeta("per_biome_attack_multiplier_affix", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ATTACK_MULTIPLIER_AFFIX = 465,

    [AttributeMeta("pvp_attacker_per_biome_attack_multiplier_affix", IndexType = AttributeIndexType.BIOME)]
    PVP_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_AFFIX = 466,

    [AttributeMeta("pve_attacker_per_biome_attack_multiplier_affix", IndexType = AttributeIndexType.BIOME)]
    PVE_ATTACKER_PER_BIOME_ATTACK_MULTIPLIER_AFFIX = 467,

    [AttributeMeta("pvp_defender_per_biome_attack_multiplier_affix", IndexType = AttributeIndexType.BIOME)]
    PVP_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_AFFIX = 468,

    [AttributeMeta("pve_defender_per_biome_attack_multiplier_affix", IndexType = AttributeIndexType.BIOME)]
    PVE_DEFENDER_PER_BIOME_ATTACK_MULTIPLIER_AFFIX = 469,

    /// <summary>
    /// Per-biome attack and defence bonuses at 471–480 alternate, with attack on odd codes and
    /// defence on even ones. The order is plain, pvp attacker, pvp defender, pve attacker, pve
    /// defender. Here pvp defender comes before pve attacker, unlike the multiplier blocks above.
    /// </summary>
    [AttributeMeta("per_biome_dragon_effectiveness_addition", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_DRAGON_EFFECTIVENESS_ADDITION = 470,

    [AttributeMeta("per_biome_attack_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_ATTACK_BONUS = 471,

    [AttributeMeta("per_biome_defence_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_DEFENCE_BONUS = 472,

    [AttributeMeta("pvp_attacker_per_biome_attack_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_ATTACKER_PER_BIOME_ATTACK_BONUS = 473,

    [AttributeMeta("pvp_attacker_per_biome_defence_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_ATTACKER_PER_BIOME_DEFENCE_BONUS = 474,

    [AttributeMeta("pvp_defender_per_biome_attack_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_DEFENDER_PER_BIOME_ATTACK_BONUS = 475,

    [AttributeMeta("pvp_defender_per_biome_defence_bonus", IndexType = AttributeIndexType.BIOME)]
    PVP_DEFENDER_PER_BIOME_DEFENCE_BONUS = 476,

    [AttributeMeta("pve_attacker_per_biome_attack_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_ATTACKER_PER_BIOME_ATTACK_BONUS = 477,

    [AttributeMeta("pve_attacker_per_biome_defence_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_ATTACKER_PER_BIOME_DEFENCE_BONUS = 478,

    [AttributeMeta("pve_defender_per_biome_attack_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_DEFENDER_PER_BIOME_ATTACK_BONUS = 479,

    [AttributeMeta("pve_defender_per_biome_defence_bonus", IndexType = AttributeIndexType.BIOME)]
    PVE_DEFENDER_PER_BIOME_DEFENCE_BONUS = 480,

    /// <summary>
    /// Normal PvE damage takes 491–494 and elite PvE damage takes 495–498. Each runs as global
    /// addition, global bonus, then the PVE_LEVEL-indexed addition and bonus.
    /// </summary>
    [AttributeMeta("max_pve_damage_addition")]
    MAX_PVE_DAMAGE_ADDITION = 491,

    [AttributeMeta("max_pve_damage_bonus")]
    MAX_PVE_DAMAGE_BONUS = 492,

    [AttributeMeta("per_pve_level_max_pve_damage_addition", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_MAX_PVE_DAMAGE_ADDITION = 493,

    [AttributeMeta("per_pve_level_max_pve_damage_bonus", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_MAX_PVE_DAMAGE_BONUS = 494,

    [AttributeMeta("max_pve_elite_damage_addition")]
    MAX_PVE_ELITE_DAMAGE_ADDITION = 495,

    [AttributeMeta("max_pve_elite_damage_bonus")]
    MAX_PVE_ELITE_DAMAGE_BONUS = 496,

    [AttributeMeta("per_pve_level_max_pve_elite_damage_addition", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_MAX_PVE_ELITE_DAMAGE_ADDITION = 497,

    [AttributeMeta("per_pve_level_max_pve_elite_damage_bonus", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_MAX_PVE_ELITE_DAMAGE_BONUS = 498,

    /// <summary>
    /// Resource codes place resN at base + (N − 1), so RES4_PRODUCTION_ADDITION is 500 + 3 = 503.
    /// Only these four production additions set Scale, using the int literal 100. The production
    /// bonuses and all later resource entries leave Scale unset.
    /// </summary>
    [AttributeMeta("res1_production_addition", Scale = 100)]
    RES1_PRODUCTION_ADDITION = 500,

    [AttributeMeta("res2_production_addition", Scale = 100)]
    RES2_PRODUCTION_ADDITION = 501,

    [AttributeMeta("res3_production_addition", Scale = 100)]
    RES3_PRODUCTION_ADDITION = 502,

    [AttributeMeta("res4_production_addition", Scale = 100)]
    RES4_PRODUCTION_ADDITION = 503,

    [AttributeMeta("res1_production_bonus")]
    RES1_PRODUCTION_BONUS = 510,

    [AttributeMeta("res2_production_bonus")]
    RES2_PRODUCTION_BONUS = 511,

    [AttributeMeta("res3_production_bonus")]
    RES3_PRODUCTION_BONUS = 512,

    [AttributeMeta("res4_production_bonus")]
    RES4_PRODUCTION_BONUS = 513,

    /// <summary>
    /// Per-tap additions (520s) and per-tap bonuses (530s) keep the resN = base + (N − 1) layout,
    /// so RES2_PER_TAP_BONUS is 530 + 1 = 531.
    /// </summary>
    [AttributeMeta("res1_per_tap_addition")]
    RES1_PER_TAP_ADDITION = 520,

    [AttributeMeta("res2_per_tap_addition")]
    RES2_PER_TAP_ADDITION = 521,

    [AttributeMeta("res3_per_tap_addition")]
    RES3_PER_TAP_ADDITION = 522,

    [AttributeMeta("res4_per_tap_addition")]
    RES4_PER_TAP_ADDITION = 523,

    [AttributeMeta("res1_per_tap_bonus")]
    RES1_PER_TAP_BONUS = 530,

    [AttributeMeta("res2_per_tap_bonus")]
    RES2_PER_TAP_BONUS = 531,

    [AttributeMeta("res3_per_tap_bonus")]
    RES3_PER_TAP_BONUS = 532,

    [AttributeMeta("res4_per_tap_bonus")]
    RES4_PER_TAP_BONUS = 533,

    /// <summary>
    /// Production-cap additions use the 540s, but their bonuses jump to the 570s. Protection caps
    /// (550s/580s) and plain caps (560s/590s) follow the same split. In this stretch, declaration
    /// order does not follow numeric order.
    /// </summary>
    [AttributeMeta("res1_production_cap_addition")]
    RES1_PRODUCTION_CAP_ADDITION = 540,

    [AttributeMeta("res2_production_cap_addition")]
    RES2_PRODUCTION_CAP_ADDITION = 541,

    [AttributeMeta("res3_production_cap_addition")]
    RES3_PRODUCTION_CAP_ADDITION = 542,

    [AttributeMeta("res4_production_cap_addition")]
    RES4_PRODUCTION_CAP_ADDITION = 543,

    [AttributeMeta("res1_production_cap_bonus")]
    RES1_PRODUCTION_CAP_BONUS = 570,

    [AttributeMeta("res2_production_cap_bonus")]
    RES2_PRODUCTION_CAP_BONUS = 571,

    [AttributeMeta("res3_production_cap_bonus")]
    RES3_PRODUCTION_CAP_BONUS = 572,

    [AttributeMeta("res4_production_cap_bonus")]
    RES4_PRODUCTION_CAP_BONUS = 573,

    [AttributeMeta("res1_protection_cap_addition")]
    RES1_PROTECTION_CAP_ADDITION = 550,

    [AttributeMeta("res2_protection_cap_addition")]
    RES2_PROTECTION_CAP_ADDITION = 551,

    [AttributeMeta("res3_protection_cap_addition")]
    RES3_PROTECTION_CAP_ADDITION = 552,

    [AttributeMeta("res4_protection_cap_addition")]
    RES4_PROTECTION_CAP_ADDITION = 553,

    [AttributeMeta("res1_protection_cap_bonus")]
    RES1_PROTECTION_CAP_BONUS = 580,

    [AttributeMeta("res2_protection_cap_bonus")]
    RES2_PROTECTION_CAP_BONUS = 581,

    [AttributeMeta("res3_protection_cap_bonus")]
    RES3_PROTECTION_CAP_BONUS = 582,

    [AttributeMeta("res4_protection_cap_bonus")]
    RES4_PROTECTION_CAP_BONUS = 583,

    [AttributeMeta("res1_cap_addition")]
    RES1_CAP_ADDITION = 560,

    [AttributeMeta("res2_cap_addition")]
    RES2_CAP_ADDITION = 561,

    [AttributeMeta("res3_cap_addition")]
    RES3_CAP_ADDITION = 562,

    [AttributeMeta("res4_cap_addition")]
    RES4_CAP_ADDITION = 563,

    [AttributeMeta("res1_cap_bonus")]
    RES1_CAP_BONUS = 590,

    [AttributeMeta("res2_cap_bonus")]
    RES2_CAP_BONUS = 591,

    [AttributeMeta("res3_cap_bonus")]
    RES3_CAP_BONUS = 592,

    [AttributeMeta("res4_cap_bonus")]
    RES4_CAP_BONUS = 593,

    /// <summary>
    /// The gathering block starts with relic find at 600. The res1–res4 rate and load bonuses take
    /// 601–608, with rate on odd codes and load on even ones, so RES2_GATHERING_LOAD_BONUS is 604.
    /// </summary>
    [AttributeMeta("relic_find_bonus")]
    RELIC_FIND_BONUS = 600,

    [AttributeMeta("res1_gathering_rate_bonus")]
    RES1_GATHERING_RATE_BONUS = 601,

    [AttributeMeta("res1_gathering_load_bonus")]
    RES1_GATHERING_LOAD_BONUS = 602,

    [AttributeMeta("res2_gathering_rate_bonus")]
    RES2_GATHERING_RATE_BONUS = 603,

    [AttributeMeta("res2_gathering_load_bonus")]
    RES2_GATHERING_LOAD_BONUS = 604,

    [AttributeMeta("res3_gathering_rate_bonus")]
    RES3_GATHERING_RATE_BONUS = 605,

    [AttributeMeta("res3_gathering_load_bonus")]
    RES3_GATHERING_LOAD_BONUS = 606,

    [AttributeMeta("res4_gathering_rate_bonus")]
    RES4_GATHERING_RATE_BONUS = 607,

    [AttributeMeta("res4_gathering_load_bonus")]
    RES4_GATHERING_LOAD_BONUS = 608,

    /// <summary>
    /// The general gathering rate and load bonuses take 609 and 610. Their BIOME-indexed forms take
    /// 611 and 612, the jewel pair 613 and 614, and the special pair 615 and 616.
    /// </summary>
    [AttributeMeta("gathering_rate_bonus")]
    GATHERING_RATE_BONUS = 609,

    [AttributeMeta("gathering_load_bonus")]
    GATHERING_LOAD_BONUS = 610,

    [AttributeMeta("per_biome_gathering_rate_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_GATHERING_RATE_BONUS = 611,

    [AttributeMeta("per_biome_gathering_load_bonus", IndexType = AttributeIndexType.BIOME)]
    PER_BIOME_GATHERING_LOAD_BONUS = 612,

    [AttributeMeta("jewel_gathering_rate_bonus")]
    JEWEL_GATHERING_RATE_BONUS = 613,

    [AttributeMeta("jewel_gathering_load_bonus")]
    JEWEL_GATHERING_LOAD_BONUS = 614,

    [AttributeMeta("special_gathering_rate_bonus")]
    SPECIAL_GATHERING_RATE_BONUS = 615,

    [AttributeMeta("special_gathering_load_bonus")]
    SPECIAL_GATHERING_LOAD_BONUS = 616,

    /// <summary>
    /// Per-troop gathering entries are spread out: 617–619, then 626–629 for res2–res4 and jewel,
    /// then 636 for special. The codes 620–625 and 630–635 in between belong to the PvE efficiency
    /// and hero-biome entries declared later.
    /// </summary>
    [AttributeMeta("per_troop_gathering_load_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_GATHERING_LOAD_BONUS = 617,

    [AttributeMeta("per_troop_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_GATHERING_RATE_BONUS = 618,

    [AttributeMeta("per_troop_res1_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_RES1_GATHERING_RATE_BONUS = 619,

    [AttributeMeta("per_troop_res2_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_RES2_GATHERING_RATE_BONUS = 626,

    [AttributeMeta("per_troop_res3_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_RES3_GATHERING_RATE_BONUS = 627,

    [AttributeMeta("per_troop_res4_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_RES4_GATHERING_RATE_BONUS = 628,

    [AttributeMeta("per_troop_jewel_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_JEWEL_GATHERING_RATE_BONUS = 629,

    [AttributeMeta("per_troop_special_gathering_rate_bonus", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_SPECIAL_GATHERING_RATE_BONUS = 636,

    /// <summary>
    /// Codes 620–623 follow the normal/elite split used in 491–498. Each is a global boost followed
    /// by its PVE_LEVEL-indexed form, with normal PvE first.
    /// </summary>
    [AttributeMeta("pve_energy_efficiency_boost")]
    PVE_ENERGY_EFFICIENCY_BOOST = 620,

    [AttributeMeta("per_pve_level_pve_energy_efficiency_boost", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_PVE_ENERGY_EFFICIENCY_BOOST = 621,

    [AttributeMeta("pve_elite_energy_efficiency_boost")]
    PVE_ELITE_ENERGY_EFFICIENCY_BOOST = 622,

    [AttributeMeta("per_pve_level_pve_elite_energy_efficiency_boost", IndexType = AttributeIndexType.PVE_LEVEL)]
    PER_PVE_LEVEL_PVE_ELITE_ENERGY_EFFICIENCY_BOOST = 623,

    /// <summary>
    /// These two per-troop PvE damage entries take 624 and 625 with elite first. This reverses the
    /// normal-then-elite order used in 491–498 and 620–623.
    /// </summary>
    [AttributeMeta("per_troop_max_pve_elite_damage_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_MAX_PVE_ELITE_DAMAGE_ADDITION = 624,

    [AttributeMeta("per_troop_max_pve_damage_addition", IndexType = AttributeIndexType.TROOP)]
    PER_TROOP_MAX_PVE_DAMAGE_ADDITION = 625,

    /// <summary>
    /// HERO_BIOME indexing is used only by the six members at 630–635.
    /// </summary>
    [AttributeMeta("per_hero_biome_march_speed_bonus", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_MARCH_SPEED_BONUS = 630,

    [AttributeMeta("per_hero_biome_hero_experience_bonus", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_HERO_EXPERIENCE_BONUS = 631,

    [AttributeMeta("per_hero_biome_hero_ability_multiplier_addition", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_HERO_ABILITY_MULTIPLIER_ADDITION = 632,

    [AttributeMeta("per_hero_biome_attack_multiplier_addition", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_ATTACK_MULTIPLIER_ADDITION = 633,

    [AttributeMeta("per_hero_biome_attack_multiplier_bonus", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_ATTACK_MULTIPLIER_BONUS = 634,

    [AttributeMeta("per_hero_biome_attack_multiplier_affix", IndexType = AttributeIndexType.HERO_BIOME)]
    PER_HERO_BIOME_ATTACK_MULTIPLIER_AFFIX = 635,

    /// <summary>
    /// Each vanity_NN key maps to 699 + NN, so vanity_01 is 700 and vanity_50 is 749. Unlike the
    /// member names, these keys have no _addition suffix.
    /// </summary>
    [AttributeMeta("vanity_01")]
    VANITY_01_ADDITION = 700,

    [AttributeMeta("vanity_02")]
    VANITY_02_ADDITION = 701,

    [AttributeMeta("vanity_03")]
    VANITY_03_ADDITION = 702,

    [AttributeMeta("vanity_04")]
    VANITY_04_ADDITION = 703,

    [AttributeMeta("vanity_05")]
    VANITY_05_ADDITION = 704,

    [AttributeMeta("vanity_06")]
    VANITY_06_ADDITION = 705,

    [AttributeMeta("vanity_07")]
    VANITY_07_ADDITION = 706,

    [AttributeMeta("vanity_08")]
    VANITY_08_ADDITION = 707,

    [AttributeMeta("vanity_09")]
    VANITY_09_ADDITION = 708,

    [AttributeMeta("vanity_10")]
    VANITY_10_ADDITION = 709,

    [AttributeMeta("vanity_11")]
    VANITY_11_ADDITION = 710,

    [AttributeMeta("vanity_12")]
    VANITY_12_ADDITION = 711,

    [AttributeMeta("vanity_13")]
    VANITY_13_ADDITION = 712,

    [AttributeMeta("vanity_14")]
    VANITY_14_ADDITION = 713,

    [AttributeMeta("vanity_15")]
    VANITY_15_ADDITION = 714,

    [AttributeMeta("vanity_16")]
    VANITY_16_ADDITION = 715,

    [AttributeMeta("vanity_17")]
    VANITY_17_ADDITION = 716,

    [AttributeMeta("vanity_18")]
    VANITY_18_ADDITION = 717,

    [AttributeMeta("vanity_19")]
    VANITY_19_ADDITION = 718,

    [AttributeMeta("vanity_20")]
    VANITY_20_ADDITION = 719,

    [AttributeMeta("vanity_21")]
    VANITY_21_ADDITION = 720,

    [AttributeMeta("vanity_22")]
    VANITY_22_ADDITION = 721,

    [AttributeMeta("vanity_23")]
    VANITY_23_ADDITION = 722,

    [AttributeMeta("vanity_24")]
    VANITY_24_ADDITION = 723,

    [AttributeMeta("vanity_25")]
    VANITY_25_ADDITION = 724,

    [AttributeMeta("vanity_26")]
    VANITY_26_ADDITION = 725,

    [AttributeMeta("vanity_27")]
    VANITY_27_ADDITION = 726,

    [AttributeMeta("vanity_28")]
    VANITY_28_ADDITION = 727,

    [AttributeMeta("vanity_29")]
    VANITY_29_ADDITION = 728,

    [AttributeMeta("vanity_30")]
    VANITY_30_ADDITION = 729,

    [AttributeMeta("vanity_31")]
    VANITY_31_ADDITION = 730,

    [AttributeMeta("vanity_32")]
    VANITY_32_ADDITION = 731,

    [AttributeMeta("vanity_33")]
    VANITY_33_ADDITION = 732,

    [AttributeMeta("vanity_34")]
    VANITY_34_ADDITION = 733,

    [AttributeMeta("vanity_35")]
    VANITY_35_ADDITION = 734,

    [AttributeMeta("vanity_36")]
    VANITY_36_ADDITION = 735,

    [AttributeMeta("vanity_37")]
    VANITY_37_ADDITION = 736,

    [AttributeMeta("vanity_38")]
    VANITY_38_ADDITION = 737,

    [AttributeMeta("vanity_39")]
    VANITY_39_ADDITION = 738,

    [AttributeMeta("vanity_40")]
    VANITY_40_ADDITION = 739,

    [AttributeMeta("vanity_41")]
    VANITY_41_ADDITION = 740,

    [AttributeMeta("vanity_42")]
    VANITY_42_ADDITION = 741,

    [AttributeMeta("vanity_43")]
    VANITY_43_ADDITION = 742,

    [AttributeMeta("vanity_44")]
    VANITY_44_ADDITION = 743,

    [AttributeMeta("vanity_45")]
    VANITY_45_ADDITION = 744,

    [AttributeMeta("vanity_46")]
    VANITY_46_ADDITION = 745,

    [AttributeMeta("vanity_47")]
    VANITY_47_ADDITION = 746,

    [AttributeMeta("vanity_48")]
    VANITY_48_ADDITION = 747,

    [AttributeMeta("vanity_49")]
    VANITY_49_ADDITION = 748,

    [AttributeMeta("vanity_50")]
    VANITY_50_ADDITION = 749,

    /// <summary>
    /// UNKNOWN is declared last, but because it is zero it is what default(AttributeKey) and any
    /// zero-initialised field hold. Enum.GetValues also lists it first, since that method sorts by
    /// value. Casting a number that has no member, such as 14, gives an unnamed AttributeKey rather
    /// than UNKNOWN.
    /// </summary>
    [AttributeMeta("unknown")]
    UNKNOWN = 0,
}
