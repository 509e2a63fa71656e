// Stands in for the game server's realm endpoints: the world map's sites and marches, sending and managing marches, teleport, shields, bookmarks.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// The realm: each player's city stands on the world map; marches go from it and
    /// come back, each one's troops held in the march pool of user_troops while out. A march is
    /// settled when the clock reaches its arrival: an attack fights the city's defenders and brings
    /// back loot, a scout turns back, a reinforcement stays at the clan mate's city, resources are
    /// handed over, a teleport moves the city. Ended marches are answered as null (a removal) for a
    /// while so every client drops them.
    /// </summary>
    public static partial class Jobs
    {
        static partial void RegisterRealm(GameServer server)
        {
            Realm.Register(server);
        }

        /// <summary>The account's realm part, made on first use.</summary>
        public static JObject RealmOf(Account account)
        {
            return Realm.Of(account);
        }

        public static void CityPosition(ServerState state, Account account, out int x, out int y)
        {
            Realm.CityPosition(state, account, out x, out y);
        }

        public static void FillWorldState(ServerState state, HashSet<int> segmentIds, JObject worldState)
        {
            Realm.FillWorldState(state, segmentIds, worldState);
        }

        /// <summary>What the player's dragons and the pieces set in slots add to one of the city's attributes.</summary>
        public static double DragonAttribute(ServerState state, Account account, string name)
        {
            return Realm.DragonAttribute(state, account, name);
        }

        public static double HeroAttribute(ServerState state, Account account, string name, bool global)
        {
            return Realm.HeroAttribute(state, account, name, global);
        }

        /// <summary>The realm's paths and rules, apart from the other groups' helpers.</summary>
        private static partial class Realm
        {
            private const int SITE_USER_CITY = 100;
            private const int SITE_WORLD_PVE = 101;
            /// <summary>Monsters standing in each segment of the map.</summary>
            private const int MONSTERS_PER_SEGMENT = 2;
            private const int MARCH_OFFENSIVE = 200;
            private const int MARCH_SCOUTING = 201;
            private const int MARCH_CASTING = 202;
            private const int MARCH_DEFENSIVE = 203;
            private const int MARCH_RESOURCE = 205;
            private const int MARCH_GATHERING = 206;
            private const int MARCH_RALLY_JOIN = 207;
            private const int MODEL_SITE = 1;
            private const int MODEL_MARCH = 2;
            private const int COMPONENT_TROOP = 1;
            private const int COMPONENT_DRAGON = 2;
            private const int COMPONENT_SPELL = 3;
            private const int COMPONENT_RESOURCE = 4;
            private const int COMPONENT_REINFORCEMENT_CAP = 10;
            private const int COMPONENT_REINFORCEMENT_SIZE = 11;
            /// <summary>Building.type of the town hall, whose level is the city's.</summary>
            private const int BUILDING_TOWN_HALL = 1;
            private const int POOL_CITY = 0;
            private const int POOL_MARCH = 1;
            private const int TELEPORT_SPELL_ID = 1901000001;
            private const int ROLE_PENDING = 4;
            private const int NOTICE_CASTING_RESULT = 48;
            private const int NOTICE_RESOURCES_RECEIVED = 13;
            private const int NOTICE_COMBAT = 2;
            private const int NOTICE_SCOUT = 3;
            private const int NOTICE_SCOUTED = 42;
            private const int NOTICE_DEFENSIVE_REINFORCEMENT = 44;
            private const int NOTICE_DEFENSIVE_REINFORCEMENT_RETURNED = 45;
            private const int NOTICE_RESOURCES_RETURNED = 46;
            private const int COMBAT_SIDE_ATTACKER = 1;
            private const int COMBAT_SIDE_DEFENDER = 2;
            private const int COMBAT_ACTION_INITIATE = 1;
            /// <summary>Tiles per second of a march at speed 1, as the game's march dialog reckons a march's time.</summary>
            private const double BASE_TILES_PER_SECOND = 1.0;
            private const int CASTING_SECONDS = 5;
            /// <summary>How long an ended march is still answered as a removal.</summary>
            private const int ENDED_KEEP_SECONDS = 600;

            public static void Register(GameServer server)
            {
                ServerState state = server.State;

                // The city (settled first: a teleport that landed has moved it), what stands around a
                // place, one march, the world seen from one object.
                server.Route("game/world/get_user_city", r =>
                {
                    Settle(state);
                    return Handlers.Answer(
                        ("user_city", state.UserCity(r.User)),
                        ("world_state", state.WorldState(new[] { state.CitySegmentId(r.User) })));
                });
                server.Route("game/world/get_world_state_by_coordinates", r =>
                {
                    _ = r.User;
                    return Handlers.Answer(("world_state", state.WorldState(new[] { SegmentOf(state, r.Int("x"), r.Int("y")) })));
                });
                server.Route("game/nonessential/get_user_march", r =>
                {
                    // A march that ended has brought its troops and load home (or moved the city and dropped
                    // its shield): those stores and the city come along.
                    JObject march = FindMarch(state, r.Int("march_type"), r.Int("march_id"));
                    return Handlers.Answer(
                        ("world_state", MarchState(state, march, Key(r.Int("march_type"), r.Int("march_id")))),
                        ("user_troops", r.User.City["user_troops"]),
                        ("resources", Resources(r.User)),
                        ("user_city", state.UserCity(r.User)));
                });
                server.Route("game/nonessential/world_user_state/", r =>
                {
                    Account user = r.User;
                    JObject worldState = r.Int("object_type") >= MARCH_OFFENSIVE && r.Int("object_type") < 300
                        ? MarchState(state, FindMarch(state, r.Int("object_type"), r.Int("object_id")), Key(r.Int("object_type"), r.Int("object_id")))
                        : state.WorldState(new[] { state.CitySegmentId(user) });
                    return Handlers.Answer(
                        ("world_state", worldState),
                        ("user_troops", user.City["user_troops"]),
                        ("resources", Resources(user)),
                        ("notices", state.NoticesAfter(user, r.Int("notices_last_id"))));
                });

                // Sending a march.
                server.Route("game/world/send_user_offensive_march", r => Told(server, SendMarch(state, r, MARCH_OFFENSIVE)));
                server.Route("game/world/send_user_offensive_dynamic_march", r => Told(server, SendMarch(state, r, MARCH_OFFENSIVE)));
                server.Route("game/world/send_user_defensive_march", r => Told(server, SendMarch(state, r, MARCH_DEFENSIVE)));
                server.Route("game/world/send_user_rally_join_march", r => SendMarch(state, r, MARCH_RALLY_JOIN));
                server.Route("game/world/send_user_gathering_march", r => SendMarch(state, r, MARCH_GATHERING));
                server.Route("game/world/send_user_scouting_march", r => Told(server, SendMarch(state, r, MARCH_SCOUTING)));
                server.Route("game/world/send_user_resource_march", r => Told(server, SendMarch(state, r, MARCH_RESOURCE)));
                server.Route("game/world/send_user_casting_march", r => SendMarch(state, r, MARCH_CASTING));
                RegisterGathering(server);

                // Managing marches.
                server.Route("game/world/recall_user_march", r =>
                {
                    // The player whose city it headed for sees it turn back.
                    var march = Marches(r.User)[Key(r.Int("march_type"), r.Int("march_id"))] as JObject;
                    int? target = march?.Value<int?>("destination_site_object_type") == SITE_USER_CITY ? march.Value<int?>("destination_site_object_id") : null;
                    return Told(server, Recall(state, r), target);
                });
                server.Route("game/points/buy_march_speedup/", r => Told(server, Speedup(state, r)));
                server.Route("game/world/return_other_user_march", r =>
                {
                    // The reinforcement's owner sees it turn home.
                    JObject packet = SendBack(state, r);
                    return Told(server, packet, packet["world_state"]["marches"][Key(r.Int("march_type"), r.Int("march_id"))].Value<int>("owner_user_id"));
                });

                // Shields.
                server.Route("game/world/apply_instant_spell", r => ApplyShield(state, r));

                // Bookmarks, kept in the city's "bookmarks" (which game_state carries).
                server.Route("game/world/get_bookmarks", r => Handlers.Answer(("bookmarks", Bookmarks(r.User))));
                server.Route("game/world/create_bookmark", r => CreateBookmark(state, r));
                server.Route("game/world/rename_bookmark", r =>
                {
                    JObject bookmark = Bookmarks(r.User)[r.Int("bookmark_id").ToString()] as JObject;
                    if (bookmark == null)
                    {
                        throw new GameError("That pin is gone.", "bookmark_not_found");
                    }
                    bookmark["name"] = BookmarkName(r.Text("name"));
                    state.MarkChanged();
                    return Handlers.Answer(("bookmarks", new JObject { [r.Int("bookmark_id").ToString()] = bookmark }));
                });
                server.Route("game/world/delete_bookmark", r =>
                {
                    string id = r.Int("bookmark_id").ToString();
                    if (Bookmarks(r.User)[id] == null)
                    {
                        throw new GameError("That pin is gone.", "bookmark_not_found");
                    }
                    Bookmarks(r.User).Remove(id);
                    state.MarkChanged();
                    return Handlers.Answer(("bookmarks", new JObject { [id] = null }));
                });

                // Dragons.
                server.Route("game/hero/hire/", r => Hatch(state, r));
                server.Route("game/hero/feed_v2/", r => Feed(state, r, JObject.Parse(r.Text("counter_unit_amount_map", "{}"))));
                server.Route("game/hero/feed/", r => Feed(state, r, new JObject { [r.Int("counter_unit_id").ToString()] = r.Int("amount") }));
                server.Route("game/hero/tier_up/", r => PowerUp(state, r, "hero_tier", "hero_tier_timer", "expected_tier"));
                server.Route("game/hero/rank_up/", r => PowerUp(state, r, "hero_rank", "hero_rank_timer", "expected_rank"));
                server.Route("game/hero/gamestate/", r => HeroAnswer(state, r.User));
                server.Route("game/hero/equip_relic/", r => EquipRelic(state, r));
                server.Route("game/item/craft_relic/", r => CraftRelic(state, r));
                server.Route("game/city/assign_defence", r => AssignDefence(state, r));
                server.Route("game/combat/get_total_attack", r => TotalAttack(state, r));

                server.Route("game/nonessential/get_world_pve_instance", r =>
                {
                    _ = r.User;
                    JObject monster = Monster(state, r.Int("pve_instance_id"));
                    if (monster == null)
                    {
                        throw new GameError("The monster is gone.", "pve_not_found");
                    }
                    return Handlers.Answer(
                        ("pve_instance", new JObject { ["pve_id"] = monster["level"], ["instance_id"] = monster["object_id"], ["hitpoints"] = monster["hitpoints"], ["rating"] = null }),
                        ("world_state", state.WorldState(new[] { SegmentOf(state, monster.Value<int>("x"), monster.Value<int>("y")) })));
                });

                // Dragon equipment.
                server.Route("game/equipment/equip/", r => Equip(state, r, true));
                server.Route("game/equipment/clear/", r => Equip(state, r, false));
                server.Route("game/equipment/dispel/", r => Dispel(state, r));
                server.Route("game/equipment/craft/", r => Craft(state, r));
                server.Route("game/points/buy_crafting_speedup/", r => CraftingSpeedup(state, r));
                server.Route("game/poll/equipment/", r => EquipmentAnswer(state, r.User));
                server.Route("game/hero/speedup_tier_up/", r => HeroSpeedup(state, r, "hero_tier_timer", "expected_tier"));
                server.Route("game/hero/speedup_tier_up_with_tokens/", r => HeroSpeedup(state, r, "hero_tier_timer", "expected_tier"));
                server.Route("game/hero/speedup_rank_up/", r => HeroSpeedup(state, r, "hero_rank_timer", "expected_rank"));
            }

            #region The realm state of a player

            /// <summary>The account's realm part, made on first use.</summary>
            public static JObject Of(Account account)
            {
                if (account.Realm == null)
                {
                    account.Realm = new JObject { ["next_march_id"] = 1, ["marches"] = new JObject(), ["ended"] = new JObject() };
                }
                return account.Realm;
            }

            /// <summary>Where the city stands: where it teleported to, else a place on land spread by user id over the columns and rows new cities take.</summary>
            public static void CityPosition(ServerState state, Account account, out int x, out int y)
            {
                JObject realm = Of(account);
                y = realm.Value<int?>("y") ?? MapLayout.Spread(state, "city_rows", account.UserId * 53);
                x = realm.Value<int?>("x") ?? MapLayout.LandEastOf(state, MapLayout.Spread(state, "city_columns", account.UserId * 37), y);
            }

            private static int SegmentOf(ServerState state, int x, int y)
            {
                JObject world = state.World;
                int width = world.Value<int>("width");
                int segmentSize = world.Value<int>("segment_size");
                x = Math.Min(width - 1, Math.Max(0, x));
                y = Math.Min(world.Value<int>("height") - 1, Math.Max(0, y));
                return (y / segmentSize) * (width / segmentSize) + x / segmentSize;
            }

            private static string Key(int objectType, int objectId)
            {
                return objectType + "," + objectId;
            }

            private static JObject Marches(Account account)
            {
                return (JObject)Of(account)["marches"];
            }

            /// <summary>The clan the player is in; a pending join request is no membership.</summary>
            private static int? GroupId(Account account)
            {
                var info = account.City["group_info"] as JObject;
                return info == null || info.Value<int?>("role") == ROLE_PENDING ? null : info.Value<int?>("group_id");
            }

            private static string GroupTag(Account account)
            {
                return GroupId(account) == null ? null : account.City["group_info"].Value<string>("group_tag");
            }

            private static Account AccountOf(ServerState state, int userId)
            {
                return state.Accounts.FirstOrDefault(a => a.UserId == userId);
            }

            private static Account CityAt(ServerState state, int x, int y)
            {
                foreach (Account account in state.Accounts)
                {
                    int cx, cy;
                    CityPosition(state, account, out cx, out cy);
                    if (cx == x && cy == y)
                    {
                        return account;
                    }
                }
                return null;
            }

            private static bool Shielded(Account account)
            {
                return (Of(account).Value<int?>("shield_expiry_time") ?? 0) > ServerState.Now;
            }

            /// <summary>The city's level: its town hall's.</summary>
            private static int CityLevel(ServerState state, Account account)
            {
                var buildings = (JObject)state.Seed["tech_tree"]["buildings"];
                return ((JObject)account.City["user_lands"]).Properties().Select(p => p.Value as JObject)
                    .Where(land => land?.Value<int?>("building_id") is int id && buildings[id.ToString()]?.Value<int>("type") == BUILDING_TOWN_HALL)
                    .Select(land => land.Value<int?>("building_level") ?? 0).DefaultIfEmpty(1).Max();
            }

            /// <summary>
            /// The city's site as the realm map shows it: its level is the town hall's, its reinforcement
            /// capacity what its buildings and researches grant, and reinforcements stationed there add
            /// to its reinforcement size.
            /// </summary>
            private static JObject CitySite(ServerState state, Account account)
            {
                int x, y;
                CityPosition(state, account, out x, out y);
                ulong reinforcements = 0;
                foreach (Account other in state.Accounts)
                {
                    foreach (JObject march in Marches(other).Properties().Select(p => (JObject)p.Value))
                    {
                        if (march.Value<int>("object_type") == MARCH_DEFENSIVE && march.Value<int?>("stationing_object_id") == account.UserId && march.Value<int?>("stationing_model_type") == MODEL_SITE)
                        {
                            reinforcements += march.Value<ulong>("size");
                        }
                    }
                }
                int shieldExpiry = Of(account).Value<int?>("shield_expiry_time") ?? 0;
                return new JObject
                {
                    ["world_id"] = state.World.Value<int>("world_id"),
                    ["object_type"] = SITE_USER_CITY,
                    ["object_id"] = state.CitySiteId(account),
                    ["owner_user_id"] = account.UserId,
                    ["owner_username"] = account.Username,
                    ["owner_group_id"] = GroupId(account),
                    ["owner_group_name"] = GroupTag(account),
                    ["name"] = account.Username,
                    ["description"] = string.Empty,
                    ["timestamp"] = Of(account).Value<int?>("site_timestamp") ?? 0,
                    ["level"] = CityLevel(state, account),
                    ["size"] = state.Power(account),
                    ["state"] = shieldExpiry > ServerState.Now ? 1 : 0,
                    ["state_expiry_time"] = shieldExpiry > ServerState.Now ? (JToken)shieldExpiry : JValue.CreateNull(),
                    ["components"] = new JArray(
                        new JObject { ["model_type"] = MODEL_SITE, ["component_type"] = COMPONENT_REINFORCEMENT_CAP, ["component_id"] = 0, ["level"] = 0, ["size"] = (ulong)City.Query(state, account, "defensive_reinforcement_capacity", 0) },
                        new JObject { ["model_type"] = MODEL_SITE, ["component_type"] = COMPONENT_REINFORCEMENT_SIZE, ["component_id"] = 0, ["level"] = 0, ["size"] = reinforcements }),
                    ["x"] = x,
                    ["y"] = y,
                };
            }

            /// <summary>
            /// The world state's sites and marches of the given segments: every city standing in one, every
            /// march starting or ending in one, and as null every march ended lately there. Marches due are
            /// settled first.
            /// </summary>
            public static void FillWorldState(ServerState state, HashSet<int> segmentIds, JObject worldState)
            {
                Settle(state);
                var sites = (JObject)worldState["sites"];
                foreach (int segmentId in segmentIds)
                {
                    foreach (int monsterId in MonsterIds(state, segmentId))
                    {
                        JObject monster = Monster(state, monsterId);
                        sites[Key(SITE_WORLD_PVE, monsterId)] = monster;
                    }
                }
                FillGathering(state, segmentIds, worldState);
                var marches = (JObject)worldState["marches"];
                foreach (Account account in state.Accounts.ToList())
                {
                    if (segmentIds.Contains(state.CitySegmentId(account)))
                    {
                        sites[Key(SITE_USER_CITY, state.CitySiteId(account))] = CitySite(state, account);
                    }
                    foreach (JProperty march in Marches(account).Properties())
                    {
                        JObject m = (JObject)march.Value;
                        if (segmentIds.Contains(SegmentOf(state, m.Value<int>("source_x"), m.Value<int>("source_y"))) || segmentIds.Contains(SegmentOf(state, m.Value<int>("destination_x"), m.Value<int>("destination_y"))))
                        {
                            marches[march.Name] = m.DeepClone();
                        }
                    }
                    foreach (JProperty ended in ((JObject)Of(account)["ended"]).Properties())
                    {
                        if (segmentIds.Contains(ended.Value.Value<int>("segment_id")))
                        {
                            marches[ended.Name] = null;
                        }
                    }
                }
            }

            /// <summary>A world state holding one march (or its removal) and the cities at its two ends.</summary>
            private static JObject MarchState(ServerState state, JObject march, string key)
            {
                if (march == null)
                {
                    // An ended march is answered from where it ended: its removal with the cities there (a
                    // teleport's owner at the new place), while the server still keeps those ends.
                    var ends = state.Accounts.SelectMany(a => ((JObject)Of(a)["ended"]).Properties())
                        .Where(p => p.Name == key || p.Name == key + ",1").Select(p => p.Value.Value<int>("segment_id")).ToList();
                    if (ends.Count > 0)
                    {
                        return state.WorldState(ends.Distinct());
                    }
                    return new JObject { ["marches"] = new JObject { [key] = null }, ["sites"] = new JObject(), ["activities"] = new JObject(), ["segments"] = new JObject() };
                }
                var segments = new[]
                {
                    SegmentOf(state, march.Value<int>("source_x"), march.Value<int>("source_y")),
                    SegmentOf(state, march.Value<int>("destination_x"), march.Value<int>("destination_y")),
                };
                return state.WorldState(segments.Distinct());
            }

            private static JObject FindMarch(ServerState state, int marchType, int marchId)
            {
                Settle(state);
                string key = Key(marchType, marchId);
                return state.Accounts.Select(a => Marches(a)[key] as JObject).FirstOrDefault(m => m != null);
            }

            #endregion

            #region Troops and resources

            private static JObject TroopPool(Account account, int poolType, int poolId, bool create)
            {
                var troops = (JObject)account.City["user_troops"];
                var pools = troops[poolType.ToString()] as JObject;
                if (pools == null)
                {
                    if (!create)
                    {
                        return null;
                    }
                    troops[poolType.ToString()] = pools = new JObject();
                }
                var pool = pools[poolId.ToString()] as JObject;
                if (pool == null && create)
                {
                    pools[poolId.ToString()] = pool = new JObject { ["amount"] = new JObject(), ["injured_amount"] = new JObject(), ["version"] = 0 };
                }
                return pool;
            }

            /// <summary>Every pool carries the same, raised version, so the client takes the whole snapshot.</summary>
            private static void TroopsChanged(ServerState state, Account account)
            {
                var pools = ((JObject)account.City["user_troops"]).Properties().SelectMany(p => ((JObject)p.Value).Properties()).Select(p => (JObject)p.Value).ToList();
                ulong version = pools.Select(p => p.Value<ulong?>("version") ?? 0).DefaultIfEmpty(0UL).Max() + 1;
                foreach (JObject pool in pools)
                {
                    pool["version"] = version;
                }
                state.MarkChanged();
            }

            private static void AddTroops(JObject amounts, IEnumerable<KeyValuePair<string, ulong>> troops, bool add)
            {
                foreach (var troop in troops)
                {
                    ulong current = amounts.Value<ulong?>(troop.Key) ?? 0;
                    ulong next = add ? current + troop.Value : current - Math.Min(current, troop.Value);
                    if (next == 0)
                    {
                        amounts.Remove(troop.Key);
                    }
                    else
                    {
                        amounts[troop.Key] = next;
                    }
                }
            }

            private static JObject TroopStats(ServerState state, string troopId)
            {
                return state.Seed["tech_tree"]["troops"][troopId]?["stats"]?["1"] as JObject;
            }

            private static double Sum(ServerState state, IEnumerable<KeyValuePair<string, ulong>> troops, string stat)
            {
                return troops.Sum(t => (TroopStats(state, t.Key)?.Value<double?>(stat) ?? 0) * t.Value);
            }

            /// <summary>The city's resources, brought up to now at their rates first, as the city's answers bring them.</summary>
            private static JObject Resources(Account account)
            {
                City.Produce(account, ServerState.Now);
                return (JObject)account.City["resources"];
            }

            private static long ResourceAmount(Account account, int resourceId)
            {
                return Resources(account)[resourceId.ToString()]?.Value<long?>("amount") ?? 0;
            }

            private static void AddResource(Account account, int resourceId, long amount)
            {
                var resource = Resources(account)[resourceId.ToString()] as JObject;
                if (resource == null)
                {
                    Resources(account)[resourceId.ToString()] = resource = new JObject { ["amount"] = 0, ["rate"] = 0, ["cap"] = null, ["production_cap"] = null };
                }
                resource["amount"] = Math.Max(0, resource.Value<long>("amount") + amount);
            }

            private static int Points(Account account)
            {
                return account.City["bank_account"].Value<int>("points");
            }

            private static void TakePoints(ServerState state, Account account, int cost)
            {
                if (Points(account) < cost)
                {
                    throw new GameError("Not enough jewels.", "not_enough_points");
                }
                account.City["bank_account"]["points"] = Points(account) - cost;
                state.MarkChanged();
            }

            private static JObject Items(Account account)
            {
                if (!(account.City["user_items"] is JObject))
                {
                    account.City["user_items"] = new JObject();
                }
                return (JObject)account.City["user_items"];
            }

            private static void UseItem(ServerState state, Account account, int itemId, string missing)
            {
                var item = Items(account)[itemId.ToString()] as JObject;
                if (item == null || item.Value<int>("count") <= 0)
                {
                    throw new GameError(missing, "item_not_owned");
                }
                item["count"] = item.Value<int>("count") - 1;
                item["last_modified"] = ServerState.Now;
                state.MarkChanged();
            }

            #endregion

            #region Sending and settling marches

            /// <summary>
            /// A new march from the player's city: the target must be on the map and fit the march type,
            /// the troops (and dragons) must be in the city, and what the march needs (a scout's gold, the
            /// resources sent, a teleport item) is taken. Answers UserMarchPacket and the changed stores.
            /// </summary>
            private static JObject SendMarch(ServerState state, Request r, int marchType)
            {
                Account user = r.User;
                Settle(state);
                JObject world = state.World;
                int targetX = r.Int("target_x", -1);
                int targetY = r.Int("target_y", -1);
                if (targetX < 0 || targetY < 0 || targetX >= world.Value<int>("width") || targetY >= world.Value<int>("height"))
                {
                    throw new GameError("That place is not on the map.", "invalid_coordinate");
                }
                int cityX, cityY;
                CityPosition(state, user, out cityX, out cityY);
                Account target = CityAt(state, targetX, targetY);
                int targetType = marchType == MARCH_CASTING ? 0 : marchType == MARCH_RESOURCE ? SITE_USER_CITY : r.Int("target_type");
                JObject monster = null;
                var troops = new List<KeyValuePair<string, ulong>>();
                foreach (var troop in JObject.Parse(string.IsNullOrEmpty(r.Text("troops")) || r.Text("troops") == "null" ? "{}" : r.Text("troops")).Properties())
                {
                    if (troop.Value.Value<ulong>() > 0)
                    {
                        troops.Add(new KeyValuePair<string, ulong>(troop.Name, troop.Value.Value<ulong>()));
                    }
                }
                List<int> heroes = string.IsNullOrEmpty(r.Text("heroes")) || r.Text("heroes") == "null" ? new List<int>() : JArray.Parse(r.Text("heroes")).Select(h => h.Value<int>()).ToList();
                var resources = new List<KeyValuePair<int, long>>();

                switch (marchType)
                {
                    case MARCH_CASTING:
                        if (r.Int("spell_id") != TELEPORT_SPELL_ID)
                        {
                            throw new GameError("That spell cannot be cast on the map.", "invalid_spell");
                        }
                        if (Marches(user).Count > 0)
                        {
                            throw new GameError("Cannot teleport while having active marches outside of your city. Recall first.", "active_marches");
                        }
                        if (target != null)
                        {
                            throw new GameError("Another city stands there.", "tile_occupied");
                        }
                        if (NodeIds(state, SegmentOf(state, targetX, targetY)).Select(id => Node(state, id, false)).Any(n => n != null && n.Value<int>("x") == targetX && n.Value<int>("y") == targetY))
                        {
                            throw new GameError("A resource node stands there.", "tile_occupied");
                        }
                        if (!MapLayout.IsLand(state, targetX, targetY))
                        {
                            throw new GameError("A city cannot stand on the sea.", "invalid_coordinate");
                        }
                        break;
                    case MARCH_GATHERING:
                    case MARCH_RALLY_JOIN:
                        CheckGatheringOrJoin(state, user, r, marchType, target, troops, heroes);
                        break;
                    default:
                        if (targetType == SITE_WORLD_PVE && (marchType == MARCH_OFFENSIVE || marchType == MARCH_SCOUTING))
                        {
                            monster = Monster(state, r.Int("target_id"));
                            if (monster == null || monster.Value<int>("x") != targetX || monster.Value<int>("y") != targetY)
                            {
                                throw new GameError("The monster is gone.", "invalid_target");
                            }
                            break;
                        }
                        if (targetType != SITE_USER_CITY || target == null || r.Int("target_id") != state.CitySiteId(target))
                        {
                            throw new GameError("There is no such target there.", "invalid_target");
                        }
                        if (target == user)
                        {
                            throw new GameError("That is your own city.", "invalid_target");
                        }
                        break;
                }
                if (marchType != MARCH_CASTING && !MapLayout.Reaches(state, cityX, cityY, targetX, targetY, marchType))
                {
                    throw new GameError("Your troops cannot cross the sea to that island.", "unreachable");
                }
                bool clanMate = target != null && GroupId(user) != null && GroupId(user) == GroupId(target);
                if ((marchType == MARCH_OFFENSIVE || marchType == MARCH_SCOUTING) && clanMate)
                {
                    throw new GameError("You cannot attack a clan mate.", "clan_mate");
                }
                if ((marchType == MARCH_OFFENSIVE || marchType == MARCH_SCOUTING) && target != null && Shielded(target))
                {
                    throw new GameError("That city is protected by a shield.", "target_shielded");
                }
                if ((marchType == MARCH_DEFENSIVE || marchType == MARCH_RESOURCE) && !clanMate)
                {
                    throw new GameError("Only clan mates can be reinforced or sent resources.", "not_clan_mate");
                }
                if (marchType == MARCH_OFFENSIVE || marchType == MARCH_DEFENSIVE || marchType == MARCH_GATHERING || marchType == MARCH_RALLY_JOIN)
                {
                    if (troops.Count == 0)
                    {
                        throw new GameError("Pick some troops first!", "no_troops");
                    }
                    JObject city = (JObject)TroopPool(user, POOL_CITY, 1, true)["amount"];
                    foreach (var troop in troops)
                    {
                        if ((city.Value<ulong?>(troop.Key) ?? 0) < troop.Value)
                        {
                            throw new GameError("Not enough troops in the city.", "not_enough_troops");
                        }
                    }
                    var userHeroes = user.City["user_heroes"] as JObject ?? new JObject();
                    foreach (int hero in heroes)
                    {
                        if (userHeroes[hero.ToString()] == null)
                        {
                            throw new GameError("You have no such dragon.", "hero_not_owned");
                        }
                    }
                }
                if (marchType == MARCH_SCOUTING)
                {
                    // A city above the scout's own level costs more, one step a level, as the client reckons it.
                    var costs = (JArray)state.Config["pricing"]["scout_res1_costs"];
                    int step = target == null ? 0 : Math.Max(0, Math.Min(CityLevel(state, target) - CityLevel(state, user), costs.Count - 1));
                    long cost = costs[step].Value<long>();
                    if (ResourceAmount(user, 1) < cost)
                    {
                        throw new GameError("Not enough gold to scout.", "not_enough_resources");
                    }
                    AddResource(user, 1, -cost);
                }
                if (marchType == MARCH_RESOURCE)
                {
                    for (int id = 1; id <= 4; id++)
                    {
                        long amount = r.Has("res" + id) ? long.Parse(r.Text("res" + id)) : 0;
                        if (amount < 0 || amount > ResourceAmount(user, id))
                        {
                            throw new GameError("Not enough resources to send.", "not_enough_resources");
                        }
                        if (amount > 0)
                        {
                            resources.Add(new KeyValuePair<int, long>(id, amount));
                        }
                    }
                    if (resources.Count == 0)
                    {
                        throw new GameError("Pick some resources first!", "no_resources");
                    }
                    foreach (var resource in resources)
                    {
                        AddResource(user, resource.Key, -resource.Value);
                    }
                }
                if (marchType == MARCH_CASTING)
                {
                    UseItem(state, user, TELEPORT_SPELL_ID, "You have no teleport.");
                }
                if ((marchType == MARCH_OFFENSIVE || marchType == MARCH_SCOUTING) && target != null)
                {
                    // Attacking or scouting a city breaks one's own shield.
                    Of(user)["shield_expiry_time"] = 0;
                }

                JObject realm = Of(user);
                int marchId = user.UserId * 100000 + realm.Value<int>("next_march_id");
                realm["next_march_id"] = realm.Value<int>("next_march_id") + 1;
                int now = ServerState.Now;
                int delay = 0;
                int level = 1;
                if (marchType == MARCH_OFFENSIVE && r.Has("rally_duration"))
                {
                    if (!((JArray)state.Config["rally_durations"]).Any(d => d.Value<int>() == r.Int("rally_duration")))
                    {
                        throw new GameError("That rally duration is not offered.", "invalid_rally_duration");
                    }
                    delay = r.Int("rally_duration");
                    level = 2;
                }
                delay += Math.Max(0, r.Int("departure_delay"));

                var components = new JArray();
                foreach (var troop in troops)
                {
                    components.Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_TROOP, ["component_id"] = int.Parse(troop.Key), ["level"] = 1, ["size"] = troop.Value });
                }
                foreach (int hero in heroes)
                {
                    components.Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_DRAGON, ["component_id"] = hero, ["level"] = user.City["user_heroes"][hero.ToString()].Value<int?>("level") ?? 1, ["size"] = 1 });
                }
                foreach (var resource in resources)
                {
                    components.Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_RESOURCE, ["component_id"] = resource.Key, ["level"] = 0, ["size"] = resource.Value });
                }
                if (marchType == MARCH_CASTING)
                {
                    components.Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_SPELL, ["component_id"] = TELEPORT_SPELL_ID, ["level"] = r.Int("spell_level", 1), ["size"] = 1 });
                }

                var march = new JObject
                {
                    ["world_id"] = world.Value<int>("world_id"),
                    ["object_type"] = marchType,
                    ["object_id"] = marchId,
                    ["owner_user_id"] = user.UserId,
                    ["owner_username"] = user.Username,
                    ["owner_group_id"] = GroupId(user),
                    ["owner_group_name"] = GroupTag(user),
                    ["name"] = user.Username,
                    ["description"] = monster != null ? monster.Value<string>("name") + ",,,," : Description(target, targetX, targetY, marchType == MARCH_DEFENSIVE ? state.CitySiteId(target) : (int?)null),
                    ["level"] = level,
                    ["size"] = (ulong)troops.Sum(t => (decimal)t.Value),
                    ["state"] = 0,
                    ["state_expiry_time"] = null,
                    ["components"] = components,
                    ["source_site_object_type"] = SITE_USER_CITY,
                    ["source_site_object_id"] = state.CitySiteId(user),
                    ["destination_site_object_type"] = monster != null ? SITE_WORLD_PVE : target == null ? null : (JToken)SITE_USER_CITY,
                    ["destination_site_object_id"] = monster != null ? monster["object_id"] : target == null ? null : (JToken)state.CitySiteId(target),
                    ["stationing_model_type"] = null,
                    ["stationing_object_type"] = null,
                    ["stationing_object_id"] = null,
                    ["departure_time"] = now,
                };
                double tilesPerSecond = marchType == MARCH_CASTING ? 0 : Speed(state, troops);
                Move(march, cityX, cityY, targetX, targetY, now + delay, tilesPerSecond, marchType == MARCH_CASTING ? CASTING_SECONDS : (int?)null);
                march["departure_time"] = now;
                Marches(user)[Key(marchType, marchId)] = march;
                SetOut(state, user, march, r);

                if (troops.Count > 0)
                {
                    AddTroops((JObject)TroopPool(user, POOL_CITY, 1, true)["amount"], troops, false);
                    AddTroops((JObject)TroopPool(user, POOL_MARCH, marchId, true)["amount"], troops, true);
                    TroopsChanged(state, user);
                }
                state.MarkChanged();
                return MarchPacket(state, user, march);
            }

            /// <summary>
            /// The player whose city a march heads for sees it set out (or the given player, whose city it headed for or who
            /// owns it, sees it turn back): its world state is pushed to that player's subscription to the map's segments.
            /// </summary>
            private static JObject Told(GameServer server, JObject packet, int? target = null)
            {
                var march = packet["world_state"]["marches"][Key(packet.Value<int>("request_march_type"), packet.Value<int>("request_march_id"))] as JObject;
                if ((target ?? (march != null && march.Value<int?>("destination_site_object_type") == SITE_USER_CITY ? march.Value<int?>("destination_site_object_id") : null)) is int userId)
                {
                    server.PushToChannel("/game/subscribe/segment/", null, new JObject { ["world_state"] = packet["world_state"].DeepClone(), ["server_time"] = ServerState.Now }, userId);
                }
                return packet;
            }

            /// <summary>The target's name, clan id, clan tag, activity id (a reinforcement's: the city's site) and initiator id, as the client splits them.</summary>
            private static string Description(Account target, int x, int y, int? activity)
            {
                string name = target == null ? "(" + x + "," + y + ")" : target.Username;
                return string.Join(",", name, GroupId(target ?? new Account { City = new JObject() })?.ToString() ?? string.Empty, target == null ? string.Empty : GroupTag(target) ?? string.Empty, activity?.ToString() ?? string.Empty, string.Empty);
            }

            /// <summary>The slowest troop sets the pace; a march without troops goes at the base pace.</summary>
            private static double Speed(ServerState state, IEnumerable<KeyValuePair<string, ulong>> troops)
            {
                double slowest = troops.Select(t => TroopStats(state, t.Key)?.Value<double?>("march_speed") ?? 1.0).DefaultIfEmpty(1.0).Min();
                return BASE_TILES_PER_SECOND * (state.Config.Value<double?>("march_speed_base") ?? 1.0) * slowest;
            }

            /// <summary>Sets the march on its way from (x0,y0) at the start time to (x1,y1); seconds, if given, fixes the travel time.</summary>
            private static void Move(JObject march, int x0, int y0, int x1, int y1, int start, double tilesPerSecond, int? seconds = null)
            {
                double distance = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                int travel = seconds ?? Math.Max(1, (int)Math.Ceiling(distance / tilesPerSecond));
                march["source_x"] = x0;
                march["source_y"] = y0;
                march["destination_x"] = x1;
                march["destination_y"] = y1;
                march["source_time"] = start;
                march["destination_time"] = start + travel;
                march["arrival_time"] = start + travel;
                march["speed"] = distance / travel;
                march["timestamp"] = ServerState.Now;
            }

            /// <summary>UserMarchPacket: the march's world state with the key of the march asked for, and the stores it changed.</summary>
            private static JObject MarchPacket(ServerState state, Account user, JObject march)
            {
                JObject worldState = MarchState(state, march, Key(march.Value<int>("object_type"), march.Value<int>("object_id")));
                return Handlers.Answer(
                    ("world_state", worldState),
                    ("request_march_type", march.Value<int>("object_type")),
                    ("request_march_id", march.Value<int>("object_id")),
                    ("user_troops", user.City["user_troops"]),
                    ("resources", Resources(user)),
                    ("user_items", user.City["user_items"]),
                    ("user_city", state.UserCity(user)),
                    ("bank_account", user.City["bank_account"]));
            }

            /// <summary>Turns the march back home from where it is now.</summary>
            private static void Return(ServerState state, Account owner, JObject march, int now)
            {
                int x, y;
                Position(march, now, out x, out y);
                int cityX, cityY;
                CityPosition(state, owner, out cityX, out cityY);
                var troops = TroopsOf(march);
                march["destination_site_object_type"] = SITE_USER_CITY;
                march["destination_site_object_id"] = state.CitySiteId(owner);
                march["source_site_object_type"] = null;
                march["source_site_object_id"] = null;
                march["stationing_model_type"] = null;
                march["stationing_object_type"] = null;
                march["stationing_object_id"] = null;
                Move(march, x, y, cityX, cityY, now, Speed(state, troops) * (march.Value<int?>("state") == 1 ? SpeedupFactor(state) : 1.0));
                state.MarkChanged();
            }

            private static void Position(JObject march, int now, out int x, out int y)
            {
                int start = march.Value<int>("source_time");
                int end = march.Value<int>("destination_time");
                double progress = end <= start ? 1 : Math.Min(1, Math.Max(0, (now - start) / (double)(end - start)));
                x = (int)Math.Round(march.Value<int>("source_x") + (march.Value<int>("destination_x") - march.Value<int>("source_x")) * progress);
                y = (int)Math.Round(march.Value<int>("source_y") + (march.Value<int>("destination_y") - march.Value<int>("source_y")) * progress);
            }

            private static List<KeyValuePair<string, ulong>> TroopsOf(JObject march)
            {
                return march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_TROOP && c.Value<ulong>("size") > 0)
                    .Select(c => new KeyValuePair<string, ulong>(c.Value<int>("component_id").ToString(), c.Value<ulong>("size"))).ToList();
            }

            private static bool IsReturning(JObject march)
            {
                return march.Value<int?>("destination_site_object_type") == SITE_USER_CITY && march.Value<int?>("destination_site_object_id") == march.Value<int>("owner_user_id");
            }

            /// <summary>Settles every march whose arrival has come (a return trip starts now, so it is due later).</summary>
            public static void Settle(ServerState state)
            {
                int now = ServerState.Now;
                foreach (Account account in state.Accounts.ToList())
                {
                    JObject ended = (JObject)Of(account)["ended"];
                    foreach (JProperty old in ended.Properties().Where(p => p.Value.Value<int>("time") + ENDED_KEEP_SECONDS < now).ToList())
                    {
                        old.Remove();
                        state.MarkChanged();
                    }
                    foreach (JProperty property in Marches(account).Properties().ToList())
                    {
                        var march = (JObject)property.Value;
                        if (march.Value<int>("destination_time") > now || march.Value<int?>("stationing_model_type") != null)
                        {
                            continue;
                        }
                        if (IsReturning(march))
                        {
                            Home(state, account, property.Name, march, now);
                        }
                        else
                        {
                            Arrive(state, account, march, now);
                        }
                    }
                }
                SettleActivities(state, now);
            }

            /// <summary>A march back home: its troops rejoin the city, what it carries goes to the city's stores.</summary>
            private static void Home(ServerState state, Account owner, string key, JObject march, int now)
            {
                int marchId = march.Value<int>("object_id");
                JObject pool = TroopPool(owner, POOL_MARCH, marchId, false);
                if (pool != null)
                {
                    AddTroops((JObject)TroopPool(owner, POOL_CITY, 1, true)["amount"], ((JObject)pool["amount"]).Properties().Select(p => new KeyValuePair<string, ulong>(p.Name, p.Value.Value<ulong>())), true);
                    ((JObject)owner.City["user_troops"][POOL_MARCH.ToString()]).Remove(marchId.ToString());
                    TroopsChanged(state, owner);
                }
                foreach (JToken resource in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_RESOURCE))
                {
                    AddResource(owner, resource.Value<int>("component_id"), resource.Value<long>("size"));
                }
                foreach (JToken spell in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_SPELL))
                {
                    // An unfinished teleport gives its item back.
                    var item = Items(owner)[spell.Value<int>("component_id").ToString()] as JObject;
                    Items(owner)[spell.Value<int>("component_id").ToString()] = new JObject { ["count"] = (item?.Value<int>("count") ?? 0) + 1, ["counter_unit_id"] = spell.Value<int>("component_id"), ["last_modified"] = now };
                }
                End(state, owner, key, march, now);
            }

            private static void End(ServerState state, Account owner, string key, JObject march, int now)
            {
                Marches(owner).Remove(key);
                ((JObject)Of(owner)["ended"])[key] = new JObject
                {
                    ["time"] = now,
                    ["segment_id"] = SegmentOf(state, march.Value<int>("source_x"), march.Value<int>("source_y")),
                };
                var again = new JObject { ["time"] = now, ["segment_id"] = SegmentOf(state, march.Value<int>("destination_x"), march.Value<int>("destination_y")) };
                if (again.Value<int>("segment_id") != ((JObject)Of(owner)["ended"])[key].Value<int>("segment_id"))
                {
                    ((JObject)Of(owner)["ended"])[key + ",1"] = again;
                }
                state.MarkChanged();
            }

            /// <summary>A march reaching its target.</summary>
            private static void Arrive(ServerState state, Account owner, JObject march, int now)
            {
                int marchType = march.Value<int>("object_type");
                string key = Key(marchType, march.Value<int>("object_id"));
                int? targetId = march.Value<int?>("destination_site_object_id");
                bool city = march.Value<int?>("destination_site_object_type") == SITE_USER_CITY;
                Account target = targetId == null || !city ? null : state.Accounts.FirstOrDefault(a => state.CitySiteId(a) == targetId);
                switch (marchType)
                {
                    case MARCH_CASTING:
                        bool free = CityAt(state, march.Value<int>("destination_x"), march.Value<int>("destination_y")) == null;
                        if (free)
                        {
                            // The city moves; its shield does not go with it.
                            Of(owner)["x"] = march.Value<int>("destination_x");
                            Of(owner)["y"] = march.Value<int>("destination_y");
                            Of(owner)["shield_expiry_time"] = 0;
                            Of(owner)["last_casting_time"] = now;
                            Of(owner)["site_timestamp"] = now;
                            End(state, owner, key, march, now);
                        }
                        else
                        {
                            Return(state, owner, march, now);
                        }
                        state.AddNotice(owner, NOTICE_CASTING_RESULT, free ? "Teleport done." : "Another city stands there.");
                        var notice = (JObject)owner.Notices.Last;
                        notice["data"]["success"] = free;
                        notice["data"]["spell_id"] = TELEPORT_SPELL_ID;
                        PushNotice(state, owner);
                        return;
                    case MARCH_DEFENSIVE:
                        if (target != null)
                        {
                            march["stationing_model_type"] = MODEL_SITE;
                            march["stationing_object_type"] = SITE_USER_CITY;
                            march["stationing_object_id"] = state.CitySiteId(target);
                            march["timestamp"] = now;
                            state.MarkChanged();
                            return;
                        }
                        break;
                    case MARCH_RESOURCE:
                        var received = new JObject();
                        if (target != null && GroupId(target) != null && GroupId(target) == GroupId(owner))
                        {
                            // The sender's sending tax (a percentage, as the send dialog shows it) is taken from each resource.
                            double tax = City.Attribute(state, owner, "resource_sending_tax");
                            foreach (JToken resource in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_RESOURCE).ToList())
                            {
                                long size = resource.Value<long>("size");
                                long delivered = size - (long)(size * (tax / 100));
                                AddResource(target, resource.Value<int>("component_id"), delivered);
                                received[resource.Value<string>("component_id")] = delivered;
                                resource.Remove();
                            }
                        }
                        ResourcesNotices(state, owner, target, march, received);
                        break;
                    case MARCH_SCOUTING:
                        Scout(state, owner, target, targetId == null || city ? null : Monster(state, targetId.Value), march, now);
                        break;
                    case MARCH_GATHERING:
                    case MARCH_RALLY_JOIN:
                        if (Station(state, owner, march, now))
                        {
                            return;
                        }
                        break;
                    case MARCH_OFFENSIVE:
                        RallyLoan loan = LendRallyTroops(state, owner, march);
                        if (target != null)
                        {
                            Fight(state, owner, target, march);
                        }
                        else if (march.Value<int?>("destination_site_object_type") == SITE_WORLD_PVE && Monster(state, targetId.Value) != null)
                        {
                            FightMonster(state, owner, march, targetId.Value, now);
                        }
                        TakeBackRallyTroops(state, owner, march, loan);
                        break;
                }
                Return(state, owner, march, now);
                if (TroopsOf(march).Count == 0 && marchType == MARCH_OFFENSIVE)
                {
                    // Nobody is left to come back.
                    Home(state, owner, key, march, now);
                }
            }

            /// <summary>
            /// The attack's total against the city's total defence: each side loses the share of its
            /// troops that the other side's strength has of both; a winning attacker loads what its
            /// survivors can carry, up to half of each of the city's resources, and what it took is
            /// the city's recovery pack, pushed to its owner. The report lists both sides and the loot.
            /// </summary>
            private static void Fight(ServerState state, Account attacker, Account defender, JObject march)
            {
                var attacking = TroopsOf(march);
                JObject defending = (JObject)TroopPool(defender, POOL_CITY, 1, true)["amount"];
                var defenders = defending.Properties().Select(p => new KeyValuePair<string, ulong>(p.Name, p.Value.Value<ulong>())).ToList();
                double attack = Sum(state, attacking, "attack");
                double defence = Sum(state, defenders, "defence");
                if (attack + defence <= 0)
                {
                    return;
                }
                double attackerLoss = defence / (attack + defence);
                double defenderLoss = attack / (attack + defence);
                AddTroops(defending, defenders.Select(t => new KeyValuePair<string, ulong>(t.Key, (ulong)Math.Floor(t.Value * defenderLoss))), false);
                JObject pool = (JObject)TroopPool(attacker, POOL_MARCH, march.Value<int>("object_id"), true)["amount"];
                var lost = attacking.Select(t => new KeyValuePair<string, ulong>(t.Key, (ulong)Math.Floor(t.Value * attackerLoss))).ToList();
                AddTroops(pool, lost, false);
                state.AddKills(attacker, defenders.Sum(t => (long)Math.Floor(t.Value * defenderLoss)));
                state.AddKills(defender, lost.Sum(t => (long)t.Value));
                foreach (JToken component in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_TROOP))
                {
                    component["size"] = pool.Value<ulong?>(component.Value<int>("component_id").ToString()) ?? 0;
                }
                march["size"] = TroopsOf(march).Sum(t => (long)t.Value);
                var loots = new JArray();
                if (attack > defence)
                {
                    double carry = Sum(state, TroopsOf(march), "load");
                    var pack = defender.City["recovery_resources"] as JObject ?? new JObject { ["res1"] = 0, ["res2"] = 0, ["res3"] = 0, ["res4"] = 0 };
                    for (int id = 1; id <= 3 && carry > 0; id++)
                    {
                        long loot = (long)Math.Min(carry, ResourceAmount(defender, id) / 2);
                        if (loot > 0)
                        {
                            AddResource(defender, id, -loot);
                            ((JArray)march["components"]).Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_RESOURCE, ["component_id"] = id, ["level"] = 0, ["size"] = loot });
                            loots.Add(new JObject { ["reward_type"] = REWARD_RESOURCE, ["reward_id"] = id, ["amount"] = loot });
                            pack["res" + id] = (pack.Value<long?>("res" + id) ?? 0) + loot;
                            carry -= loot;
                        }
                    }
                    if (loots.Count > 0)
                    {
                        defender.City["recovery_resources"] = pack;
                        if (servers.TryGetValue(state, out GameServer server))
                        {
                            PushToPlayer(server, defender, Handlers.Answer(("recovery_resources", pack.DeepClone())));
                        }
                    }
                }
                TroopsChanged(state, defender);
                TroopsChanged(state, attacker);
                int x, y;
                CityPosition(state, defender, out x, out y);
                JObject combat = CombatReport(state, attacker, march, SITE_USER_CITY, defender.UserId, defender.Username, GroupId(defender), x, y, attack > defence, true);
                combat["participants"] = new JArray(Participant(attacker, COMBAT_SIDE_ATTACKER, attack, attacking, attackerLoss, FoughtHeroes(attacker, MarchHeroes(march), 0)),
                    Participant(defender, COMBAT_SIDE_DEFENDER, defence, defenders, defenderLoss, FoughtHeroes(defender, DefendingHeroes(defender), 0)));
                combat["loots"] = new JObject { [attacker.UserId.ToString()] = loots };
                Report(state, attacker, "combats", "combat_instance_id", NOTICE_COMBAT, combat, "Your troops fought " + defender.Username + ".");
                Report(state, defender, "combats", "combat_instance_id", NOTICE_COMBAT, combat, attacker.Username + " attacked your city.");
            }

            /// <summary>One side of a fight as the report's CombatParticipant reads it: its strength, its dragons, and of each troop kind sent the share lost (killed; the fight injures none) and the rest survived.</summary>
            private static JObject Participant(Account owner, int side, double strength, List<KeyValuePair<string, ulong>> sent, double loss, JObject heroes)
            {
                return new JObject
                {
                    ["owner_type"] = SITE_USER_CITY,
                    ["owner_id"] = owner.UserId,
                    ["owner_name"] = owner.Username,
                    ["owner_group_id"] = GroupId(owner),
                    ["owner_group_name"] = GroupTag(owner),
                    ["side"] = side,
                    ["action"] = COMBAT_ACTION_INITIATE,
                    ["attack_base"] = (long)strength,
                    ["attack_total"] = (long)strength,
                    ["heroes"] = heroes,
                    ["troops"] = new JObject(sent.Select(t => new JProperty(t.Key, new JObject
                    {
                        ["troop_id"] = int.Parse(t.Key),
                        ["level"] = 1,
                        ["survived_amount"] = t.Value - (ulong)Math.Floor(t.Value * loss),
                        ["injured_amount"] = 0,
                        ["killed_amount"] = (ulong)Math.Floor(t.Value * loss),
                        ["garrisoned_amount"] = 0,
                    }))),
                };
            }

            /// <summary>The dragons a march took along.</summary>
            private static IEnumerable<int> MarchHeroes(JObject march)
            {
                return march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_DRAGON).Select(c => c.Value<int>("component_id"));
            }

            /// <summary>The dragons that defend a city: hatched, chosen to defend and not away on a march.</summary>
            private static IEnumerable<int> DefendingHeroes(Account owner)
            {
                var away = Marches(owner).Properties().SelectMany(m => MarchHeroes((JObject)m.Value)).ToList();
                return Heroes(owner).Properties().Where(h => h.Value.Value<bool>("active") && h.Value.Value<bool>("defending")).Select(h => int.Parse(h.Name)).Where(h => !away.Contains(h)).ToList();
            }

            /// <summary>Each dragon of a side as the report's CombatHero reads it: its tier, rank and level, and its experience before the fight and after what the fight gives it.</summary>
            private static JObject FoughtHeroes(Account owner, IEnumerable<int> heroTypes, long gained)
            {
                var heroes = new JObject();
                foreach (int heroType in heroTypes)
                {
                    if (Heroes(owner)[heroType.ToString()] is JObject hero)
                    {
                        long experience = hero.Value<long>("experience");
                        heroes[heroType.ToString()] = new JObject
                        {
                            ["hero_type"] = heroType, ["hero_tier"] = hero["hero_tier"], ["hero_rank"] = hero["hero_rank"], ["level"] = hero["level"],
                            ["experience_before"] = experience, ["experience_after"] = experience + gained, ["hitpoints"] = 0, ["start_hitpoints"] = 0,
                        };
                    }
                }
                return heroes;
            }

            /// <summary>A battle report as the client's Combat reads it.</summary>
            private static JObject CombatReport(ServerState state, Account attacker, JObject march, int defenderType, int defenderId, string defenderName, int? defenderGroupId, int x, int y, bool success, bool survived)
            {
                int now = ServerState.Now;
                return new JObject
                {
                    ["combat_instance_id"] = march.Value<int>("object_id"),
                    ["attacker_type"] = SITE_USER_CITY,
                    ["attacker_id"] = attacker.UserId,
                    ["attacker_name"] = attacker.Username,
                    ["attacker_group_id"] = GroupId(attacker),
                    ["attacker_group_name"] = GroupTag(attacker),
                    ["defender_type"] = defenderType,
                    ["defender_id"] = defenderId,
                    ["defender_name"] = defenderName,
                    ["defender_group_id"] = defenderGroupId,
                    ["x"] = x,
                    ["y"] = y,
                    ["site_type"] = defenderType,
                    ["site_id"] = defenderId,
                    ["attacker_reinforce_size"] = 0,
                    ["defender_reinforce_size"] = 0,
                    ["attacker_success"] = success,
                    ["target_survival"] = survived,
                    ["rally_duration"] = march.Value<int>("source_time") - march.Value<int>("departure_time"),
                    ["start_time"] = now,
                    ["end_time"] = now,
                    ["collected"] = false,
                    ["viewed"] = false,
                    ["participants"] = new JArray(),
                    ["loots"] = new JObject(),
                    ["timestamp"] = now,
                    ["completed"] = true,
                };
            }

            /// <summary>Files a report under the player's reports of that kind with the notice that leads to it (its deletion handle is the report's id), pushed to the player.</summary>
            private static void Report(ServerState state, Account player, string kind, string idKey, int noticeType, JObject report, string message)
            {
                if (!(player.City[kind] is JObject))
                {
                    player.City[kind] = new JObject();
                }
                int id = report.Value<int>(idKey);
                player.City[kind][id.ToString()] = report.DeepClone();
                state.AddNotice(player, noticeType, message);
                var data = (JObject)player.Notices.Last["data"];
                data[idKey] = id;
                data["deletion_handle"] = id;
                if (noticeType == NOTICE_COMBAT)
                {
                    player.City["combat_last_update_time"] = report.Value<int>("timestamp");
                }
                PushNotice(state, player, kind, id);
            }

            /// <summary>
            /// Files a notice of a march's outcome with what the inbox row, its dialog and the toast read:
            /// who it came from, the march (for the toast), its id as the deletion handle; pushed to the player.
            /// </summary>
            private static void Notify(ServerState state, Account player, int noticeType, string message, JObject march, Account from, JObject more = null)
            {
                state.AddNotice(player, noticeType, message);
                var data = (JObject)player.Notices.Last["data"];
                data["deletion_handle"] = march.Value<int>("object_id");
                data["march_id"] = march.Value<int>("object_id");
                if (from != null)
                {
                    data["username"] = from.Username;
                    data["user_id"] = from.UserId;
                }
                if (more != null)
                {
                    data.Merge(more);
                }
                PushNotice(state, player);
            }

            /// <summary>Resources handed over are told to the clan mate with their amounts; carts that found no clan mate there (gone, or out of the clan) are told to the sender.</summary>
            private static void ResourcesNotices(ServerState state, Account owner, Account target, JObject march, JObject received)
            {
                if (received.Count == 0)
                {
                    Notify(state, owner, NOTICE_RESOURCES_RETURNED, "No clan mate took the resources: they are coming back.", march, null);
                    return;
                }
                Notify(state, target, NOTICE_RESOURCES_RECEIVED, owner.Username + " sent you resources.", march, owner, new JObject { ["resources"] = received });
            }

            /// <summary>A reinforcement called home from a clan mate's city: the clan mate is told.</summary>
            private static void ReinforcementRecalled(ServerState state, Account owner, JObject march)
            {
                int? siteId = march.Value<int?>("stationing_object_id");
                Account host = siteId == null ? null : state.Accounts.FirstOrDefault(a => state.CitySiteId(a) == siteId);
                if (march.Value<int>("object_type") == MARCH_DEFENSIVE && host != null)
                {
                    Notify(state, host, NOTICE_DEFENSIVE_REINFORCEMENT_RETURNED, owner.Username + " called their reinforcement home.", march, owner);
                }
            }

            /// <summary>What the scouts saw at the city or the monster: its strength, its troops and its stores.</summary>
            private static void Scout(ServerState state, Account scout, Account target, JObject monster, JObject march, int now)
            {
                if (target == null && monster == null)
                {
                    return;
                }
                var troops = target == null ? new List<KeyValuePair<string, ulong>>()
                    : ((JObject)TroopPool(target, POOL_CITY, 1, true)["amount"]).Properties().Select(p => new KeyValuePair<string, ulong>(p.Name, p.Value.Value<ulong>())).ToList();
                JObject pve = monster == null ? null : (JObject)TechTree(state, "pves")[monster.Value<string>("level")];
                var report = new JObject
                {
                    ["scout_instance_id"] = march.Value<int>("object_id"),
                    ["target_type"] = target != null ? SITE_USER_CITY : SITE_WORLD_PVE,
                    ["target_id"] = target != null ? target.UserId : monster.Value<int>("object_id"),
                    ["target_name"] = target != null ? target.Username : monster.Value<string>("name"),
                    ["target_group_id"] = target == null ? null : GroupId(target),
                    ["target_group_name"] = target == null ? null : GroupTag(target),
                    ["x"] = march.Value<int>("destination_x"),
                    ["y"] = march.Value<int>("destination_y"),
                    ["power"] = target != null ? state.Power(target) : 0,
                    ["attack"] = target != null ? (ulong)Sum(state, troops, "attack") : pve.Value<ulong>("attack"),
                    ["defence"] = target != null ? (ulong)Sum(state, troops, "defence") : pve.Value<ulong>("defence"),
                    ["res1"] = target != null ? ResourceAmount(target, 1) : 0,
                    ["res2"] = target != null ? ResourceAmount(target, 2) : 0,
                    ["res3"] = target != null ? ResourceAmount(target, 3) : 0,
                    ["res4"] = target != null ? ResourceAmount(target, 4) : 0,
                    // Each troop's group with its strength: its attack, defence and load all told.
                    ["troops"] = new JArray(troops.Select(t => new JObject { ["troop_id"] = int.Parse(t.Key), ["level"] = 1, ["amount"] = t.Value, ["garrisoned_amount"] = 0,
                        ["attack"] = (ulong)Sum(state, new[] { t }, "attack"), ["defence"] = (ulong)Sum(state, new[] { t }, "defence"), ["load"] = (ulong)Sum(state, new[] { t }, "load") })),
                    ["heroes"] = new JArray(),
                    ["viewed"] = false,
                    ["timestamp"] = now,
                };
                Report(state, scout, "scout_results", "scout_instance_id", NOTICE_SCOUT, report, "Your scouts reached " + report.Value<string>("target_name") + ".");
                if (target != null)
                {
                    Notify(state, target, NOTICE_SCOUTED, scout.Username + " scouted your city.", march, scout);
                }
            }

            #endregion

            #region Managing marches

            private static JObject OwnMarch(ServerState state, Request r)
            {
                Settle(state);
                JObject march = Marches(r.User)[Key(r.Int("march_type"), r.Int("march_id"))] as JObject;
                if (march == null)
                {
                    throw new GameError("That march is over.", "march_not_found");
                }
                return march;
            }

            /// <summary>
            /// Recalling turns a march back from where it is; it is free for the march types the pricing
            /// names once they have arrived, else it costs the recall price in jewels.
            /// </summary>
            private static JObject Recall(ServerState state, Request r)
            {
                Account user = r.User;
                JObject march = OwnMarch(state, r);
                int now = ServerState.Now;
                if (IsReturning(march) || march.Value<int>("object_type") == MARCH_RALLY_JOIN)
                {
                    throw new GameError("That march cannot be recalled.", "not_recallable");
                }
                JObject pricing = (JObject)state.Config["pricing"];
                bool free = pricing["free_destination_recalls"].Any(t => t.Value<int>() == march.Value<int>("object_type")) && now >= march.Value<int>("arrival_time");
                if (!free)
                {
                    TakePoints(state, user, pricing.Value<int>("recall_point_cost"));
                }
                if (march.Value<int>("source_time") > now)
                {
                    // It never left: it is back at once.
                    Home(state, user, Key(march.Value<int>("object_type"), march.Value<int>("object_id")), march, now);
                    return Handlers.Answer(("world_state", MarchState(state, null, Key(march.Value<int>("object_type"), march.Value<int>("object_id")))), ("user_troops", user.City["user_troops"]), ("bank_account", user.City["bank_account"]));
                }
                EndGathering(state, user, march, now);
                ReinforcementRecalled(state, user, march);
                Return(state, user, march, now);
                return MarchPacket(state, user, march);
            }

            private static double SpeedupFactor(ServerState state)
            {
                return 1.0 + state.Config["pricing"].Value<int>("march_speedup_speed_bonus") / 100.0;
            }

            /// <summary>A speed-up makes the rest of the way faster by the configured bonus, for jewels (more for a rally's leader).</summary>
            private static JObject Speedup(ServerState state, Request r)
            {
                Account user = r.User;
                JObject march = OwnMarch(state, r);
                int now = ServerState.Now;
                if (march.Value<int?>("state") == 1 || march.Value<int>("destination_time") <= now || march.Value<int?>("stationing_model_type") != null)
                {
                    throw new GameError("That march cannot be sped up.", "not_speedable");
                }
                JObject pricing = (JObject)state.Config["pricing"];
                TakePoints(state, user, march.Value<int>("level") == MARCH_LEVEL_RALLY && march.Value<int>("object_type") == MARCH_OFFENSIVE ? pricing.Value<int>("rally_march_speedup_point_cost") : pricing.Value<int>("march_speedup_point_cost"));
                int x, y;
                Position(march, now, out x, out y);
                int start = Math.Max(now, march.Value<int>("source_time"));
                int left = march.Value<int>("destination_time") - start;
                int sourceTime = march.Value<int>("source_time");
                Move(march, x, y, march.Value<int>("destination_x"), march.Value<int>("destination_y"), start, 1, Math.Max(1, (int)Math.Ceiling(left / SpeedupFactor(state))));
                if (sourceTime > now)
                {
                    march["source_time"] = sourceTime;
                }
                march["state"] = 1;
                march["state_expiry_time"] = march["destination_time"];
                state.MarkChanged();
                return MarchPacket(state, user, march);
            }

            /// <summary>Sends a clan mate's reinforcement at the player's city back home.</summary>
            private static JObject SendBack(ServerState state, Request r)
            {
                Account user = r.User;
                Settle(state);
                string key = Key(r.Int("march_type"), r.Int("march_id"));
                Account owner = state.Accounts.FirstOrDefault(a => Marches(a)[key] != null);
                JObject march = owner == null ? null : (JObject)Marches(owner)[key];
                if (march == null || march.Value<int>("object_type") != MARCH_DEFENSIVE || march.Value<int?>("destination_site_object_id") != state.CitySiteId(user) || IsReturning(march))
                {
                    throw new GameError("There is no such reinforcement at your city.", "march_not_found");
                }
                Return(state, owner, march, ServerState.Now);
                Notify(state, owner, NOTICE_DEFENSIVE_REINFORCEMENT, user.Username + " sent your reinforcement back home.", march, user);
                return Handlers.Answer(("world_state", MarchState(state, march, key)));
            }

            #endregion

            #region Shields

            /// <summary>A shield item protects the own city for the item's lifetime from now, replacing the shield it had.</summary>
            private static JObject ApplyShield(ServerState state, Request r)
            {
                Account user = r.User;
                int x, y;
                CityPosition(state, user, out x, out y);
                if (r.Int("target_x", -1) != x || r.Int("target_y", -1) != y)
                {
                    throw new GameError("A shield can only be put on your own city.", "invalid_target");
                }
                if (!MapLayout.CanShield(state, x, y))
                {
                    throw new GameError("Shields do not work on this island!", "invalid_zone");
                }
                int spellId = r.Int("spell_id");
                JObject item = state.Seed["tech_tree"]["items"][spellId.ToString()] as JObject;
                if (item == null || item.Value<int?>("lifetime") == null)
                {
                    throw new GameError("That item is no shield.", "invalid_spell");
                }
                UseItem(state, user, spellId, "You have no such shield.");
                Of(user)["shield_expiry_time"] = ServerState.Now + item.Value<int>("lifetime");
                Of(user)["site_timestamp"] = ServerState.Now;
                state.MarkChanged();
                return Handlers.Answer(
                    ("user_city", state.UserCity(user)),
                    ("user_items", Items(user)),
                    ("world_state", state.WorldState(new[] { state.CitySegmentId(user) })));
            }

            #endregion

            #region Monsters

            /// <summary>The monsters' wounds and deaths (in memory: a restart heals them all).</summary>
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ServerState, JObject> wounds = new System.Runtime.CompilerServices.ConditionalWeakTable<ServerState, JObject>();

            private static JObject Wounds(ServerState state)
            {
                return wounds.GetValue(state, _ => new JObject());
            }

            private static IEnumerable<int> MonsterIds(ServerState state, int segmentId)
            {
                int segmentsPerRow = state.World.Value<int>("width") / state.World.Value<int>("segment_size");
                int segments = segmentsPerRow * (state.World.Value<int>("height") / state.World.Value<int>("segment_size"));
                if (segmentId < 0 || segmentId >= segments || TechTree(state, "pves").Count == 0)
                {
                    return Enumerable.Empty<int>();
                }
                return Enumerable.Range(0, MONSTERS_PER_SEGMENT).Select(k => segmentId * 10 + k + 1);
            }

            /// <summary>
            /// The monster of that id as its site: each segment holds its monsters at places of their
            /// own (none on a city or the sea), of a kind from the tech tree's pves; a slain one is gone until it
            /// comes back whole after a while. Null when there is none.
            /// </summary>
            private static JObject Monster(ServerState state, int monsterId)
            {
                int segmentId = (monsterId - 1) / 10;
                int k = (monsterId - 1) % 10;
                if (monsterId <= 0 || k >= MONSTERS_PER_SEGMENT || !MonsterIds(state, segmentId).Contains(monsterId))
                {
                    return null;
                }
                int size = state.World.Value<int>("segment_size");
                int segmentsPerRow = state.World.Value<int>("width") / size;
                int x = (segmentId % segmentsPerRow) * size + (segmentId * 7 + k * 11 + 3) % size;
                int y = (segmentId / segmentsPerRow) * size + (segmentId * 5 + k * 13 + 5) % size;
                if (CityAt(state, x, y) != null || !MapLayout.IsLand(state, x, y))
                {
                    return null;
                }
                var pves = TechTree(state, "pves").Properties().Select(p => (JObject)p.Value).OrderBy(p => p.Value<int>("level")).ToList();
                JObject pve = pves[(segmentId + k) % pves.Count];
                var wound = Wounds(state)[monsterId.ToString()] as JObject;
                if (wound != null && wound.Value<int?>("slain") != null)
                {
                    if (wound.Value<int>("slain") + ENDED_KEEP_SECONDS >= ServerState.Now)
                    {
                        return null;
                    }
                    Wounds(state).Remove(monsterId.ToString());
                    wound = null;
                }
                return new JObject
                {
                    ["world_id"] = state.World.Value<int>("world_id"),
                    ["object_type"] = SITE_WORLD_PVE,
                    ["object_id"] = monsterId,
                    ["name"] = pve.Value<string>("name"),
                    ["description"] = string.Empty,
                    ["timestamp"] = wound?.Value<int>("time") ?? 0,
                    ["level"] = pve.Value<int>("level"),
                    ["size"] = wound?.Value<long>("hitpoints") ?? pve.Value<long>("hitpoints"),
                    ["hitpoints"] = wound?.Value<long>("hitpoints") ?? pve.Value<long>("hitpoints"),
                    ["state"] = 0,
                    ["components"] = new JArray(),
                    ["x"] = x,
                    ["y"] = y,
                };
            }

            /// <summary>
            /// The march's attack takes the monster's hitpoints; the monster's attack against the
            /// troops' defence takes its share of them. A slain monster gives its experience to the
            /// march's dragons.
            /// </summary>
            private static void FightMonster(ServerState state, Account attacker, JObject march, int monsterId, int now)
            {
                JObject monster = Monster(state, monsterId);
                JObject pve = (JObject)TechTree(state, "pves")[monster.Value<string>("level")];
                var attacking = TroopsOf(march);
                double attack = Sum(state, attacking, "attack");
                double defence = Sum(state, attacking, "defence");
                long hitpoints = Math.Max(0, monster.Value<long>("hitpoints") - (long)attack);
                double loss = pve.Value<double>("attack") / (pve.Value<double>("attack") + defence);
                JObject pool = (JObject)TroopPool(attacker, POOL_MARCH, march.Value<int>("object_id"), true)["amount"];
                AddTroops(pool, attacking.Select(t => new KeyValuePair<string, ulong>(t.Key, (ulong)Math.Floor(t.Value * loss))).ToList(), false);
                foreach (JToken component in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_TROOP))
                {
                    component["size"] = pool.Value<ulong?>(component.Value<int>("component_id").ToString()) ?? 0;
                }
                march["size"] = TroopsOf(march).Sum(t => (long)t.Value);
                Wounds(state)[monsterId.ToString()] = new JObject { ["hitpoints"] = hitpoints, ["time"] = now, ["slain"] = hitpoints == 0 ? (JToken)now : null };
                JObject combat = CombatReport(state, attacker, march, SITE_WORLD_PVE, monsterId, monster.Value<string>("name"), null, monster.Value<int>("x"), monster.Value<int>("y"), hitpoints == 0, hitpoints > 0);
                // The monster's side: its kind (by the tech tree's pves) and its hitpoints as its troops, those taken killed.
                long before = monster.Value<long>("hitpoints");
                var beast = new JObject
                {
                    ["owner_type"] = SITE_WORLD_PVE,
                    ["owner_id"] = monsterId,
                    ["owner_name"] = monster.Value<string>("name"),
                    ["owner_group_id"] = pve.Value<int>("id"),
                    ["side"] = COMBAT_SIDE_DEFENDER,
                    ["action"] = COMBAT_ACTION_INITIATE,
                    ["troops"] = new JObject { [pve.Value<string>("displayed_troop_id")] = new JObject { ["troop_id"] = pve.Value<int>("displayed_troop_id"), ["level"] = 1,
                        ["survived_amount"] = hitpoints, ["injured_amount"] = 0, ["killed_amount"] = before - hitpoints, ["garrisoned_amount"] = 0 } },
                };
                combat["participants"] = new JArray(Participant(attacker, COMBAT_SIDE_ATTACKER, attack, attacking, loss, FoughtHeroes(attacker, MarchHeroes(march), hitpoints == 0 ? pve.Value<long>("experience") : 0)), beast);
                if (hitpoints == 0)
                {
                    DropWorldPveClanChests(state, attacker, pve.Value<int>("id"), combat);
                }
                Report(state, attacker, "combats", "combat_instance_id", NOTICE_COMBAT, combat, "Your troops fought the " + monster.Value<string>("name") + ".");
                if (hitpoints == 0)
                {
                    foreach (JToken dragon in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_DRAGON))
                    {
                        var hero = Heroes(attacker)[dragon.Value<int>("component_id").ToString()] as JObject;
                        if (hero != null)
                        {
                            hero["experience"] = hero.Value<long>("experience") + pve.Value<long>("experience");
                            Level(state, hero);
                            HeroChanged(state, hero);
                        }
                    }
                }
                TroopsChanged(state, attacker);
            }

            #endregion

            #region Dragons

            private static JObject Heroes(Account account)
            {
                if (!(account.City["user_heroes"] is JObject))
                {
                    account.City["user_heroes"] = new JObject();
                }
                return (JObject)account.City["user_heroes"];
            }

            private static JObject TechTree(ServerState state, string table)
            {
                return (JObject)state.Seed["tech_tree"][table];
            }

            private static JObject OwnHero(Account user, int heroType, bool hatched)
            {
                var hero = Heroes(user)[heroType.ToString()] as JObject;
                if (hero == null || (hatched && !hero.Value<bool>("active")))
                {
                    throw new GameError("You do not own this dragon (" + heroType + ").", "hero_not_owned");
                }
                return hero;
            }

            /// <summary>
            /// The level the experience reaches on the tier's level curve (no higher than the tier's
            /// cap), with the experience where that level starts and where the next one does.
            /// </summary>
            private static void Level(ServerState state, JObject hero)
            {
                JObject tier = (JObject)TechTree(state, "hero_tiers")[hero.Value<string>("hero_type")][hero.Value<string>("hero_tier")];
                JObject levels = (JObject)TechTree(state, "hero_level_curves")[tier.Value<string>("level_curve_id")]["levels"];
                long experience = hero.Value<long>("experience");
                int level = 1;
                while (level < tier.Value<int>("max_level") && levels[(level + 1).ToString()] != null && experience >= levels[(level + 1).ToString()].Value<long>("experience_required"))
                {
                    level++;
                }
                hero["level"] = level;
                hero["level_experience_start"] = levels[level.ToString()].Value<long>("experience_required");
                hero["level_experience_end"] = levels[(level + 1).ToString()]?.Value<long>("experience_required");
            }

            private static void Ranked(ServerState state, JObject hero)
            {
                JObject ranks = (JObject)TechTree(state, "hero_ranks")[hero.Value<string>("hero_type")];
                hero["rank_shards_start"] = ranks[hero.Value<string>("hero_rank")]?.Value<int>("shards_required") ?? 0;
                hero["rank_shards_end"] = ranks[(hero.Value<int>("hero_rank") + 1).ToString()]?.Value<int?>("shards_required");
            }

            private static void HeroChanged(ServerState state, JObject hero)
            {
                hero["row_version"] = (hero.Value<ulong?>("row_version") ?? 0) + 1;
                state.MarkChanged();
            }

            /// <summary>The player's entry of a dragon, made on first use as a locked egg without shards.</summary>
            private static JObject Egg(ServerState state, Account account, int heroType)
            {
                var hero = Heroes(account)[heroType.ToString()] as JObject;
                if (hero == null)
                {
                    Heroes(account)[heroType.ToString()] = hero = new JObject
                    {
                        ["hero_type"] = heroType, ["active"] = false, ["unlocked"] = false, ["hero_tier"] = 0, ["hero_rank"] = 0, ["level"] = 0,
                        ["experience"] = 0, ["level_experience_start"] = 0, ["level_experience_end"] = null, ["shards"] = 0,
                        ["rank_shards_start"] = 0, ["rank_shards_end"] = TechTree(state, "hero_ranks")[heroType.ToString()]["1"].Value<int>("shards_required"),
                        ["relics_filled"] = 0, ["location_type"] = null, ["location_id"] = null, ["defending"] = false, ["row_version"] = 0,
                    };
                }
                return hero;
            }

            /// <summary>Whether a dragon reward can be granted: the dragon is in the tech tree, and hatched for experience.</summary>
            public static bool CanGrantHero(ServerState state, Account account, int type, int heroType)
            {
                var hero = Heroes(account)[heroType.ToString()] as JObject;
                return TechTree(state, "hero_ranks")[heroType.ToString()]?["1"] != null && (type != REWARD_HERO_EXPERIENCE || hero?.Value<bool>("active") == true);
            }

            /// <summary>
            /// A dragon reward as the dragon spire reads it: experience levels a hatched dragon; shards
            /// count toward hatching and the ranks; an unlock makes the egg one that can hatch; a hire
            /// hatches it at once, with the shards its first rank asks for.
            /// </summary>
            public static void GrantHero(ServerState state, Account account, int type, int heroType, int amount, JObject answer)
            {
                JObject hero = Egg(state, account, heroType);
                switch (type)
                {
                    case REWARD_HERO_EXPERIENCE:
                        hero["experience"] = hero.Value<long>("experience") + amount;
                        Level(state, hero);
                        break;
                    case REWARD_HERO_SHARD:
                        hero["shards"] = hero.Value<int>("shards") + amount;
                        break;
                    case REWARD_HERO_UNLOCK:
                        hero["unlocked"] = true;
                        break;
                    case REWARD_HERO_HIRE:
                        hero["unlocked"] = true;
                        if (!hero.Value<bool>("active"))
                        {
                            hero["active"] = true;
                            hero["hero_rank"] = 1;
                            hero["hero_tier"] = 1;
                            hero["experience"] = 0;
                            hero["shards"] = Math.Max(hero.Value<int>("shards"), TechTree(state, "hero_ranks")[heroType.ToString()]["1"].Value<int>("shards_required"));
                            Level(state, hero);
                            Ranked(state, hero);
                        }
                        break;
                }
                HeroChanged(state, hero);
                Delta(answer, "user_heroes")[heroType.ToString()] = hero.DeepClone();
            }

            /// <summary>Hatching an egg: enough shards for the first rank make it a rank 1, tier 1 dragon at level 1.</summary>
            private static JObject Hatch(ServerState state, Request r)
            {
                Account user = r.User;
                int heroType = r.Int("hero_type");
                JObject hero = OwnHero(user, heroType, false);
                if (hero.Value<bool>("active") || hero.Value<int>("hero_rank") != 0 || hero.Value<int>("hero_tier") != 0 || hero.Value<int>("level") != 0)
                {
                    throw new GameError("This dragon has already been hatched!", "hero_hatched");
                }
                if (!hero.Value<bool>("unlocked"))
                {
                    throw new GameError("This egg is still locked.", "hero_locked");
                }
                JObject firstRank = TechTree(state, "hero_ranks")[heroType.ToString()]?["1"] as JObject;
                if (firstRank == null || hero.Value<int>("shards") < firstRank.Value<int>("shards_required"))
                {
                    throw new GameError("Not enough shards to hatch this dragon.", "not_enough_shards");
                }
                hero["active"] = true;
                hero["hero_rank"] = 1;
                hero["hero_tier"] = 1;
                hero["experience"] = 0;
                Level(state, hero);
                Ranked(state, hero);
                HeroChanged(state, hero);
                return Handlers.Answer(("user_heroes", new JObject { [heroType.ToString()] = hero }));
            }

            /// <summary>Feeding: each food must be held and fit the dragon; its value is experience.</summary>
            private static JObject Feed(ServerState state, Request r, JObject amounts)
            {
                Account user = r.User;
                int heroType = r.Int("hero_type");
                JObject hero = OwnHero(user, heroType, true);
                long experience = 0;
                foreach (JProperty food in amounts.Properties())
                {
                    int amount = food.Value.Value<int>();
                    JObject unit = TechTree(state, "items")[food.Name] as JObject;
                    var held = Items(user)[food.Name] as JObject;
                    if (unit == null || unit.Value<int>("type") != 101 || (unit["valid_hero_types"] is JArray valid && !valid.Any(t => t.Value<int>() == heroType)))
                    {
                        throw new GameError("That is no food for this dragon.", "invalid_food");
                    }
                    if (amount <= 0 || held == null || held.Value<int>("count") < amount)
                    {
                        throw new GameError("You do not have that much food.", "not_enough_items");
                    }
                    experience += (long)unit.Value<double>("value") * amount;
                }
                foreach (JProperty food in amounts.Properties())
                {
                    var held = (JObject)Items(user)[food.Name];
                    held["count"] = held.Value<int>("count") - food.Value.Value<int>();
                    held["last_modified"] = ServerState.Now;
                }
                hero["experience"] = hero.Value<long>("experience") + experience;
                Level(state, hero);
                HeroChanged(state, hero);
                return Handlers.Answer(("user_heroes", new JObject { [heroType.ToString()] = hero }), ("user_items", Items(user)));
            }

            /// <summary>
            /// A tier-up or rank-up: one step at a time, one at a time over all dragons, a rank-up only
            /// with the shards it needs; the resources (and the jewels, when asked to pay them) are taken
            /// and the timer runs the step's time.
            /// </summary>
            private static JObject PowerUp(ServerState state, Request r, string field, string timerKey, string expectedKey)
            {
                Account user = r.User;
                SettleHeroTimers(state, user);
                int heroType = r.Int("hero_type");
                JObject hero = OwnHero(user, heroType, true);
                int expected = r.Int(expectedKey);
                bool tier = field == "hero_tier";
                if (expected != hero.Value<int>(field) + 1)
                {
                    throw new GameError("This step is too advanced.", "invalid_expected_value");
                }
                JObject next = TechTree(state, tier ? "hero_tiers" : "hero_ranks")[heroType.ToString()]?[expected.ToString()] as JObject;
                if (next == null)
                {
                    throw new GameError("This dragon cannot go higher.", "max_reached");
                }
                if (user.City["hero_tier_timer"]?.Type == JTokenType.Object || user.City["hero_rank_timer"]?.Type == JTokenType.Object)
                {
                    throw new GameError("Another dragon is already powering up!", "timer_running");
                }
                if (!tier && hero.Value<int>("shards") < next.Value<int>("shards_required"))
                {
                    throw new GameError("This dragon needs more shards.", "not_enough_shards");
                }
                JObject current = (JObject)TechTree(state, "hero_tiers")[heroType.ToString()][hero.Value<string>("hero_tier")];
                if (tier && ((JObject)current["relic_slots"]).Properties().Any(slot => (hero.Value<int>("relics_filled") & (1 << (int.Parse(slot.Name) - 1))) == 0))
                {
                    throw new GameError("This dragon needs more relics to tier up.", "relics_missing");
                }
                for (int id = 1; id <= 4; id++)
                {
                    if (ResourceAmount(user, id) < next.Value<long>("cost_res" + id))
                    {
                        throw new GameError("Not enough resources.", "not_enough_resources");
                    }
                }
                if (r.Bool("use_points"))
                {
                    TakePoints(state, user, next.Value<int>("cost_points"));
                }
                for (int id = 1; id <= 4; id++)
                {
                    AddResource(user, id, -next.Value<long>("cost_res" + id));
                }
                int now = ServerState.Now;
                user.City[timerKey] = new JObject
                {
                    ["start_date"] = now,
                    ["completion_date"] = now + next.Value<int>("cost_time"),
                    ["help_requested"] = false,
                    ["hero_type"] = heroType,
                    ["expected_value"] = expected,
                };
                state.MarkChanged();
                SettleHeroTimers(state, user);
                JObject answer = HeroAnswer(state, user);
                answer["resources"] = Resources(user).DeepClone();
                answer["bank_account"] = user.City["bank_account"].DeepClone();
                return answer;
            }

            /// <summary>
            /// A relic goes into a slot of the dragon's tier: the slot's own relic, held, with the
            /// dragon at the slot's level; the slot's bit is set in relics_filled.
            /// </summary>
            private static JObject EquipRelic(ServerState state, Request r)
            {
                Account user = r.User;
                int heroType = r.Int("hero_type");
                JObject hero = OwnHero(user, heroType, true);
                int slotId = r.Int("relic_slot");
                JObject slot = TechTree(state, "hero_tiers")[heroType.ToString()][hero.Value<string>("hero_tier")]["relic_slots"][slotId.ToString()] as JObject;
                if (slot == null || slot.Value<int>("relic_id") != r.Int("relic_id"))
                {
                    throw new GameError("That relic does not go there.", "invalid_relic_slot");
                }
                if ((hero.Value<int>("relics_filled") & (1 << (slotId - 1))) != 0)
                {
                    throw new GameError("That slot holds its relic already.", "relic_slot_filled");
                }
                if (hero.Value<int>("level") < slot.Value<double>("level_required"))
                {
                    throw new GameError("This dragon needs to be level " + slot.Value<int>("level_required") + " to equip this relic.", "level_too_low");
                }
                UseItem(state, user, slot.Value<int>("relic_id"), "You don't have this relic.");
                hero["relics_filled"] = hero.Value<int>("relics_filled") | (1 << (slotId - 1));
                HeroChanged(state, hero);
                return Handlers.Answer(("user_heroes", new JObject { [heroType.ToString()] = hero }), ("user_items", Items(user)));
            }

            /// <summary>
            /// A relic crafted by a recipe of its conversion map, recipe_count times: the recipe's items
            /// are taken and the relic given, as many as the recipe makes.
            /// </summary>
            private static JObject CraftRelic(ServerState state, Request r)
            {
                Account user = r.User;
                int relicId = r.Int("relic_id");
                int count = r.Int("recipe_count", 1);
                var recipe = TechTree(state, "items")[relicId.ToString()]?["conversion_map"]?[r.Int("recipe_id").ToString()] as JObject;
                if (recipe == null || count <= 0)
                {
                    throw new GameError("That relic is not made that way.", "invalid_recipe");
                }
                var inputs = recipe["input_counter_units"].Select(i => (id: i.Value<int>("counter_unit_id"), amount: i.Value<int>("count") * count)).ToList();
                if (inputs.Any(i => (Items(user)[i.id.ToString()]?.Value<int>("count") ?? 0) < i.amount))
                {
                    throw new GameError("Missing crafting ingredients for this relic.", "not_enough_items");
                }
                var answer = new JObject();
                foreach (var input in inputs)
                {
                    TakeItems(user, input.id, input.amount, answer);
                }
                AddItems(user, relicId, (recipe.Value<int?>("output_count") ?? 1) * count, answer);
                state.MarkChanged();
                return answer;
            }

            /// <summary>A tier or rank timer that has run out raises the dragon a step and is gone.</summary>
            private static void SettleHeroTimers(ServerState state, Account user)
            {
                foreach (string field in new[] { "hero_tier", "hero_rank" })
                {
                    var timer = user.City[field + "_timer"] as JObject;
                    if (timer == null || timer.Value<int>("completion_date") > ServerState.Now)
                    {
                        continue;
                    }
                    JObject hero = OwnHero(user, timer.Value<int>("hero_type"), true);
                    hero[field] = timer.Value<int>("expected_value");
                    if (field == "hero_tier")
                    {
                        hero["relics_filled"] = 0;
                        Level(state, hero);
                    }
                    else
                    {
                        Ranked(state, hero);
                    }
                    HeroChanged(state, hero);
                    user.City[field + "_timer"] = null;
                }
            }

            private static JObject HeroAnswer(ServerState state, Account user)
            {
                SettleHeroTimers(state, user);
                return Handlers.Answer(
                    ("user_heroes", Heroes(user)),
                    ("hero_tier_timer", user.City["hero_tier_timer"]),
                    ("hero_rank_timer", user.City["hero_rank_timer"]));
            }

            /// <summary>The dragons that defend the city: hatched ones at home; every other dragon stops defending.</summary>
            private static JObject AssignDefence(ServerState state, Request r)
            {
                Account user = r.User;
                List<int> defenders = JArray.Parse(r.Text("heroes", "[]")).Select(h => h.Value<int>()).ToList();
                foreach (int heroType in defenders)
                {
                    OwnHero(user, heroType, true);
                    bool marching = Marches(user).Properties().Any(m => m.Value["components"].Any(c => c.Value<int>("component_type") == COMPONENT_DRAGON && c.Value<int>("component_id") == heroType));
                    if (marching)
                    {
                        throw new GameError("That dragon is away on a march.", "hero_marching");
                    }
                }
                foreach (JProperty hero in Heroes(user).Properties())
                {
                    bool defending = defenders.Contains(int.Parse(hero.Name));
                    if (hero.Value.Value<bool>("defending") != defending)
                    {
                        hero.Value["defending"] = defending;
                        HeroChanged(state, (JObject)hero.Value);
                    }
                }
                return Handlers.Answer(("user_heroes", Heroes(user)));
            }

            /// <summary>
            /// The strength of a force: each troop's attack (defence, for the defending side) times its
            /// count, plus each dragon's level times the base dragon strength of its tier.
            /// </summary>
            private static JObject TotalAttack(ServerState state, Request r)
            {
                _ = r.User;
                string stat = r.Int("side") == 2 ? "defence" : "attack";
                double total = 0;
                foreach (JProperty user in JObject.Parse(r.Text("troops_by_user_id", "{}")).Properties())
                {
                    total += Sum(state, ((JObject)user.Value).Properties().Select(t => new KeyValuePair<string, ulong>(t.Name, t.Value.Value<ulong>())), stat);
                }
                foreach (JProperty user in JObject.Parse(r.Text("heroes_by_user_id", "{}")).Properties())
                {
                    Account owner = AccountOf(state, int.Parse(user.Name));
                    foreach (JToken heroType in (JArray)user.Value)
                    {
                        JObject hero = owner == null ? null : Heroes(owner)[heroType.ToString()] as JObject;
                        JObject tier = hero == null ? null : TechTree(state, "hero_tiers")[heroType.ToString()]?[hero.Value<string>("hero_tier")] as JObject;
                        total += (tier?.Value<double?>("strength") ?? 0) * (hero?.Value<int>("level") ?? 0);
                    }
                }
                return Handlers.Answer(("total_attack", (ulong)total));
            }

            #endregion

            #region Dragon equipment

            private static JObject Equipment(Account account)
            {
                if (!(account.City["user_equipment"] is JObject))
                {
                    account.City["user_equipment"] = new JObject();
                }
                return (JObject)account.City["user_equipment"];
            }

            private static JObject OwnEquipment(Account user, int id)
            {
                var unit = Equipment(user)[id.ToString()] as JObject;
                if (unit == null)
                {
                    throw new GameError("You do not own that piece.", "equipment_not_owned");
                }
                return unit;
            }

            /// <summary>
            /// A piece of equipment as a reward: its amount is experience, which the player's piece of that
            /// kind gains (up to its max_experience); a kind not held yet comes as a new piece at level 1.
            /// </summary>
            public static void GrantEquipment(ServerState state, Account account, int unitId, int amount, JObject answer)
            {
                JObject definition = (JObject)TechTree(state, "equipment")[unitId.ToString()];
                JObject unit = Equipment(account).Properties().Select(p => p.Value).OfType<JObject>().FirstOrDefault(u => u.Value<int>("experience_unit_id") == unitId);
                if (unit == null)
                {
                    int id = Math.Max(Equipment(account).Properties().Select(p => int.Parse(p.Name)).DefaultIfEmpty(0).Max(), account.City.Value<int?>("last_equipment_id") ?? 0) + 1;
                    account.City["last_equipment_id"] = id;
                    JToken levels = TechTree(state, "equipment_curves")[definition.Value<string>("level_curve_id")]?["levels"];
                    Equipment(account)[id.ToString()] = unit = new JObject { ["id"] = id, ["experience_unit_id"] = unitId, ["experience"] = 0, ["experience_required"] = levels?["2"]?.Value<int?>("experience_cost"), ["level"] = 1, ["location"] = null };
                }
                int? max = definition.Value<int?>("max_experience");
                unit["experience"] = Math.Min(unit.Value<int>("experience") + amount, max ?? int.MaxValue);
                state.MarkChanged();
                Delta(answer, "user_equipment")[unit.Value<string>("id")] = unit.DeepClone();
            }

            /// <summary>
            /// One attribute summed as the client's AttributeStore adds it for the whole city: what the
            /// hatched dragons give everywhere (HeroAttribute's global entries), and what each piece set
            /// in a slot gives (its attributes and its attribute curves at its level).
            /// </summary>
            public static double DragonAttribute(ServerState state, Account account, string name)
            {
                JObject curves = TechTree(state, "attribute_curves");
                double sum = HeroAttribute(state, account, name, true);
                foreach (JObject unit in Equipment(account).Properties().Select(p => p.Value).OfType<JObject>().Where(u => u["location"] is JObject))
                {
                    JToken definition = TechTree(state, "equipment")[unit.Value<string>("experience_unit_id")];
                    sum += definition?["attributes"]?.Value<double?>(name) ?? 0;
                    string curveId = definition?["attribute_curves"]?.Value<string>(name);
                    if (curveId != null)
                    {
                        sum += curves[curveId]?["levels"]?.Value<double?>(unit.Value<string>("level")) ?? 0;
                    }
                }
                return sum;
            }

            /// <summary>
            /// What the hatched dragons' entries give to one attribute (their tier's curves at their level,
            /// filled relic slots, rank abilities): the global ones, or the dragons' own ones.
            /// </summary>
            public static double HeroAttribute(ServerState state, Account account, string name, bool global)
            {
                JObject curves = TechTree(state, "attribute_curves");
                double sum = 0;
                foreach (JObject hero in Heroes(account).Properties().Select(p => p.Value).OfType<JObject>().Where(h => h.Value<bool>("active")))
                {
                    string heroType = hero.Value<string>("hero_type");
                    var tier = TechTree(state, "hero_tiers")[heroType]?[hero.Value<string>("hero_tier")] as JObject;
                    if (tier?["attribute_curves"]?[name] is JObject curve && curve.Value<bool>("is_global") == global)
                    {
                        sum += curve.Value<double>("addition") + (curves[curve.Value<string>("attribute_curve_id") ?? string.Empty]?["levels"]?.Value<double?>(hero.Value<string>("level")) ?? 0);
                    }
                    foreach (JProperty slot in (tier?["relic_slots"] as JObject ?? new JObject()).Properties())
                    {
                        if ((hero.Value<int>("relics_filled") & (1 << (int.Parse(slot.Name) - 1))) != 0 && slot.Value["relic_attributes"]?[name] is JObject relic && relic.Value<bool>("is_global") == global)
                        {
                            sum += relic.Value<double>("value");
                        }
                    }
                    foreach (JToken abilityId in TechTree(state, "hero_ranks")[heroType]?[hero.Value<string>("hero_rank")]?["abilities"] as JArray ?? new JArray())
                    {
                        JToken ability = TechTree(state, "hero_abilities")[abilityId.ToString()];
                        if (ability != null && ability.Value<bool>("is_global") == global)
                        {
                            sum += ability["attributes"]?.Value<double?>(name) ?? 0;
                        }
                    }
                }
                return sum;
            }

            /// <summary>
            /// Equipping puts a piece the unit's tech tree allows there into a slot (the piece that was in
            /// it goes back to the inventory); clearing empties the slot. Equipment on a dragon's body is
            /// changed only when the dragon is at home, dragonstones any time.
            /// </summary>
            private static JObject Equip(ServerState state, Request r, bool equip)
            {
                Account user = r.User;
                int slotType = r.Int("slot_type");
                int slot = r.Int("slot");
                int? heroType = r.Has("hero_type") ? r.Int("hero_type") : (int?)null;
                if (heroType != null)
                {
                    OwnHero(user, heroType.Value, true);
                }
                var changed = new JObject();
                JObject unit = null;
                if (equip)
                {
                    unit = OwnEquipment(user, r.Int("user_equipment_id"));
                    JObject definition = TechTree(state, "equipment")[unit.Value<string>("experience_unit_id")] as JObject;
                    bool fits = definition != null && definition.Value<int>("type") == slotType
                        && ((JArray)definition["valid_slots"]).Any(v => v.Value<int>("type") == slotType && v.Value<int>("slot") == slot);
                    if (!fits)
                    {
                        throw new GameError("That piece does not fit there.", "invalid_slot");
                    }
                }
                foreach (JProperty other in Equipment(user).Properties())
                {
                    var location = other.Value["location"] as JObject;
                    if (location != null && location.Value<int>("type") == slotType && location.Value<int>("slot") == slot && (location.Value<int?>("hero_type") ?? 0) == (heroType ?? 0))
                    {
                        other.Value["location"] = null;
                        changed[other.Name] = other.Value;
                    }
                }
                if (unit != null)
                {
                    unit["location"] = new JObject { ["type"] = slotType, ["slot"] = slot, ["hero_type"] = heroType ?? 0 };
                    changed[unit.Value<string>("id")] = unit;
                }
                state.MarkChanged();
                return Handlers.Answer(("user_equipment", changed));
            }

            /// <summary>
            /// Dispelling breaks a piece up into what it is worth: its level's experience value plus its
            /// experience, times each of its tech tree's values.
            /// </summary>
            private static JObject Dispel(ServerState state, Request r)
            {
                Account user = r.User;
                JObject unit = OwnEquipment(user, r.Int("user_equipment_id"));
                JObject definition = (JObject)TechTree(state, "equipment")[unit.Value<string>("experience_unit_id")];
                if (user.City["crafting"] is JObject crafting && crafting.Value<int>("equipment_id") == unit.Value<int>("id"))
                {
                    throw new GameError("That piece is being crafted.", "equipment_crafting");
                }
                int worth = TechTree(state, "equipment_curves")[definition.Value<string>("level_curve_id")]["levels"][unit.Value<string>("level")].Value<int>("experience_value") + unit.Value<int>("experience");
                for (int id = 1; id <= 4; id++)
                {
                    AddResource(user, id, worth * (definition.Value<int?>("value_res" + id) ?? 0));
                }
                user.City["bank_account"]["points"] = Points(user) + worth * (definition.Value<int?>("value_points") ?? 0);
                Equipment(user).Remove(unit.Value<string>("id"));
                state.MarkChanged();
                return Handlers.Answer(
                    ("user_equipment", new JObject { [unit.Value<string>("id")] = null }),
                    ("resources", Resources(user)),
                    ("bank_account", user.City["bank_account"]),
                    ("user_items", Items(user)));
            }

            /// <summary>
            /// Crafting raises a piece one level once it has the experience the level costs: the level's
            /// resources are taken and the craft runs the level's time; one craft at a time.
            /// </summary>
            private static JObject Craft(ServerState state, Request r)
            {
                Account user = r.User;
                SettleCrafting(state, user);
                JObject unit = OwnEquipment(user, r.Int("user_equipment_id"));
                JObject definition = (JObject)TechTree(state, "equipment")[unit.Value<string>("experience_unit_id")];
                JObject level = TechTree(state, "equipment_curves")[definition.Value<string>("level_curve_id")]?["levels"]?[r.Int("expected_level").ToString()] as JObject;
                if (r.Int("expected_level") != unit.Value<int>("level") + 1 || level == null || (definition.Value<int?>("max_level") != null && r.Int("expected_level") > definition.Value<int>("max_level")))
                {
                    throw new GameError("That level cannot be reached.", "invalid_expected_level");
                }
                if (user.City["crafting"] is JObject)
                {
                    throw new GameError("Another piece of equipment is currently being crafted.", "crafting_running");
                }
                if (unit.Value<int>("experience") < level.Value<int>("experience_cost"))
                {
                    throw new GameError("That piece needs more experience.", "not_enough_experience");
                }
                for (int id = 1; id <= 4; id++)
                {
                    if (ResourceAmount(user, id) < (level.Value<int?>("cost_res" + id) ?? 0))
                    {
                        throw new GameError("Not enough resources.", "not_enough_resources");
                    }
                }
                if (r.Bool("use_points") && (level.Value<int?>("cost_points") ?? 0) > 0)
                {
                    TakePoints(state, user, level.Value<int>("cost_points"));
                }
                for (int id = 1; id <= 4; id++)
                {
                    AddResource(user, id, -(level.Value<int?>("cost_res" + id) ?? 0));
                }
                int now = ServerState.Now;
                user.City["crafting"] = new JObject
                {
                    ["equipment_id"] = unit.Value<int>("id"),
                    ["equipment_level"] = r.Int("expected_level"),
                    ["start_date"] = now,
                    ["completion_date"] = now + (level.Value<int?>("cost_time") ?? 0),
                };
                state.MarkChanged();
                JObject answer = EquipmentAnswer(state, user);
                answer["resources"] = Resources(user).DeepClone();
                answer["bank_account"] = user.City["bank_account"].DeepClone();
                return answer;
            }

            private static void SettleCrafting(ServerState state, Account user)
            {
                var crafting = user.City["crafting"] as JObject;
                if (crafting == null || crafting.Value<int>("completion_date") > ServerState.Now)
                {
                    return;
                }
                var unit = Equipment(user)[crafting.Value<string>("equipment_id")] as JObject;
                if (unit != null)
                {
                    JObject definition = (JObject)TechTree(state, "equipment")[unit.Value<string>("experience_unit_id")];
                    JObject levels = (JObject)TechTree(state, "equipment_curves")[definition.Value<string>("level_curve_id")]["levels"];
                    unit["experience"] = unit.Value<int>("experience") - levels[crafting.Value<string>("equipment_level")].Value<int>("experience_cost");
                    unit["level"] = crafting.Value<int>("equipment_level");
                    unit["experience_required"] = levels[(unit.Value<int>("level") + 1).ToString()]?.Value<int?>("experience_cost");
                }
                user.City["crafting"] = null;
                state.MarkChanged();
            }

            private static JObject EquipmentAnswer(ServerState state, Account user)
            {
                SettleCrafting(state, user);
                return Handlers.Answer(("user_equipment", Equipment(user)), ("crafting", user.City["crafting"]));
            }

            /// <summary>Finishing the running craft now, for the jewel price of the time left.</summary>
            private static JObject CraftingSpeedup(ServerState state, Request r)
            {
                Account user = r.User;
                SettleCrafting(state, user);
                var crafting = user.City["crafting"] as JObject;
                if (crafting == null || crafting.Value<int>("equipment_id") != r.Int("equipment_id"))
                {
                    throw new GameError("That craft is done.", "crafting_not_found");
                }
                TakePoints(state, user, City.SpeedupPrice(state, user, City.SecondsLeft(crafting.Value<int>("completion_date"))));
                crafting["completion_date"] = ServerState.Now;
                JObject answer = EquipmentAnswer(state, user);
                answer["bank_account"] = user.City["bank_account"].DeepClone();
                return answer;
            }

            /// <summary>
            /// Finishing a dragon's running tier-up or rank-up now, for the jewel price of the time left;
            /// or, with speedup tokens (items of type 103), taking each token's value in seconds off it,
            /// provided the timer still ends when the client expects.
            /// </summary>
            private static JObject HeroSpeedup(ServerState state, Request r, string timerKey, string expectedKey)
            {
                Account user = r.User;
                SettleHeroTimers(state, user);
                var timer = user.City[timerKey] as JObject;
                if (timer == null || timer.Value<int>("hero_type") != r.Int("hero_type") || timer.Value<int>("expected_value") != r.Int(expectedKey))
                {
                    throw new GameError("That power-up is done.", "timer_not_found");
                }
                if (r.Has("speedup_token_id"))
                {
                    JToken item = TechTree(state, "items")[r.Int("speedup_token_id").ToString()];
                    if (item == null || item.Value<int>("type") != 103 || r.Int("amount") <= 0)
                    {
                        throw new GameError("That item cannot speed this up.", "not_a_speedup");
                    }
                    if (r.Int("expected_completion_date") != timer.Value<int>("completion_date"))
                    {
                        throw new GameError("The timer has changed. Please try again.", "timer_changed");
                    }
                    TakeItems(user, item.Value<int>("id"), r.Int("amount"), new JObject());
                    timer["completion_date"] = timer.Value<int>("completion_date") - item.Value<int>("value") * r.Int("amount");
                    state.MarkChanged();
                }
                else
                {
                    TakePoints(state, user, City.SpeedupPrice(state, user, City.SecondsLeft(timer.Value<int>("completion_date"))));
                    timer["completion_date"] = ServerState.Now;
                }
                JObject answer = HeroAnswer(state, user);
                answer["bank_account"] = user.City["bank_account"].DeepClone();
                answer["user_items"] = Items(user).DeepClone();
                return answer;
            }

            #endregion

            #region Bookmarks

            private static JObject Bookmarks(Account account)
            {
                if (!(account.City["bookmarks"] is JObject))
                {
                    account.City["bookmarks"] = new JObject();
                }
                return (JObject)account.City["bookmarks"];
            }

            private static string BookmarkName(string name)
            {
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    throw new GameError("Give the pin a name.", "invalid_name");
                }
                return name;
            }

            /// <summary>A pin on the map, up to the configured number of slots.</summary>
            private static JObject CreateBookmark(ServerState state, Request r)
            {
                Account user = r.User;
                JObject bookmarks = Bookmarks(user);
                JObject world = state.World;
                if (bookmarks.Count >= state.Config.Value<int>("max_bookmark_slots"))
                {
                    throw new GameError("All pin slots are in use.", "bookmark_limit");
                }
                int x = r.Int("x", -1);
                int y = r.Int("y", -1);
                if (x < 0 || y < 0 || x >= world.Value<int>("width") || y >= world.Value<int>("height"))
                {
                    throw new GameError("That place is not on the map.", "invalid_coordinate");
                }
                int id = bookmarks.Properties().Select(p => int.Parse(p.Name)).DefaultIfEmpty(0).Max() + 1;
                var bookmark = new JObject
                {
                    ["bookmark_id"] = id,
                    ["world_id"] = world.Value<int>("world_id"),
                    ["x"] = x,
                    ["y"] = y,
                    ["name"] = BookmarkName(r.Text("name")),
                    ["bookmark_type"] = r.Int("bookmark_type"),
                };
                bookmarks[id.ToString()] = bookmark;
                state.MarkChanged();
                return Handlers.Answer(("bookmarks", new JObject { [id.ToString()] = bookmark }));
            }

            #endregion
        }
    }
}
