// Stands in for the game server's resource nodes, gathering marches and the rallies clan mates join on the realm map.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public static partial class Jobs
    {
        /// <summary>The rallies of the player's clan, with what stands where they gather and where they go.</summary>
        public static JObject ClanRallyState(ServerState state, Account account)
        {
            return Realm.ClanRallyState(state, account);
        }

        /// <summary>
        /// Gathering and rallies. Each segment of the map holds resource nodes of the tech
        /// tree's kinds. A gathering march that reaches a free node stays there as a gathering
        /// activity: it gathers at the node's rate what its troops can carry (no more than the node
        /// holds), then brings it home, leaving the node that much poorer and a gathering report.
        /// A rally leader's march opens a rally at the leader's city (an offensive reinforcement
        /// activity, with the combat activity at the target) that clan mates join until it sets out;
        /// the joined troops fight with the leader's and come home with their survivors.
        /// Activities are kept in the owner's realm part under "activities" (ended ones under
        /// "ended_activities", answered as removals for a while); an activity's id is its march's id.
        /// </summary>
        private static partial class Realm
        {
            private const int SITE_RESOURCE_NODE = 102;
            private const int ACTIVITY_COMBAT = 300;
            private const int ACTIVITY_OFFENSIVE_REINFORCE = 301;
            private const int ACTIVITY_RESOURCE_GATHERING = 304;
            private const int MODEL_ACTIVITY = 3;
            /// <summary>Activity states: a rally still taking marches; an activity whose object is gone.</summary>
            private const int ACTIVITY_ALLOW_JOIN = 1;
            private const int ACTIVITY_ENDED = 2;
            /// <summary>The level of a rally leader's march, and of a rally's combat activity.</summary>
            private const int MARCH_LEVEL_RALLY = 2;
            private const int ATTACK_TYPE_RALLY = 1;
            /// <summary>Troops a rally takes in from those who join it.</summary>
            private const int RALLY_CAPACITY = 1000;
            private const int NODES_PER_SEGMENT = 2;
            private const int NOTICE_GATHERING = 41;
            private const int REWARD_RESOURCE = 2;
            private const int RESULT_BOUNCED_NODE_DEPLETED = 3;
            private const int RESULT_BOUNCED_INVALID = 6;

            static void RegisterGathering(GameServer server)
            {
                ServerState state = server.State;
                server.Route("game/world/get_resource_node_instance", r =>
                {
                    _ = r.User;
                    JObject node = Node(state, r.Int("resource_node_instance_id"), false);
                    if (node == null)
                    {
                        throw new GameError("That resource node is gone.", "node_not_found");
                    }
                    JObject kind = NodeKind(state, node.Value<int>("level"));
                    return Handlers.Answer(
                        ("resource_node_instance", new JObject
                        {
                            ["resource_node_id"] = kind["id"], ["instance_id"] = node["object_id"], ["reward_type"] = kind["reward_type"],
                            ["reward_id"] = kind["reward_id"], ["amount"] = node["size"],
                        }),
                        ("resource_gathering", null),
                        ("reward_descriptions", kind["reward_descriptions"]),
                        ("world_state", state.WorldState(new[] { SegmentOf(state, node.Value<int>("x"), node.Value<int>("y")) })));
                });
                server.Route("game/nonessential/get_combat", r =>
                {
                    // A battle the player fought, or a rally of the player's clan still to fight.
                    Account user = r.User;
                    Settle(state);
                    int id = r.Int("instance_id");
                    JObject combat = (user.City["combats"] as JObject)?[id.ToString()] as JObject ?? RallyCombat(state, user, id);
                    if (combat == null)
                    {
                        throw new GameError("That battle is over.", "combat_not_found");
                    }
                    return Handlers.Answer(
                        ("combats", new JObject { [id.ToString()] = combat }),
                        ("world_state", state.WorldState(new[] { SegmentOf(state, combat.Value<int>("x"), combat.Value<int>("y")) })));
                });
                server.Route("game/nonessential/get_user_activity", r =>
                {
                    _ = r.User;
                    Settle(state);
                    string key = Key(r.Int("activity_type"), r.Int("activity_id"));
                    JObject activity = state.Accounts.Select(a => Activities(a)[key] as JObject).FirstOrDefault(a => a != null);
                    // An ended activity is answered from where it stood: its removal with what is there now
                    // (a gathering's march turning home), while the server still keeps that place.
                    JObject ended = state.Accounts.Select(a => EndedActivities(a)[key] as JObject).FirstOrDefault(e => e != null);
                    JObject worldState = activity != null ? state.WorldState(new[] { SegmentOf(state, activity.Value<int>("x"), activity.Value<int>("y")) })
                        : ended != null ? state.WorldState(new[] { ended.Value<int>("segment_id") })
                        : new JObject { ["marches"] = new JObject(), ["sites"] = new JObject(), ["activities"] = new JObject { [key] = null }, ["segments"] = new JObject() };
                    return Handlers.Answer(("world_state", worldState));
                });
            }

            #region Resource nodes

            /// <summary>What was gathered from each node (in memory: a restart fills them all again).</summary>
            private static readonly ConditionalWeakTable<ServerState, JObject> gathered = new ConditionalWeakTable<ServerState, JObject>();

            private static JObject Gathered(ServerState state)
            {
                return gathered.GetValue(state, _ => new JObject());
            }

            private static IEnumerable<int> NodeIds(ServerState state, int segmentId)
            {
                int segmentsPerRow = state.World.Value<int>("width") / state.World.Value<int>("segment_size");
                int segments = segmentsPerRow * (state.World.Value<int>("height") / state.World.Value<int>("segment_size"));
                if (segmentId < 0 || segmentId >= segments || TechTree(state, "resource_nodes").Count == 0)
                {
                    return Enumerable.Empty<int>();
                }
                return Enumerable.Range(0, NODES_PER_SEGMENT).Select(k => segmentId * 10 + k + 1);
            }

            private static JObject NodeKind(ServerState state, int kindId)
            {
                return (JObject)TechTree(state, "resource_nodes")[kindId.ToString()];
            }

            /// <summary>
            /// The node of that id as its site: each segment holds its nodes at places of their own (never
            /// a monster's: their columns differ; none on a city or the sea), of a kind from the tech tree's
            /// resource_nodes, its size what is left in it. A drained node is gone until it comes back
            /// full after a while (asked for even when drained, it is answered with nothing left).
            /// </summary>
            private static JObject Node(ServerState state, int nodeId, bool evenIfDrained)
            {
                int segmentId = (nodeId - 1) / 10;
                int k = (nodeId - 1) % 10;
                if (nodeId <= 0 || k >= NODES_PER_SEGMENT || !NodeIds(state, segmentId).Contains(nodeId))
                {
                    return null;
                }
                int size = state.World.Value<int>("segment_size");
                int segmentsPerRow = state.World.Value<int>("width") / size;
                int x = (segmentId % segmentsPerRow) * size + (segmentId * 7 + k * 11 + 11) % size;
                int y = (segmentId / segmentsPerRow) * size + (segmentId * 3 + k * 9 + 1) % size;
                if (CityAt(state, x, y) != null || !MapLayout.IsLand(state, x, y))
                {
                    return null;
                }
                var kinds = TechTree(state, "resource_nodes").Properties().Select(p => (JObject)p.Value).OrderBy(n => n.Value<int>("id")).ToList();
                JObject kind = kinds[(segmentId + k) % kinds.Count];
                var taken = Gathered(state)[nodeId.ToString()] as JObject;
                if (taken != null && taken.Value<int?>("drained") != null && taken.Value<int>("drained") + ENDED_KEEP_SECONDS < ServerState.Now)
                {
                    Gathered(state).Remove(nodeId.ToString());
                    taken = null;
                }
                if (taken != null && taken.Value<int?>("drained") != null && !evenIfDrained)
                {
                    return null;
                }
                return new JObject
                {
                    ["world_id"] = state.World.Value<int>("world_id"),
                    ["object_type"] = SITE_RESOURCE_NODE,
                    ["object_id"] = nodeId,
                    ["name"] = kind.Value<string>("name"),
                    ["description"] = string.Empty,
                    ["timestamp"] = taken?.Value<int>("time") ?? 0,
                    ["level"] = kind.Value<int>("id"),
                    ["size"] = Math.Max(0, kind.Value<long>("amount") - (taken?.Value<long>("amount") ?? 0)),
                    ["state"] = 0,
                    ["components"] = new JArray(),
                    ["x"] = x,
                    ["y"] = y,
                };
            }

            /// <summary>Takes the amount out of the node; an empty node is drained.</summary>
            private static void TakeFromNode(ServerState state, int nodeId, long amount, int now)
            {
                JObject node = Node(state, nodeId, true);
                long taken = NodeKind(state, node.Value<int>("level")).Value<long>("amount") - node.Value<long>("size") + amount;
                Gathered(state)[nodeId.ToString()] = new JObject
                {
                    ["amount"] = taken,
                    ["time"] = now,
                    ["drained"] = node.Value<long>("size") <= amount ? (JToken)now : null,
                };
                state.MarkChanged();
            }

            /// <summary>The gathering march (heading there or gathering) that holds the node, if any.</summary>
            private static JObject GathererAt(ServerState state, int nodeId)
            {
                return state.Accounts.SelectMany(a => Marches(a).Properties().Select(p => (JObject)p.Value))
                    .FirstOrDefault(m => m.Value<int>("object_type") == MARCH_GATHERING && !IsReturning(m)
                        && m.Value<int?>("destination_site_object_type") == SITE_RESOURCE_NODE && m.Value<int?>("destination_site_object_id") == nodeId);
            }

            #endregion

            #region Activities

            private static JObject Activities(Account account)
            {
                JObject realm = Of(account);
                if (!(realm["activities"] is JObject))
                {
                    realm["activities"] = new JObject();
                    realm["ended_activities"] = new JObject();
                }
                return (JObject)realm["activities"];
            }

            private static JObject EndedActivities(Account account)
            {
                Activities(account);
                return (JObject)Of(account)["ended_activities"];
            }

            /// <summary>An activity of the owner's at (x, y), as the client's Activity reads it.</summary>
            private static JObject NewActivity(ServerState state, Account owner, int type, int id, int siteType, int siteId, int x, int y, string description)
            {
                return new JObject
                {
                    ["world_id"] = state.World.Value<int>("world_id"),
                    ["object_type"] = type,
                    ["object_id"] = id,
                    ["owner_user_id"] = owner.UserId,
                    ["owner_username"] = owner.Username,
                    ["owner_group_id"] = GroupId(owner),
                    ["owner_group_name"] = GroupTag(owner),
                    ["name"] = owner.Username,
                    ["description"] = description,
                    ["timestamp"] = ServerState.Now,
                    ["level"] = 0,
                    ["size"] = 0,
                    ["capacity"] = null,
                    ["march_count"] = 0,
                    ["state"] = 0,
                    ["state_expiry_time"] = null,
                    ["components"] = new JArray(),
                    ["site_object_type"] = siteType,
                    ["site_object_id"] = siteId,
                    ["x"] = x,
                    ["y"] = y,
                    ["scheduled_time"] = null,
                    ["start_time"] = null,
                    ["end_time"] = null,
                };
            }

            private static void EndActivity(ServerState state, Account owner, string key, int now)
            {
                var activity = Activities(owner)[key] as JObject;
                if (activity == null)
                {
                    return;
                }
                Activities(owner).Remove(key);
                EndedActivities(owner)[key] = new JObject { ["time"] = now, ["segment_id"] = SegmentOf(state, activity.Value<int>("x"), activity.Value<int>("y")) };
                state.MarkChanged();
            }

            /// <summary>The nodes of the segments, and the activities standing in them (ended ones as removals).</summary>
            private static void FillGathering(ServerState state, HashSet<int> segmentIds, JObject worldState)
            {
                var sites = (JObject)worldState["sites"];
                var activities = (JObject)worldState["activities"];
                foreach (int segmentId in segmentIds)
                {
                    foreach (int nodeId in NodeIds(state, segmentId))
                    {
                        JObject node = Node(state, nodeId, false);
                        if (node != null)
                        {
                            sites[Key(SITE_RESOURCE_NODE, nodeId)] = node;
                        }
                    }
                }
                foreach (Account account in state.Accounts.ToList())
                {
                    foreach (JProperty activity in Activities(account).Properties())
                    {
                        if (segmentIds.Contains(SegmentOf(state, activity.Value.Value<int>("x"), activity.Value.Value<int>("y"))))
                        {
                            activities[activity.Name] = activity.Value.DeepClone();
                        }
                    }
                    foreach (JProperty ended in EndedActivities(account).Properties())
                    {
                        if (segmentIds.Contains(ended.Value.Value<int>("segment_id")))
                        {
                            activities[ended.Name] = null;
                        }
                    }
                }
            }

            /// <summary>The world state of the segments where the rallies of the player's clan gather and go.</summary>
            public static JObject ClanRallyState(ServerState state, Account account)
            {
                Settle(state);
                var segments = new HashSet<int>();
                int? groupId = GroupId(account);
                foreach (Account mate in state.Accounts.Where(a => groupId != null && GroupId(a) == groupId))
                {
                    foreach (JObject activity in Activities(mate).Properties().Select(p => (JObject)p.Value))
                    {
                        if (activity.Value<int>("object_type") == ACTIVITY_COMBAT || activity.Value<int>("object_type") == ACTIVITY_OFFENSIVE_REINFORCE)
                        {
                            segments.Add(SegmentOf(state, activity.Value<int>("x"), activity.Value<int>("y")));
                        }
                    }
                }
                return state.WorldState(segments);
            }

            /// <summary>
            /// Ends what is due: a gathering whose time is up (its march turns home with the load), a
            /// rally whose leader's march is gone or turned home (the joined marches turn home), a
            /// rally's joining once it sets out.
            /// </summary>
            private static void SettleActivities(ServerState state, int now)
            {
                foreach (Account account in state.Accounts.ToList())
                {
                    foreach (JProperty old in EndedActivities(account).Properties().Where(p => p.Value.Value<int>("time") + ENDED_KEEP_SECONDS < now).ToList())
                    {
                        old.Remove();
                        state.MarkChanged();
                    }
                    foreach (JProperty property in Activities(account).Properties().ToList())
                    {
                        var activity = (JObject)property.Value;
                        int id = activity.Value<int>("object_id");
                        switch (activity.Value<int>("object_type"))
                        {
                            case ACTIVITY_RESOURCE_GATHERING:
                                var march = Marches(account)[Key(MARCH_GATHERING, id)] as JObject;
                                if (march == null)
                                {
                                    EndActivity(state, account, property.Name, now);
                                }
                                else if (activity.Value<int>("end_time") <= now)
                                {
                                    EndGathering(state, account, march, now);
                                    Return(state, account, march, now);
                                }
                                break;
                            case ACTIVITY_OFFENSIVE_REINFORCE:
                                var leading = Marches(account)[Key(MARCH_OFFENSIVE, id)] as JObject;
                                if (leading == null || IsReturning(leading))
                                {
                                    CloseRally(state, account, id, now);
                                }
                                else if (activity.Value<int>("state") == ACTIVITY_ALLOW_JOIN && leading.Value<int>("source_time") <= now)
                                {
                                    activity["state"] = ACTIVITY_ENDED;
                                    activity["timestamp"] = now;
                                    state.MarkChanged();
                                }
                                break;
                        }
                    }
                }
            }

            #endregion

            #region Sending, arriving, ending

            /// <summary>
            /// A gathering march needs a node that is there and free, and a dragon to lead it; a rally
            /// join needs a clan mate's rally at that city that still takes troops, and room in it.
            /// </summary>
            private static void CheckGatheringOrJoin(ServerState state, Account user, Request r, int marchType, Account target, List<KeyValuePair<string, ulong>> troops, List<int> heroes)
            {
                if (marchType == MARCH_GATHERING)
                {
                    JObject node = r.Int("target_type") == SITE_RESOURCE_NODE ? Node(state, r.Int("target_id"), false) : null;
                    if (node == null || node.Value<int>("x") != r.Int("target_x") || node.Value<int>("y") != r.Int("target_y"))
                    {
                        throw new GameError("That resource node is gone.", "invalid_target");
                    }
                    if (GathererAt(state, r.Int("target_id")) != null)
                    {
                        throw new GameError("Someone is already gathering there.", "node_occupied");
                    }
                    if (heroes.Count == 0)
                    {
                        throw new GameError("A dragon must lead the gatherers.", "no_hero");
                    }
                    return;
                }
                Account leader;
                JObject rally = Rally(state, r.Int("combat_instance_id"), out leader);
                if (rally == null || target != leader || r.Int("target_type") != SITE_USER_CITY || r.Int("target_id") != state.CitySiteId(leader))
                {
                    throw new GameError("There is no such rally to join.", "invalid_target");
                }
                if (rally.Value<int>("state") != ACTIVITY_ALLOW_JOIN)
                {
                    throw new GameError("The rally has already set out.", "rally_closed");
                }
                if (leader == user)
                {
                    throw new GameError("You lead that rally.", "invalid_target");
                }
                if (GroupId(user) == null || GroupId(user) != GroupId(leader))
                {
                    throw new GameError("Only clan mates can join a rally.", "not_clan_mate");
                }
                if (RallyJoiners(state, rally.Value<int>("object_id")).Any(j => j.Key == user))
                {
                    throw new GameError("You have already joined that rally.", "already_joined");
                }
                if ((ulong)troops.Sum(t => (decimal)t.Value) > rally.Value<ulong>("capacity") - rally.Value<ulong>("size"))
                {
                    throw new GameError("The rally has no room for that many troops.", "rally_full");
                }
            }

            /// <summary>
            /// What a new march is for: a gathering march heads for the node; a rally join names the
            /// rally and its leader; a rally leader's march opens the rally.
            /// </summary>
            private static void SetOut(ServerState state, Account user, JObject march, Request r)
            {
                int marchId = march.Value<int>("object_id");
                string[] description = march.Value<string>("description").Split(',');
                switch (march.Value<int>("object_type"))
                {
                    case MARCH_GATHERING:
                        JObject node = Node(state, r.Int("target_id"), false);
                        march["destination_site_object_type"] = SITE_RESOURCE_NODE;
                        march["destination_site_object_id"] = node["object_id"];
                        march["description"] = string.Join(",", node.Value<string>("name"), string.Empty, string.Empty, marchId, user.UserId);
                        break;
                    case MARCH_RALLY_JOIN:
                        Account leader;
                        JObject rally = Rally(state, r.Int("combat_instance_id"), out leader);
                        description[3] = rally.Value<string>("object_id");
                        description[4] = leader.UserId.ToString();
                        march["description"] = string.Join(",", description);
                        RallyChanged(state, leader, rally.Value<int>("object_id"));
                        break;
                    case MARCH_OFFENSIVE:
                        // An attack starts the combat at its target (the combat's id is the march's), led by its sender.
                        description[3] = marchId.ToString();
                        description[4] = user.UserId.ToString();
                        march["description"] = string.Join(",", description);
                        if (march.Value<int>("level") == MARCH_LEVEL_RALLY)
                        {
                            OpenRally(state, user, march);
                        }
                        break;
                }
            }

            /// <summary>
            /// A march reaching a node or a rally: it stays there (true), or turns back (false) when the
            /// node is gone or taken, or the rally left without it.
            /// </summary>
            private static bool Station(ServerState state, Account owner, JObject march, int now)
            {
                int marchId = march.Value<int>("object_id");
                int arrival = march.Value<int>("destination_time");
                if (march.Value<int>("object_type") == MARCH_RALLY_JOIN)
                {
                    int rallyId = int.Parse(march.Value<string>("description").Split(',')[3]);
                    Account leader;
                    JObject rally = Rally(state, rallyId, out leader);
                    var leading = rally == null ? null : Marches(leader)[Key(MARCH_OFFENSIVE, rallyId)] as JObject;
                    if (leading == null || IsReturning(leading) || arrival > leading.Value<int>("source_time"))
                    {
                        return false;
                    }
                    Stay(march, ACTIVITY_OFFENSIVE_REINFORCE, rallyId, now);
                    RallyChanged(state, leader, rallyId);
                    state.MarkChanged();
                    return true;
                }

                int nodeId = march.Value<int>("destination_site_object_id");
                JObject node = Node(state, nodeId, false);
                bool taken = state.Accounts.Any(a => Activities(a).Properties().Any(p => p.Value.Value<int>("object_type") == ACTIVITY_RESOURCE_GATHERING && p.Value.Value<int>("site_object_id") == nodeId));
                if (node == null || taken)
                {
                    node = Node(state, nodeId, true);
                    if (node == null)
                    {
                        return false;
                    }
                    GatheringReport(state, owner, march, node, 0, node.Value<long>("size") == 0 ? RESULT_BOUNCED_NODE_DEPLETED : RESULT_BOUNCED_INVALID, new JObject(), now);
                    return false;
                }
                JObject kind = NodeKind(state, node.Value<int>("level"));
                double carry = Sum(state, TroopsOf(march), "load");
                long amount = Math.Min((long)carry, node.Value<long>("size"));
                int seconds = Math.Max(1, (int)Math.Ceiling(amount * 60.0 / kind.Value<double>("gathering_rate_per_min")));
                JObject activity = NewActivity(state, owner, ACTIVITY_RESOURCE_GATHERING, marchId, SITE_RESOURCE_NODE, nodeId, node.Value<int>("x"), node.Value<int>("y"),
                    string.Join(",", MARCH_GATHERING, marchId, nodeId, string.Empty));
                activity["name"] = kind["name"];
                activity["level"] = kind["level"];
                activity["size"] = node.Value<long>("size") - amount;
                activity["capacity"] = (ulong)carry;
                activity["march_count"] = 1;
                activity["start_time"] = arrival;
                activity["end_time"] = arrival + seconds;
                Activities(owner)[Key(ACTIVITY_RESOURCE_GATHERING, marchId)] = activity;
                Stay(march, ACTIVITY_RESOURCE_GATHERING, marchId, now);
                state.MarkChanged();
                return true;
            }

            private static void Stay(JObject march, int activityType, int activityId, int now)
            {
                march["stationing_model_type"] = MODEL_ACTIVITY;
                march["stationing_object_type"] = activityType;
                march["stationing_object_id"] = activityId;
                march["timestamp"] = now;
            }

            /// <summary>
            /// A gathering that ends (its time up, or its march recalled): what was gathered by now (all
            /// of it when the time is up) leaves the node and loads the march, the dragons gain the
            /// node's experience for their share, and the gatherer gets the report.
            /// </summary>
            private static void EndGathering(ServerState state, Account owner, JObject march, int now)
            {
                int marchId = march.Value<int>("object_id");
                string key = Key(ACTIVITY_RESOURCE_GATHERING, marchId);
                var activity = Activities(owner)[key] as JObject;
                if (march.Value<int>("object_type") != MARCH_GATHERING || activity == null)
                {
                    return;
                }
                int nodeId = activity.Value<int>("site_object_id");
                JObject node = Node(state, nodeId, true);
                JObject kind = NodeKind(state, node.Value<int>("level"));
                long original = node.Value<long>("size");
                long planned = Math.Max(0, original - activity.Value<long>("size"));
                int start = activity.Value<int>("start_time");
                long amount = now >= activity.Value<int>("end_time") ? planned
                    : Math.Min(planned, (long)Math.Floor(kind.Value<double>("gathering_rate_per_min") / 60.0 * Math.Max(0, now - start)));
                if (amount > 0)
                {
                    TakeFromNode(state, nodeId, amount, now);
                    ((JArray)march["components"]).Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_RESOURCE, ["component_id"] = kind.Value<int>("reward_id"), ["level"] = 0, ["size"] = amount });
                }
                var heroes = new JObject();
                foreach (JToken dragon in march["components"].Where(c => c.Value<int>("component_type") == COMPONENT_DRAGON))
                {
                    var hero = Heroes(owner)[dragon.Value<string>("component_id")] as JObject;
                    if (hero == null)
                    {
                        continue;
                    }
                    long before = hero.Value<long>("experience");
                    if (planned > 0 && amount > 0)
                    {
                        hero["experience"] = before + kind.Value<long>("experience") * amount / planned;
                        Level(state, hero);
                        HeroChanged(state, hero);
                    }
                    heroes[hero.Value<string>("hero_type")] = new JObject
                    {
                        ["hero_type"] = hero["hero_type"], ["hero_tier"] = hero["hero_tier"], ["hero_rank"] = hero["hero_rank"], ["level"] = hero["level"],
                        ["experience_before"] = before, ["experience_after"] = hero["experience"], ["hitpoints"] = 0, ["start_hitpoints"] = 0,
                    };
                }
                GatheringReport(state, owner, march, node, amount, 0, heroes, now);
                EndActivity(state, owner, key, now);
            }

            /// <summary>The gathering report (its id the march's) with the notice that leads to it.</summary>
            private static void GatheringReport(ServerState state, Account owner, JObject march, JObject node, long amount, int result, JObject heroes, int now)
            {
                JObject kind = NodeKind(state, node.Value<int>("level"));
                int id = march.Value<int>("object_id");
                var report = new JObject
                {
                    ["instance_id"] = id,
                    ["res_node_id"] = kind["id"],
                    ["owner_name"] = owner.Username,
                    ["owner_group_name"] = GroupTag(owner),
                    ["reward_type"] = kind["reward_type"],
                    ["reward_id"] = kind["reward_id"],
                    ["x"] = node["x"],
                    ["y"] = node["y"],
                    ["result_gathering_instance_id"] = null,
                    ["original_amount"] = node["size"],
                    ["amount_gathered"] = amount,
                    ["gathering_rate"] = kind["gathering_rate_per_min"],
                    ["end_time"] = now,
                    ["last_combat_instance_id"] = null,
                    ["last_update_time"] = now,
                    ["collected"] = true,
                    ["heroes"] = heroes,
                    ["rewards"] = amount > 0
                        ? new JArray(new JObject { ["reward_type"] = kind["reward_type"], ["reward_id"] = kind["reward_id"], ["amount"] = amount, ["amount_not_collected"] = 0 })
                        : new JArray(),
                    ["viewed"] = false,
                    ["completed"] = true,
                    ["result"] = result,
                };
                if (!(owner.City["resource_gatherings"] is JObject))
                {
                    owner.City["resource_gatherings"] = new JObject();
                }
                owner.City["resource_gatherings"][id.ToString()] = report;
                state.AddNotice(owner, NOTICE_GATHERING, amount > 0 ? "Your troops gathered at the " + kind.Value<string>("name") + "." : "Your troops could not gather at the " + kind.Value<string>("name") + ".");
                var data = (JObject)owner.Notices.Last["data"];
                data["gathering_instance_id"] = id;
                data["deletion_handle"] = id;
                PushNotice(state, owner, "resource_gatherings", id);
            }

            #endregion

            #region Rallies

            /// <summary>The rally (its offensive reinforcement activity) of that id, and its leader.</summary>
            private static JObject Rally(ServerState state, int rallyId, out Account leader)
            {
                string key = Key(ACTIVITY_OFFENSIVE_REINFORCE, rallyId);
                leader = state.Accounts.FirstOrDefault(a => Activities(a)[key] != null);
                return leader == null ? null : (JObject)Activities(leader)[key];
            }

            /// <summary>The marches joining the rally (on their way or there) with their owners.</summary>
            private static List<KeyValuePair<Account, JObject>> RallyJoiners(ServerState state, int rallyId)
            {
                return state.Accounts.SelectMany(a => Marches(a).Properties().Select(p => new KeyValuePair<Account, JObject>(a, (JObject)p.Value)))
                    .Where(j => j.Value.Value<int>("object_type") == MARCH_RALLY_JOIN && !IsReturning(j.Value)
                        && j.Value.Value<string>("description").Split(',')[3] == rallyId.ToString())
                    .ToList();
            }

            /// <summary>
            /// The rally at the leader's city, taking joiners until the leader's march sets out, and its
            /// combat at the target, both named by the leader's march.
            /// </summary>
            private static void OpenRally(ServerState state, Account leader, JObject march)
            {
                int rallyId = march.Value<int>("object_id");
                int siteType = march.Value<int?>("destination_site_object_type") ?? SITE_USER_CITY;
                int siteId = march.Value<int?>("destination_site_object_id") ?? 0;
                Account target = siteType == SITE_USER_CITY ? state.Accounts.FirstOrDefault(a => state.CitySiteId(a) == siteId) : null;
                string description = string.Join(",", MARCH_OFFENSIVE, rallyId, target?.UserId ?? siteId, target == null ? null : GroupId(target));
                int x, y;
                CityPosition(state, leader, out x, out y);

                JObject rally = NewActivity(state, leader, ACTIVITY_OFFENSIVE_REINFORCE, rallyId, SITE_USER_CITY, state.CitySiteId(leader), x, y, description);
                rally["state"] = ACTIVITY_ALLOW_JOIN;
                rally["capacity"] = RALLY_CAPACITY;
                rally["scheduled_time"] = march["departure_time"];
                rally["start_time"] = march["departure_time"];
                rally["end_time"] = march["source_time"];
                Activities(leader)[Key(ACTIVITY_OFFENSIVE_REINFORCE, rallyId)] = rally;

                JObject combat = NewActivity(state, leader, ACTIVITY_COMBAT, rallyId, siteType, siteId, march.Value<int>("destination_x"), march.Value<int>("destination_y"), description);
                combat["level"] = ATTACK_TYPE_RALLY;
                combat["capacity"] = RALLY_CAPACITY;
                combat["scheduled_time"] = march["source_time"];
                combat["start_time"] = march["destination_time"];
                Activities(leader)[Key(ACTIVITY_COMBAT, rallyId)] = combat;
                state.MarkChanged();
            }

            /// <summary>The battle a rally of the player's clan is to fight, as it stands: not fought yet.</summary>
            private static JObject RallyCombat(ServerState state, Account user, int rallyId)
            {
                Account leader;
                JObject rally = Rally(state, rallyId, out leader);
                var march = rally == null ? null : Marches(leader)[Key(MARCH_OFFENSIVE, rallyId)] as JObject;
                var combat = rally == null ? null : (JObject)Activities(leader)[Key(ACTIVITY_COMBAT, rallyId)];
                if (march == null || (leader != user && (GroupId(user) == null || GroupId(user) != GroupId(leader))))
                {
                    return null;
                }
                int targetType = combat.Value<int>("site_object_type");
                int targetId = combat.Value<int>("site_object_id");
                Account target = targetType == SITE_USER_CITY ? state.Accounts.FirstOrDefault(a => state.CitySiteId(a) == targetId) : null;
                JObject report = CombatReport(state, leader, march, targetType, target?.UserId ?? targetId, target?.Username ?? Monster(state, targetId)?.Value<string>("name"),
                    target == null ? null : GroupId(target), combat.Value<int>("x"), combat.Value<int>("y"), false, true);
                report["rally_initiated_time"] = march["departure_time"];
                report["attacker_reinforce_size"] = rally["size"];
                report["start_time"] = march["destination_time"];
                report["end_time"] = march["destination_time"];
                report["completed"] = false;
                return report;
            }

            /// <summary>The rally's activities count the troops and marches joining it.</summary>
            private static void RallyChanged(ServerState state, Account leader, int rallyId)
            {
                var joiners = RallyJoiners(state, rallyId);
                foreach (int type in new[] { ACTIVITY_OFFENSIVE_REINFORCE, ACTIVITY_COMBAT })
                {
                    if (Activities(leader)[Key(type, rallyId)] is JObject activity)
                    {
                        activity["size"] = (ulong)joiners.Sum(j => (decimal)j.Value.Value<ulong>("size"));
                        activity["march_count"] = joiners.Count;
                        activity["timestamp"] = ServerState.Now;
                    }
                }
                state.MarkChanged();
            }

            /// <summary>The rally is over: its activities end and the marches joining it turn home.</summary>
            private static void CloseRally(ServerState state, Account leader, int rallyId, int now)
            {
                foreach (var joiner in RallyJoiners(state, rallyId))
                {
                    if (TroopsOf(joiner.Value).Count == 0)
                    {
                        Home(state, joiner.Key, Key(MARCH_RALLY_JOIN, joiner.Value.Value<int>("object_id")), joiner.Value, now);
                    }
                    else
                    {
                        Return(state, joiner.Key, joiner.Value, now);
                    }
                }
                EndActivity(state, leader, Key(ACTIVITY_OFFENSIVE_REINFORCE, rallyId), now);
                EndActivity(state, leader, Key(ACTIVITY_COMBAT, rallyId), now);
            }

            /// <summary>The troops the rally's joined marches lend to the leader's march for its fight.</summary>
            private sealed class RallyLoan
            {
                public bool IsRally;
                public readonly List<KeyValuePair<Account, JObject>> Joined = new List<KeyValuePair<Account, JObject>>();
                public readonly Dictionary<string, ulong> Fighting = new Dictionary<string, ulong>();
            }

            /// <summary>Before a rally's fight, the troops of the marches that joined it stand in the leader's march.</summary>
            private static RallyLoan LendRallyTroops(ServerState state, Account leader, JObject march)
            {
                var loan = new RallyLoan();
                if (march.Value<int>("object_type") != MARCH_OFFENSIVE || march.Value<int>("level") != MARCH_LEVEL_RALLY)
                {
                    return loan;
                }
                loan.IsRally = true;
                int rallyId = march.Value<int>("object_id");
                JObject pool = (JObject)TroopPool(leader, POOL_MARCH, rallyId, true)["amount"];
                foreach (var joiner in RallyJoiners(state, rallyId).Where(j => j.Value.Value<int?>("stationing_object_type") == ACTIVITY_OFFENSIVE_REINFORCE))
                {
                    loan.Joined.Add(joiner);
                    AddTroops(pool, TroopsOf(joiner.Value), true);
                }
                foreach (JProperty troop in pool.Properties())
                {
                    loan.Fighting[troop.Name] = troop.Value.Value<ulong>();
                }
                SetTroopComponents(march, pool);
                return loan;
            }

            /// <summary>
            /// After the fight each joined march takes back its share of the survivors of each kind, and
            /// its owner gets the battle report (a rally's); the leader's march keeps the rest and the loot.
            /// </summary>
            private static void TakeBackRallyTroops(ServerState state, Account leader, JObject march, RallyLoan loan)
            {
                if (!loan.IsRally)
                {
                    return;
                }
                int rallyId = march.Value<int>("object_id");
                JObject pool = (JObject)TroopPool(leader, POOL_MARCH, rallyId, true)["amount"];
                var left = pool.Properties().ToDictionary(p => p.Name, p => p.Value.Value<ulong>());
                var report = (leader.City["combats"] as JObject)?[rallyId.ToString()] as JObject;
                if (report != null)
                {
                    report["rally_initiated_time"] = march["departure_time"];
                    report["attacker_reinforce_size"] = loan.Joined.Sum(j => (long)j.Value.Value<ulong>("size"));
                }
                foreach (var joiner in loan.Joined)
                {
                    var survivors = TroopsOf(joiner.Value)
                        .Select(t => new KeyValuePair<string, ulong>(t.Key, (ulong)Math.Floor(t.Value * (double)left.GetValueOrDefault(t.Key) / loan.Fighting[t.Key]))).ToList();
                    JObject own = (JObject)TroopPool(joiner.Key, POOL_MARCH, joiner.Value.Value<int>("object_id"), true)["amount"];
                    own.RemoveAll();
                    AddTroops(own, survivors, true);
                    AddTroops(pool, survivors, false);
                    SetTroopComponents(joiner.Value, own);
                    TroopsChanged(state, joiner.Key);
                    if (report != null)
                    {
                        Report(state, joiner.Key, "combats", "combat_instance_id", NOTICE_COMBAT, report, "Your troops fought in " + leader.Username + "'s rally.");
                    }
                }
                SetTroopComponents(march, pool);
                TroopsChanged(state, leader);
            }

            /// <summary>The march's troop components and size as its pool holds them.</summary>
            private static void SetTroopComponents(JObject march, JObject pool)
            {
                var components = (JArray)march["components"];
                foreach (JProperty troop in pool.Properties())
                {
                    if (!components.Any(c => c.Value<int>("component_type") == COMPONENT_TROOP && c.Value<string>("component_id") == troop.Name))
                    {
                        components.Add(new JObject { ["model_type"] = MODEL_MARCH, ["component_type"] = COMPONENT_TROOP, ["component_id"] = int.Parse(troop.Name), ["level"] = 1, ["size"] = 0 });
                    }
                }
                foreach (JToken component in components.Where(c => c.Value<int>("component_type") == COMPONENT_TROOP))
                {
                    component["size"] = pool.Value<ulong?>(component.Value<string>("component_id")) ?? 0;
                }
                march["size"] = TroopsOf(march).Sum(t => (long)t.Value);
            }

            #endregion
        }
    }
}
