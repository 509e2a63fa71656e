// Stands in for the game server's endpoints of the player's meta jobs: quests, inventory, chests, store, tutorial, settings, feedback, links.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public static partial class Jobs
    {
        // Reward.Type values (9, 10 and 13 are with the clan chests); 0, a roll, is no reward a store holds.
        private const int REWARD_JEWEL = 1;
        private const int REWARD_RESOURCE = 2;
        private const int REWARD_ITEM = 3;
        private const int REWARD_EQUIPMENT = 4;
        private const int REWARD_CHEST = 5;
        private const int REWARD_REQUIREMENT = 6;
        private const int REWARD_HERO_EXPERIENCE = 7;
        private const int REWARD_HERO_SHARD = 8;
        private const int REWARD_UNLOOTABLE_RESOURCES = 11;
        private const int REWARD_CLAN_CHEST = 12;
        private const int REWARD_USER_ENERGY = 14;
        private const int REWARD_HERO_UNLOCK = 15;
        private const int REWARD_CLAN_ONLY_SHARED_CLAN_CHEST = 16;
        private const int REWARD_HERO_HIRE = 17;
        private const int REWARD_TROOP = 18;

        // UserRewardContainer.State
        private const int CHEST_LOCKED = 1;
        private const int CHEST_COLLECTABLE = 2;

        // CounterUnitType values of the usable items.
        private const int ITEM_PVE_ENERGY = 102;
        private const int ITEM_RESOURCE_TOKEN = 104;

        private static readonly Random random = new Random();

        static partial void RegisterMeta(GameServer server)
        {
            ServerState state = server.State;
            RegisterQuests(server, state);
            RegisterInventory(server, state);
            RegisterChests(server, state);
            RegisterStore(server, state);
            RegisterSettings(server, state);
            RegisterTutorial(server, state);
            RegisterDurationQuests(server, state);
            RegisterLinks(server, state);
            RegisterPush(server, state);
        }

        #region Rewards and costs

        /// <summary>
        /// Adds each reward to the account, brought up to now first, and puts the changed state under
        /// its hook key in the answer, as the client's stores read it back; a reward of an unknown kind
        /// or for something the tech tree lacks is refused before anything is granted.
        /// </summary>
        private static JArray Grant(ServerState state, Account account, JArray rewards, JObject answer)
        {
            foreach (JToken reward in rewards)
            {
                if (!CanGrant(state, account, reward.Value<int>("reward_type"), reward.Value<int>("reward_id")))
                {
                    throw new GameError("This reward cannot be granted. Please try again.", "unknown_reward_type");
                }
            }
            City.Changes settled = City.Settle(state, account);
            JObject city = account.City;
            foreach (JToken reward in rewards)
            {
                int type = reward.Value<int>("reward_type");
                string id = reward.Value<int>("reward_id").ToString();
                int amount = reward.Value<int>("amount");
                switch (type)
                {
                    case REWARD_JEWEL:
                        city["bank_account"]["points"] = city["bank_account"].Value<int>("points") + amount;
                        answer["bank_account"] = city["bank_account"].DeepClone();
                        break;
                    case REWARD_RESOURCE:
                        var resource = (JObject)city["resources"][id];
                        resource["amount"] = resource.Value<double>("amount") + amount;
                        break;
                    case REWARD_ITEM:
                        AddItems(account, int.Parse(id), amount, answer);
                        break;
                    case REWARD_EQUIPMENT:
                        Realm.GrantEquipment(state, account, int.Parse(id), amount, answer);
                        break;
                    case REWARD_CHEST:
                        for (int i = 0; i < amount; i++)
                        {
                            AddChest(account, int.Parse(id), answer);
                        }
                        break;
                    case REWARD_REQUIREMENT:
                        // A requirement rises by the amount in levels, no higher than its last level.
                        var owned = city["user_requirements"][id] as JObject;
                        int levels = ((JObject)state.Seed["tech_tree"]["requirements"][id]["levels"]).Count;
                        city["user_requirements"][id] = new JObject { ["requirement_id"] = int.Parse(id), ["level"] = Math.Min(levels, (owned?.Value<int>("level") ?? 0) + amount), ["last_updated"] = ServerState.Now };
                        City.UpdateRates(state, account);
                        settled.Requirements = true;
                        break;
                    case REWARD_HERO_EXPERIENCE:
                    case REWARD_HERO_SHARD:
                    case REWARD_HERO_UNLOCK:
                    case REWARD_HERO_HIRE:
                        Realm.GrantHero(state, account, type, int.Parse(id), amount, answer);
                        break;
                    case REWARD_CLAN_CHEST_EXPERIENCE:
                    case REWARD_CLAN_CHEST_KEYS:
                        GrantClanRewards(state, account, new[] { reward }, answer);
                        break;
                    case REWARD_UNLOOTABLE_RESOURCES:
                        var unlootable = city["unlootable_resources"] as JObject ?? new JObject();
                        unlootable[id] = (unlootable.Value<long?>(id) ?? 0) + amount;
                        city["unlootable_resources"] = unlootable;
                        answer["unlootable_resources"] = unlootable.DeepClone();
                        break;
                    case REWARD_CLAN_CHEST:
                    case REWARD_SENDER_AND_CLAN_SHARED_CLAN_CHEST:
                    case REWARD_CLAN_ONLY_SHARED_CLAN_CHEST:
                        GiveClanChest(state, account, type, int.Parse(id), amount, answer);
                        break;
                    case REWARD_USER_ENERGY:
                        var energy = city["user_energy"]?[id] as JObject;
                        if (energy == null)
                        {
                            throw new GameError("You have no energy of that kind.", "unknown_energy");
                        }
                        energy["last_update_amount"] = CurrentEnergy(energy) + amount;
                        energy["last_update_time"] = ServerState.Now;
                        Delta(answer, "user_energy")[id] = energy.DeepClone();
                        break;
                    case REWARD_TROOP:
                        // Troops join the city's pool (user_troops 0, 1); every pool's version moves on so the client takes them.
                        var pools = (JObject)city["user_troops"];
                        var amounts = (JObject)pools["0"]["1"]["amount"];
                        amounts[id] = (amounts.Value<long?>(id) ?? 0) + amount;
                        var all = pools.Properties().SelectMany(p => ((JObject)p.Value).Properties()).Select(p => p.Value).ToList();
                        long version = all.Max(p => p.Value<long>("version")) + 1;
                        all.ForEach(p => p["version"] = version);
                        settled.Troops = true;
                        break;
                }
            }
            // The city's answer (every resource as it is now, and what settling finished) joins the rewards' own.
            foreach (JProperty property in City.Answer(state, account, settled).Properties())
            {
                if (answer[property.Name] == null || property.Name == "resources")
                {
                    answer[property.Name] = property.Value;
                }
            }
            state.MarkChanged();
            return new JArray(rewards.Select(r => r.DeepClone()));
        }

        /// <summary>Whether a reward is of a kind a store holds and names what the tech tree has.</summary>
        private static bool CanGrant(ServerState state, Account account, int type, int id)
        {
            JToken tree = state.Seed["tech_tree"];
            string key = id.ToString();
            switch (type)
            {
                case REWARD_JEWEL:
                case REWARD_ITEM:
                case REWARD_CHEST:
                case REWARD_CLAN_CHEST_EXPERIENCE:
                case REWARD_CLAN_CHEST_KEYS:
                case REWARD_USER_ENERGY:
                    return true;
                case REWARD_RESOURCE:
                case REWARD_UNLOOTABLE_RESOURCES:
                    return account.City["resources"][key] != null;
                case REWARD_EQUIPMENT:
                    return tree["equipment"][key] != null;
                case REWARD_REQUIREMENT:
                    return tree["requirements"][key] != null;
                case REWARD_HERO_EXPERIENCE:
                case REWARD_HERO_SHARD:
                case REWARD_HERO_UNLOCK:
                case REWARD_HERO_HIRE:
                    return Realm.CanGrantHero(state, account, type, id);
                case REWARD_CLAN_CHEST:
                case REWARD_SENDER_AND_CLAN_SHARED_CLAN_CHEST:
                case REWARD_CLAN_ONLY_SHARED_CLAN_CHEST:
                    return tree["clan_chests"][key] != null;
                case REWARD_TROOP:
                    return tree["troops"][key] != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clan chests as a reward: a clan chest is the player's own; a shared one goes to the player and
        /// each clan mate, a clan-only one to the clan mates alone, both thanked to the player. The
        /// player's come in the answer, the clan mates' are pushed to them.
        /// </summary>
        private static void GiveClanChest(ServerState state, Account account, int type, int chestId, int amount, JObject answer)
        {
            var chestType = (JObject)state.Seed["tech_tree"]["clan_chests"][chestId.ToString()];
            JObject group = OwnGroup(state, account);
            var receivers = new List<Account>();
            if (type != REWARD_CLAN_ONLY_SHARED_CLAN_CHEST)
            {
                receivers.Add(account);
            }
            if (type != REWARD_CLAN_CHEST && group != null)
            {
                receivers.AddRange(Roster(group).Properties().Select(m => AccountById(state, int.Parse(m.Name))).Where(a => a != account));
            }
            servers.TryGetValue(state, out GameServer server);
            foreach (Account receiver in receivers)
            {
                if (!(receiver.City["user_clan_chests"] is JObject owned))
                {
                    receiver.City["user_clan_chests"] = owned = new JObject();
                }
                for (int i = 0; i < amount; i++)
                {
                    var chest = new JObject
                    {
                        ["active"] = true,
                        ["instance_id"] = NextId(state, "clan_chest"),
                        ["clan_chest_id"] = chestId,
                        ["receive_date"] = ServerState.Now,
                        ["thanks_username"] = type == REWARD_CLAN_CHEST ? null : account.Username,
                        ["expired_date"] = null,
                        ["collected"] = false,
                        ["rewards"] = chestType["rewards"].DeepClone(),
                    };
                    owned[chest.Value<string>("instance_id")] = chest;
                    if (receiver == account)
                    {
                        Delta(answer, "user_clan_chests")[chest.Value<string>("instance_id")] = chest.DeepClone();
                    }
                    else if (server != null)
                    {
                        PushToPlayer(server, receiver, Handlers.Answer(("user_clan_chests", new JObject { [chest.Value<string>("instance_id")] = chest.DeepClone() })));
                    }
                }
            }
        }

        /// <summary>Takes jewels (bank points); refused when the account has fewer.</summary>
        private static void SpendPoints(Account account, int cost, JObject answer)
        {
            JToken bank = account.City["bank_account"];
            if (bank.Value<int>("points") < cost)
            {
                throw new GameError("You don't have enough jewels.", "not_enough_points");
            }
            bank["points"] = bank.Value<int>("points") - cost;
            answer["bank_account"] = bank.DeepClone();
        }

        /// <summary>The answer's dictionary under key, made on first use: dictionary hooks are deltas.</summary>
        private static JObject Delta(JObject answer, string key)
        {
            if (!(answer[key] is JObject delta))
            {
                answer[key] = delta = new JObject();
            }
            return delta;
        }

        private static void AddItems(Account account, int itemId, int amount, JObject answer)
        {
            var items = (JObject)account.City["user_items"];
            string key = itemId.ToString();
            var item = items[key] as JObject;
            if (item == null)
            {
                items[key] = item = new JObject { ["count"] = 0, ["counter_unit_id"] = itemId };
            }
            item["count"] = item.Value<int>("count") + amount;
            item["last_modified"] = ServerState.Now;
            Delta(answer, "user_items")[key] = item.DeepClone();
        }

        /// <summary>Takes items; refused when the account has fewer.</summary>
        private static void TakeItems(Account account, int itemId, int amount, JObject answer)
        {
            var item = account.City["user_items"][itemId.ToString()] as JObject;
            if (amount <= 0 || item == null || item.Value<int>("count") < amount)
            {
                throw new GameError("You don't have enough of that item.", "not_enough_items");
            }
            AddItems(account, itemId, -amount, answer);
        }

        /// <summary>Energy grows by rate per rate_interval since its last update, up to its cap.</summary>
        private static double CurrentEnergy(JObject energy)
        {
            double amount = energy.Value<double>("last_update_amount");
            double cap = energy.Value<double>("cap");
            double rate = energy.Value<double>("rate");
            int interval = Math.Max(1, energy.Value<int?>("rate_interval") ?? 1);
            if (amount >= cap || rate <= 0)
            {
                return amount;
            }
            int elapsed = ServerState.Now - energy.Value<int>("last_update_time");
            return Math.Min(cap, amount + rate * (elapsed / interval));
        }

        /// <summary>The jewel price of finishing a timer now: the config's time price points, interpolated, rounded up.</summary>
        private static int TimePrice(ServerState state, int seconds)
        {
            var points = state.Config["pricing"]["time_point_prices"].OrderBy(p => p.Value<int>("seconds")).ToList();
            if (seconds <= 0 || points.Count == 0)
            {
                return 0;
            }
            int previousSeconds = 0;
            int previousPoints = 0;
            foreach (JToken point in points)
            {
                int pointSeconds = point.Value<int>("seconds");
                int pointPoints = point.Value<int>("points");
                if (pointSeconds > seconds)
                {
                    return (int)Math.Ceiling(previousPoints + (pointPoints - previousPoints) * (double)(seconds - previousSeconds) / (pointSeconds - previousSeconds));
                }
                previousSeconds = pointSeconds;
                previousPoints = pointPoints;
            }
            return previousPoints;
        }

        #endregion

        #region Quests

        /// <summary>The quest path's kind (start_city_timer_quest, ...) and the list of quests it works on.</summary>
        private static readonly Dictionary<string, string> questLists = new Dictionary<string, string>
        {
            { "city_quest", "city_quests" },
            { "city_timer_quest", "city_timer_quests" },
            { "clan_timer_quest", "clan_timer_quests" },
            { "realm_quest", "realm_quests" },
            { "story_quest", "story_quests" },
        };

        /// <summary>Seconds between refreshes of the timer quests' offer.</summary>
        private const int QUEST_REFRESH_PERIOD = 6 * 3600;

        private static void RegisterQuests(GameServer server, ServerState state)
        {
            server.Route("game/quests/get_quests/", r => Handlers.Answer(("quests", Quests(state, r.User))));
            foreach (var kind in questLists)
            {
                string list = kind.Value;
                server.Route("game/quests/get_" + list + "/", r => Handlers.Answer(("quests", QuestsOf(state, r.User, list))));
                server.Route("game/quests/collect_" + kind.Key + "_rewards/", r => CollectQuest(state, r.User, list, r.Int("quest_instance_id")));
                if (kind.Key != "city_quest")
                {
                    server.Route("game/quests/start_" + kind.Key + "/", r => StartQuest(state, r.User, list, r.Int("quest_instance_id")));
                    server.Route("game/quests/cancel_" + kind.Key + "/", r => CancelQuest(state, r.User, list, r.Int("quest_instance_id")));
                }
            }
        }

        /// <summary>
        /// The account's quests brought up to date: a feat or a story quest that follows a requirement
        /// (a building's level) scores that requirement's level; a started story quest's part that is
        /// done waits to be collected; the timer quests' refresh times roll on.
        /// </summary>
        internal static JObject Quests(ServerState state, Account account)
        {
            var quests = (JObject)account.City["quests"];
            foreach (JObject quest in quests["city_quests"].Concat(quests["story_quests"]).Cast<JObject>())
            {
                string requirementId = quest.Value<string>("requirement_id");
                if (requirementId == null)
                {
                    continue;
                }
                int level = account.City["user_requirements"][requirementId]?.Value<int>("level") ?? 0;
                if (quest.Value<int>("score") != level)
                {
                    quest["score"] = quest["visible_score"] = level;
                    quest["last_updated"] = ServerState.Now;
                    state.MarkChanged();
                }
            }
            foreach (JObject quest in quests["story_quests"].Cast<JObject>())
            {
                if (quest.Value<int?>("start_date") != null && quest.Value<int?>("uncollected_level") == null && QuestCompleted(quest))
                {
                    quest["completed_level"] = quest["uncollected_level"] = quest.Value<int>("level");
                    quest["last_updated"] = ServerState.Now;
                    state.MarkChanged();
                }
            }
            foreach (string key in new[] { "city_timer_quest_refresh_time", "clan_timer_quest_refresh_time", "realm_quest_refresh_time" })
            {
                int refresh = quests.Value<int?>(key) ?? 0;
                if (refresh <= ServerState.Now)
                {
                    quests[key] = ServerState.Now + QUEST_REFRESH_PERIOD - (ServerState.Now - refresh) % QUEST_REFRESH_PERIOD;
                    state.MarkChanged();
                }
            }
            quests["last_updated"] = quests.Properties().Where(p => p.Value is JArray).SelectMany(p => p.Value).Select(q => q.Value<int?>("last_updated") ?? 0).DefaultIfEmpty(0).Max();
            return quests;
        }

        /// <summary>The quests with only one list (get_city_quests/ and the like).</summary>
        private static JObject QuestsOf(ServerState state, Account account, string list)
        {
            JObject quests = Quests(state, account);
            var answer = new JObject(quests.Properties().Where(p => !(p.Value is JArray)).Select(p => new JProperty(p.Name, p.Value)));
            answer[list] = quests[list].DeepClone();
            return answer;
        }

        private static JObject FindQuest(Account account, string list, int instanceId)
        {
            var quest = account.City["quests"][list].FirstOrDefault(q => q.Value<int>("quest_instance_id") == instanceId) as JObject;
            if (quest == null)
            {
                throw new GameError("That quest is no longer available.", "unknown_quest");
            }
            return quest;
        }

        /// <summary>The timer quests' lists count their slots and running quests; the others have none.</summary>
        private static string SlotPrefix(string list)
        {
            return list == "city_timer_quests" ? "city_timer_quest" : list == "clan_timer_quests" ? "clan_timer_quest" : null;
        }

        private static JObject StartQuest(ServerState state, Account account, string list, int instanceId)
        {
            JObject quests = Quests(state, account);
            JObject quest = FindQuest(account, list, instanceId);
            if (quest.Value<int?>("start_date") != null)
            {
                throw new GameError("That quest has already started.", "quest_already_started");
            }
            int? expired = quest.Value<int?>("expired_date");
            if (expired != null && expired.Value <= ServerState.Now)
            {
                throw new GameError("That quest has expired.", "quest_expired");
            }
            string slots = SlotPrefix(list);
            if (slots != null && (quests.Value<int?>(slots + "_slots_remaining") ?? 0) <= 0)
            {
                throw new GameError("No free slot for another quest.", "no_quest_slot");
            }
            quest["start_date"] = ServerState.Now;
            int? duration = quest.Value<int?>("duration");
            quest["completion_date"] = duration == null ? null : (JToken)(ServerState.Now + duration.Value);
            quest["last_updated"] = ServerState.Now;
            if (slots != null)
            {
                quests[slots + "_slots_remaining"] = quests.Value<int>(slots + "_slots_remaining") - 1;
                quests[slots + "_ongoing"] = (quests.Value<int?>(slots + "_ongoing") ?? 0) + 1;
            }
            state.MarkChanged();
            return Handlers.Answer(("quests", Quests(state, account)));
        }

        private static JObject CancelQuest(ServerState state, Account account, string list, int instanceId)
        {
            JObject quests = Quests(state, account);
            JObject quest = FindQuest(account, list, instanceId);
            if (quest.Value<int?>("start_date") == null || QuestCompleted(quest))
            {
                throw new GameError("That quest cannot be cancelled.", "quest_not_cancellable");
            }
            quest["start_date"] = null;
            quest["completion_date"] = null;
            quest["last_updated"] = ServerState.Now;
            FreeSlot(quests, list);
            state.MarkChanged();
            return Handlers.Answer(("quests", Quests(state, account)));
        }

        private static void FreeSlot(JObject quests, string list)
        {
            string slots = SlotPrefix(list);
            if (slots != null)
            {
                quests[slots + "_slots_remaining"] = (quests.Value<int?>(slots + "_slots_remaining") ?? 0) + 1;
                quests[slots + "_ongoing"] = Math.Max(0, (quests.Value<int?>(slots + "_ongoing") ?? 0) - 1);
            }
        }

        /// <summary>Done when the score reaches the required score and a timed quest's completion date has passed.</summary>
        private static bool QuestCompleted(JObject quest)
        {
            long? required = quest.Value<long?>("visible_required_score");
            if (required != null && quest.Value<long>("visible_score") < required.Value)
            {
                return false;
            }
            int? completion = quest.Value<int?>("completion_date");
            if (completion != null)
            {
                return completion.Value <= ServerState.Now;
            }
            return quest.Value<int?>("duration") == null;
        }

        /// <summary>
        /// Grants a completed quest's rewards. A feat with further levels moves on to its next level
        /// (required_levels: the score each level asks for, level_descriptions: what each level asks
        /// for), a story quest with further parts starts its next part; any other quest leaves the list.
        /// </summary>
        private static JObject CollectQuest(ServerState state, Account account, string list, int instanceId)
        {
            JObject quests = Quests(state, account);
            JObject quest = FindQuest(account, list, instanceId);
            if (!QuestCompleted(quest) || (list == "story_quests" && quest.Value<int?>("uncollected_level") == null))
            {
                throw new GameError("That quest is not complete yet.", "quest_not_complete");
            }
            var answer = Handlers.Answer();
            answer["collected_rewards"] = Grant(state, account, (JArray)quest["rewards"], answer);
            int level = quest.Value<int>("level");
            var requiredLevels = quest["required_levels"] as JArray;
            if ((list == "city_quests" || list == "story_quests") && requiredLevels != null && level < quest.Value<int>("max_level"))
            {
                quest["completed_level"] = level;
                quest["level"] = quest["visible_level"] = level + 1;
                quest["required_score"] = quest["visible_required_score"] = requiredLevels[level];
                if (quest["level_descriptions"] is JArray descriptions)
                {
                    quest["level_description"] = quest["visible_level_description"] = descriptions[level];
                }
                if (list == "story_quests")
                {
                    quest["uncollected_level"] = null;
                    quest["start_date"] = ServerState.Now;
                }
            }
            else
            {
                quest.Remove();
                FreeSlot(quests, list);
            }
            quest["last_updated"] = ServerState.Now;
            state.MarkChanged();
            answer["quests"] = Quests(state, account).DeepClone();
            return answer;
        }

        #endregion

        #region Inventory

        private static void RegisterInventory(GameServer server, ServerState state)
        {
            var items = (JObject)state.Seed["tech_tree"]["items"];
            Func<Request, string, JObject> buy = (r, amountKey) =>
            {
                JToken item = items[r.Text("item_id", "")];
                int amount = r.Int(amountKey);
                if (item == null || item.Value<int>("points_cost") <= 0 || amount <= 0)
                {
                    throw new GameError("That item cannot be bought.", "item_not_for_sale");
                }
                var answer = Handlers.Answer();
                SpendPoints(r.User, item.Value<int>("points_cost") * amount, answer);
                AddItems(r.User, item.Value<int>("id"), amount, answer);
                state.MarkChanged();
                return answer;
            };
            server.Route("game/item/purchase_items_with_points/", r => buy(r, "amount"));
            // The teleport modal's buy button: the same purchase, its amount sent as count.
            server.Route("game/points/buy_item/", r => buy(r, "count"));
            server.Route("game/resource/use_resource_tokens/", r =>
            {
                JToken item = items[r.Text("resource_token_id", "")];
                if (item == null || item.Value<int>("type") != ITEM_RESOURCE_TOKEN)
                {
                    throw new GameError("That item is not a resource token.", "not_a_resource_token");
                }
                int amount = r.Int("amount");
                var answer = Handlers.Answer();
                TakeItems(r.User, item.Value<int>("id"), amount, answer);
                var rewards = new JArray(new JObject { ["reward_type"] = REWARD_RESOURCE, ["reward_id"] = item.Value<int>("resource_type"), ["amount"] = (int)(item.Value<double>("value") * amount) });
                Grant(state, r.User, rewards, answer);
                return answer;
            });
            server.Route("game/resource/use_pve_energy_items/", r =>
            {
                JToken item = items[r.Text("energy_item_id", "")];
                if (item == null || item.Value<int>("type") != ITEM_PVE_ENERGY)
                {
                    throw new GameError("That item is not an energy item.", "not_an_energy_item");
                }
                int amount = r.Int("amount");
                var answer = Handlers.Answer();
                TakeItems(r.User, item.Value<int>("id"), amount, answer);
                // EnergyType 1: PVE.
                var rewards = new JArray(new JObject { ["reward_type"] = REWARD_USER_ENERGY, ["reward_id"] = 1, ["amount"] = (int)(item.Value<double>("value") * amount) });
                Grant(state, r.User, rewards, answer);
                return answer;
            });
        }

        #endregion

        #region Chests

        private static void RegisterChests(GameServer server, ServerState state)
        {
            var containers = (JObject)state.Seed["tech_tree"]["reward_containers"];
            server.Route("game/poll/unlocking/", r =>
            {
                var answer = Handlers.Answer();
                SettleUnlocking(state, r.User, answer);
                answer["unlocking"] = r.User.City["unlocking"]?.DeepClone() ?? JValue.CreateNull();
                return answer;
            });
            server.Route("game/reward/unlock_user_reward_container/", r =>
            {
                var answer = Handlers.Answer();
                SettleUnlocking(state, r.User, answer);
                JObject chest = FindChest(r.User, r.Int("instance_id"));
                if (chest.Value<int?>("state") != CHEST_LOCKED)
                {
                    throw new GameError("That chest cannot be unlocked.", "chest_not_locked");
                }
                if (r.User.City["unlocking"] is JObject)
                {
                    throw new GameError("Another chest is currently being unlocked.", "unlocking_busy");
                }
                int unlockTime = containers[chest.Value<string>("reward_container_id")].Value<int>("unlock_time");
                r.User.City["unlocking"] = new JObject
                {
                    ["reward_container_instance_id"] = chest.Value<int>("instance_id"),
                    ["start_date"] = ServerState.Now,
                    ["completion_date"] = ServerState.Now + unlockTime,
                };
                state.MarkChanged();
                SettleUnlocking(state, r.User, answer);
                answer["unlocking"] = r.User.City["unlocking"]?.DeepClone() ?? JValue.CreateNull();
                Delta(answer, "user_reward_containers")[chest.Value<string>("instance_id")] = chest.DeepClone();
                return answer;
            });
            server.Route("game/points/buy_unlocking_speedup/", r =>
            {
                var answer = Handlers.Answer();
                SettleUnlocking(state, r.User, answer);
                var unlocking = r.User.City["unlocking"] as JObject;
                if (unlocking == null || unlocking.Value<int>("reward_container_instance_id") != r.Int("instance_id"))
                {
                    throw new GameError("That chest is not being unlocked.", "not_unlocking");
                }
                SpendPoints(r.User, TimePrice(state, unlocking.Value<int>("completion_date") - ServerState.Now), answer);
                unlocking["completion_date"] = ServerState.Now;
                state.MarkChanged();
                SettleUnlocking(state, r.User, answer);
                return answer;
            });
            server.Route("game/reward/collect_user_reward_container/", r =>
            {
                var answer = Handlers.Answer();
                SettleUnlocking(state, r.User, answer);
                JObject chest = FindChest(r.User, r.Int("instance_id"));
                int? chestState = chest.Value<int?>("state");
                if (chestState != null && chestState != CHEST_COLLECTABLE)
                {
                    throw new GameError("That chest cannot be collected yet.", "chest_not_collectable");
                }
                answer["collected_rewards"] = Grant(state, r.User, Roll(containers, chest.Value<int>("reward_container_id")), answer);
                string key = chest.Value<string>("instance_id");
                int count = chest.Value<int?>("count") ?? 1;
                if (count > 1)
                {
                    chest["count"] = count - 1;
                    Delta(answer, "user_reward_containers")[key] = chest.DeepClone();
                }
                else
                {
                    ((JObject)r.User.City["user_reward_containers"]).Remove(key);
                    Delta(answer, "user_reward_containers")[key] = JValue.CreateNull();
                }
                state.MarkChanged();
                return answer;
            });
            server.Route("game/points/buy_reward_container/", r =>
            {
                JToken container = containers[r.Text("reward_container_id", "")];
                if (container == null || container.Value<int>("cost_points") <= 0)
                {
                    throw new GameError("That chest cannot be purchased.", "chest_not_for_sale");
                }
                var answer = Handlers.Answer();
                SpendPoints(r.User, container.Value<int>("cost_points"), answer);
                answer["collected_rewards"] = Grant(state, r.User, Roll(containers, container.Value<int>("id")), answer);
                return answer;
            });
        }

        private static JObject FindChest(Account account, int instanceId)
        {
            var chest = account.City["user_reward_containers"][instanceId.ToString()] as JObject;
            if (chest == null)
            {
                throw new GameError("That chest is no longer available.", "unknown_chest");
            }
            return chest;
        }

        /// <summary>A new locked chest of the container; instance ids count up per account.</summary>
        private static void AddChest(Account account, int containerId, JObject answer)
        {
            var chests = (JObject)account.City["user_reward_containers"];
            int instanceId = chests.Properties().Select(p => int.Parse(p.Name)).DefaultIfEmpty(0).Max() + 1;
            int lastId = account.City.Value<int?>("last_reward_container_instance_id") ?? 0;
            instanceId = Math.Max(instanceId, lastId + 1);
            account.City["last_reward_container_instance_id"] = instanceId;
            var chest = new JObject
            {
                ["instance_id"] = instanceId,
                ["reward_container_id"] = containerId,
                ["state"] = CHEST_LOCKED,
                ["count"] = 1,
                ["receive_date"] = ServerState.Now,
            };
            chests[instanceId.ToString()] = chest;
            Delta(answer, "user_reward_containers")[instanceId.ToString()] = chest.DeepClone();
        }

        /// <summary>An unlocking whose time is up makes its chest collectable and ends.</summary>
        private static void SettleUnlocking(ServerState state, Account account, JObject answer)
        {
            var unlocking = account.City["unlocking"] as JObject;
            if (unlocking == null || unlocking.Value<int>("completion_date") > ServerState.Now)
            {
                return;
            }
            string key = unlocking.Value<string>("reward_container_instance_id");
            if (account.City["user_reward_containers"][key] is JObject chest)
            {
                chest["state"] = CHEST_COLLECTABLE;
                Delta(answer, "user_reward_containers")[key] = chest.DeepClone();
            }
            account.City["unlocking"] = null;
            answer["unlocking"] = JValue.CreateNull();
            state.MarkChanged();
        }

        /// <summary>The chest's contents: each reward description gives an amount between its min and max count.</summary>
        private static JArray Roll(JObject containers, int containerId)
        {
            var rewards = new JArray();
            foreach (JToken description in containers[containerId.ToString()]["reward_descriptions"])
            {
                long min = description.Value<long?>("min_count") ?? 1;
                long max = description.Value<long?>("max_count") ?? min;
                rewards.Add(new JObject
                {
                    ["reward_type"] = description["reward_type"],
                    ["reward_id"] = description["reward_asset_id"],
                    ["amount"] = (int)(min + (long)(random.NextDouble() * (max - min + 1))),
                });
            }
            return rewards;
        }

        #endregion

        #region Store

        /// <summary>
        /// The store's products with the account's own promotion purchase counts; a local product is
        /// bought with the game's currencies, an app-store product only through the platform's billing
        /// (which the stand-in's devices never complete).
        /// </summary>
        private static void RegisterStore(GameServer server, ServerState state)
        {
            server.Route("game/android/get_products/", r => Handlers.Answer(
                ("iap_products", Products(state, r.User, "iap_products")),
                ("local_products", Products(state, r.User, "local_products")),
                ("sorting_categories", state.Seed["sorting_categories"])));
            server.Route("game/purchase/buy_local_store_product/", r => BuyLocalProduct(state, r.User, r.Text("product_id")));
        }

        private static JArray Products(ServerState state, Account account, string key)
        {
            var products = (JArray)state.Seed[key].DeepClone();
            foreach (JObject product in products.Cast<JObject>())
            {
                if (product["promo_max_purchase_count"] != null && product["promo_max_purchase_count"].Type != JTokenType.Null)
                {
                    product["promo_purchase_count"] = account.City["store_purchases"]?[product.Value<string>("product_id")]?.Value<int>() ?? 0;
                }
            }
            return products;
        }

        private static JObject BuyLocalProduct(ServerState state, Account account, string productId)
        {
            var product = Products(state, account, "local_products").FirstOrDefault(p => p.Value<string>("product_id") == productId) as JObject;
            if (product == null)
            {
                throw new GameError("This product is not available right now.", "unknown_product");
            }
            int? maxCount = product.Value<int?>("promo_max_purchase_count");
            if (maxCount != null && product.Value<int>("promo_purchase_count") >= maxCount.Value)
            {
                throw new GameError("You have already purchased this promotion!", "promo_limit_reached");
            }
            int? start = product.Value<int?>("promo_start_date");
            int? end = product.Value<int?>("promo_end_date");
            if ((start != null && ServerState.Now < start.Value) || (end != null && ServerState.Now > end.Value))
            {
                throw new GameError("Sorry, time ran out on this promotion.", "promo_expired");
            }
            var answer = Handlers.Answer();
            foreach (JToken cost in product["costs"] ?? new JArray())
            {
                int amount = cost.Value<int>("amount");
                switch (cost.Value<int>("cost_type"))
                {
                    case REWARD_JEWEL:
                        SpendPoints(account, amount, answer);
                        break;
                    case REWARD_RESOURCE:
                        string id = cost.Value<string>("cost_id");
                        var resource = (JObject)account.City["resources"][id];
                        if (resource.Value<double>("amount") < amount)
                        {
                            throw new GameError("You don't have enough resources.", "not_enough_resources");
                        }
                        resource["amount"] = resource.Value<double>("amount") - amount;
                        Delta(answer, "resources")[id] = resource.DeepClone();
                        break;
                    case REWARD_ITEM:
                        TakeItems(account, cost.Value<int>("cost_id"), amount, answer);
                        break;
                    default:
                        throw new GameError("This product is not available right now.", "unknown_cost");
                }
            }
            // A product's contents are fixed: each description's count.
            var rewards = new JArray(product["reward_descriptions"].Select(d => new JObject
            {
                ["reward_type"] = d["reward_type"],
                ["reward_id"] = d["reward_asset_id"],
                ["amount"] = d.Value<long?>("min_count") ?? 1,
            }));
            answer["collected_rewards"] = Grant(state, account, rewards, answer);
            if (maxCount != null)
            {
                if (!(account.City["store_purchases"] is JObject purchases))
                {
                    account.City["store_purchases"] = purchases = new JObject();
                }
                purchases[productId] = (purchases.Value<int?>(productId) ?? 0) + 1;
            }
            answer["local_products"] = Products(state, account, "local_products");
            state.MarkChanged();
            return answer;
        }

        #endregion

        #region Settings

        private static void RegisterSettings(GameServer server, ServerState state)
        {
            // The debug reset: the account starts over from the seed's city (its sign-in and name stay).
            server.Route("game/admin/reset_user/", r =>
            {
                r.User.City = (JObject)state.Seed["city"].DeepClone();
                state.MarkChanged();
                return Handlers.Answer();
            });
        }

        #endregion

        #region Startup notice

        /// <summary>
        /// The seed's startup notices (each its id, then the notice as the client reads it), in order
        /// of their ids, go one a sign-in to a player who has not had them yet, each once: a new player
        /// meets the first on a later start, not on the sign-up, and the next on the start after the
        /// one that brought it (the client tells no more than that it signed in again).
        /// </summary>
        public static JObject WithStartupNotice(ServerState state, Account account, JObject packet)
        {
            if (!(state.Shared["startup_notices_shown"] is JObject shown))
            {
                state.Shared["startup_notices_shown"] = shown = new JObject();
            }
            string userId = account.UserId.ToString();
            JToken notice = state.Seed["startup_notices"].FirstOrDefault(n => n.Value<int>("id") > (shown.Value<int?>(userId) ?? 0));
            if (notice != null)
            {
                shown[userId] = notice.Value<int>("id");
                packet["startup_notice"] = notice["notice"].DeepClone();
                state.MarkChanged();
            }
            return packet;
        }

        #endregion

        #region Tutorial and conversations

        private static void RegisterTutorial(GameServer server, ServerState state)
        {
            // A track's stage is done once (its first completion date stays); the analytics form
            // without a track only marks the player's progress in the log.
            server.Route("game/tutorial/set_tutorial_stage/", r =>
            {
                if (!r.Has("tutorial_track"))
                {
                    server.Log("tutorial analytics of user " + r.User.UserId + ": stage " + r.Int("tutorial_stage"));
                    return Handlers.Answer();
                }
                string track = r.Int("tutorial_track").ToString();
                string stage = r.Int("tutorial_stage").ToString();
                var tutorial = (JObject)r.User.City["tutorial"];
                if (!(tutorial[track] is JObject stages))
                {
                    tutorial[track] = stages = new JObject();
                }
                if (stages[stage] == null)
                {
                    stages[stage] = new JObject { ["tutorial_track"] = r.Int("tutorial_track"), ["tutorial_stage"] = r.Int("tutorial_stage"), ["completion_date"] = ServerState.Now };
                    state.MarkChanged();
                }
                return Handlers.Answer(("tutorial", new JObject { [track] = new JObject { [stage] = stages[stage] } }));
            });
            // A completed conversation leaves the player's list of conversations to have.
            server.Route("game/conversation/complete_conversation/", r =>
            {
                var conversations = (JArray)r.User.City["conversations"];
                JToken conversation = conversations.FirstOrDefault(c => c.Value<int>("id") == r.Int("conversation_id"));
                if (conversation == null)
                {
                    throw new GameError("That conversation is already over.", "unknown_conversation");
                }
                conversation.Remove();
                state.MarkChanged();
                return Handlers.Answer(("conversations", conversations));
            });
        }

        #endregion

        #region Duration quests

        /// <summary>The quest_type of each kind of duration quest and its list.</summary>
        private static readonly Dictionary<string, string> durationQuestLists = new Dictionary<string, string>
        {
            { "6", "city" },
            { "7", "clan" },
        };

        private static void RegisterDurationQuests(GameServer server, ServerState state)
        {
            server.Route("game/duration_quests/get_quests/", r => Handlers.Answer(("duration_quests", DurationQuests(state, r.User, null))));
            foreach (var kind in durationQuestLists)
            {
                string name = kind.Value;
                server.Route("game/duration_quests/get_" + name + "_quests/", r => Handlers.Answer(("duration_quests", DurationQuests(state, r.User, name))));
                server.Route("game/duration_quests/start_" + name + "_quest/", r => StartDurationQuest(state, r.User, name, r.Int("quest_instance_id")));
                server.Route("game/duration_quests/collect_" + name + "_quest/", r => CollectDurationQuest(state, r.User, name, r.Int("quest_instance_id")));
            }
        }

        /// <summary>
        /// The account's duration quests brought up to date: a kind whose refresh time has come drops
        /// its unstarted and collected quests for a fresh offer and sets its next refresh. The answer
        /// holds one kind's list (or both), less its collected quests, and what the client reads of the rest.
        /// </summary>
        private static JObject DurationQuests(ServerState state, Account account, string only)
        {
            var quests = (JObject)account.City["duration_quests"];
            foreach (var kind in durationQuestLists)
            {
                var update = (JObject)quests[kind.Value + "_quest_update"];
                if (update.Value<int>("next_refresh") > ServerState.Now)
                {
                    continue;
                }
                var list = (JArray)quests[kind.Value + "_quests"];
                foreach (JToken quest in list.Where(q => q.Value<int?>("start_date") == null || q.Value<int?>("collection_date") != null).ToList())
                {
                    quest.Remove();
                }
                foreach (JToken offer in quests["offers"][kind.Key])
                {
                    var quest = (JObject)offer.DeepClone();
                    int id = quests.Value<int>("next_id");
                    quests["next_id"] = id + 1;
                    quest["id"] = id;
                    quest["quest_type"] = int.Parse(kind.Key);
                    quest["last_update"] = ServerState.Now;
                    list.Add(quest);
                }
                update["next_refresh"] = ServerState.Now + update.Value<int>("duration");
                quests["last_updated"] = ServerState.Now;
                state.MarkChanged();
            }
            var answer = new JObject();
            foreach (var property in quests.Properties().Where(p => p.Name != "offers" && p.Name != "next_id"))
            {
                if (only == null || !property.Name.EndsWith("_quests", StringComparison.Ordinal) || property.Name == only + "_quests")
                {
                    answer[property.Name] = property.Value is JArray list
                        ? new JArray(list.Where(q => q.Value<int?>("collection_date") == null).Select(q => q.DeepClone()))
                        : property.Value.DeepClone();
                }
            }
            return answer;
        }

        private static JObject FindDurationQuest(Account account, string name, int instanceId)
        {
            var quest = account.City["duration_quests"][name + "_quests"].FirstOrDefault(q => q.Value<int>("id") == instanceId) as JObject;
            if (quest == null)
            {
                throw new GameError("That quest is no longer available.", "unknown_quest");
            }
            return quest;
        }

        /// <summary>A quest starts when it has not yet and a slot is free: the kind's slots less its quests under way.</summary>
        private static JObject StartDurationQuest(ServerState state, Account account, string name, int instanceId)
        {
            DurationQuests(state, account, name);
            var quests = (JObject)account.City["duration_quests"];
            JObject quest = FindDurationQuest(account, name, instanceId);
            if (quest.Value<int?>("start_date") != null)
            {
                throw new GameError("That quest has already started.", "quest_already_started");
            }
            int ongoing = quests[name + "_quests"].Count(q => q.Value<int?>("start_date") != null && q.Value<int?>("collection_date") == null);
            if (ongoing >= (quests.Value<int?>(name + "_quest_total_slots") ?? 0))
            {
                throw new GameError("No free slot for another quest.", "no_quest_slot");
            }
            quest["start_date"] = ServerState.Now;
            quest["completion_date"] = ServerState.Now + (quest.Value<int?>("duration") ?? 0);
            quest["last_update"] = quests["last_updated"] = ServerState.Now;
            state.MarkChanged();
            return Handlers.Answer(("duration_quests", DurationQuests(state, account, name)));
        }

        private static JObject CollectDurationQuest(ServerState state, Account account, string name, int instanceId)
        {
            DurationQuests(state, account, name);
            var quests = (JObject)account.City["duration_quests"];
            JObject quest = FindDurationQuest(account, name, instanceId);
            int? completion = quest.Value<int?>("completion_date");
            if (completion == null || completion.Value > ServerState.Now || quest.Value<int?>("collection_date") != null)
            {
                throw new GameError("That quest is not complete yet.", "quest_not_complete");
            }
            var answer = Handlers.Answer();
            answer["collected_rewards"] = Grant(state, account, (JArray)quest["rewards"], answer);
            quest["collection_date"] = ServerState.Now;
            quest["last_update"] = quests["last_updated"] = ServerState.Now;
            state.MarkChanged();
            answer["duration_quests"] = DurationQuests(state, account, name);
            return answer;
        }

        #endregion

        #region Account links

        private static void RegisterLinks(GameServer server, ServerState state)
        {
            // A new studio ID is linked to the game user who creates it.
            server.Route("game/link/jalmelio_create_account/", r =>
            {
                string username = r.Text("username") ?? string.Empty;
                string password = r.Text("password") ?? string.Empty;
                if (username.Length == 0 || password.Length < 5)
                {
                    throw new GameError("Please enter an email address and a password of at least 5 characters.", "invalid_credentials");
                }
                if (state.Accounts.Any(a => a.JalmelioId != null && a.JalmelioId.Value<string>("username") == username))
                {
                    throw new GameError("That email address is already in use.", "username_taken");
                }
                string salt = Guid.NewGuid().ToString("N");
                r.User.JalmelioId = new JObject { ["username"] = username, ["salt"] = salt, ["password_hash"] = PasswordHash(salt, password) };
                state.MarkChanged();
                return Handlers.Answer(("user_link_info", LinkInfo(r.User)));
            });
            server.Route("game/link/get_link_display_info/", r => Handlers.Answer(("user_link_info", LinkInfo(r.User))));
            // The users the ID could stand for: the one linked to it and the one asking.
            server.Route("game/link/jalmelio_get_selections/", r =>
            {
                Account linked = LinkedAccount(state, r.Text("username"), r.Text("password"));
                var users = new JArray(new[] { linked, r.User }.Distinct().Select(a => state.User(a)));
                return Handlers.Answer(("link_selections", new JObject { [state.World.Value<string>("game_id")] = users }));
            });
            // The ID moves to the chosen user (one of the selections).
            server.Route("game/link/jalmelio_link_users/", r =>
            {
                Account linked = LinkedAccount(state, r.Text("username"), r.Text("password"));
                var selection = JObject.Parse(r.Text("user_id_selection_map", "{}"));
                int? userId = selection.Value<int?>(state.World.Value<string>("game_id"));
                if (userId != linked.UserId && userId != r.User.UserId)
                {
                    throw new GameError("That user cannot be linked.", "invalid_selection");
                }
                Account chosen = userId == linked.UserId ? linked : r.User;
                JObject id = linked.JalmelioId;
                linked.JalmelioId = null;
                chosen.JalmelioId = id;
                state.MarkChanged();
                return Handlers.Answer(("linked_user_id", chosen.UserId));
            });
        }

        /// <summary>The game user a studio ID's username and password sign in; null for none or a wrong password.</summary>
        public static Account AccountByJalmelioId(ServerState state, string username, string password)
        {
            Account account = state.Accounts.FirstOrDefault(a => a.JalmelioId != null && a.JalmelioId.Value<string>("username") == username);
            if (account == null || account.JalmelioId.Value<string>("password_hash") != PasswordHash(account.JalmelioId.Value<string>("salt"), password ?? string.Empty))
            {
                return null;
            }
            return account;
        }

        private static Account LinkedAccount(ServerState state, string username, string password)
        {
            Account account = AccountByJalmelioId(state, username, password);
            if (account == null)
            {
                throw new GameError("Wrong email address or password.", "invalid_credentials");
            }
            return account;
        }

        private static string PasswordHash(string salt, string password)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(salt + password)));
            }
        }

        /// <summary>What each link channel (Channel: 1 is the studio ID) shows for the user: the studio ID's username.</summary>
        private static JObject LinkInfo(Account account)
        {
            var info = new JObject();
            if (account.JalmelioId != null)
            {
                info["1"] = account.JalmelioId.Value<string>("username");
            }
            return info;
        }

        #endregion

        #region Push notifications

        /// <summary>
        /// The account's devices that take pushes ({bundle_id, token, enabled}); the stand-in sends
        /// no pushes itself, it keeps what the devices register.
        /// </summary>
        private static void RegisterPush(GameServer server, ServerState state)
        {
            server.Route("game/push_notification/gcm/enable/", r =>
            {
                string token = r.Text("token");
                if (string.IsNullOrEmpty(token))
                {
                    throw new GameError("No device token.", "missing_token");
                }
                JArray devices = PushDevices(r.User);
                var device = devices.FirstOrDefault(d => d.Value<string>("token") == token) as JObject;
                if (device == null)
                {
                    devices.Add(device = new JObject { ["token"] = token });
                }
                device["bundle_id"] = r.Text("bundle_id");
                device["enabled"] = true;
                state.MarkChanged();
                return Handlers.Answer();
            });
            // A token the server does not know turns off every device of the user.
            server.Route("game/push_notification/gcm/disable/", r =>
            {
                JArray devices = PushDevices(r.User);
                var known = devices.Where(d => d.Value<string>("token") == r.Text("token")).ToList();
                foreach (JToken device in known.Count > 0 ? known : devices.ToList())
                {
                    device["enabled"] = false;
                }
                state.MarkChanged();
                return Handlers.Answer();
            });
            server.Route("game/push_notification/gcm/track/", r =>
            {
                // action_id: 1 the player tapped the push, opening the app; 2 it reached the running app.
                server.Log("push " + r.Int("gcm_id") + " of type " + r.Int("type") + (r.Int("action_id") == 1 ? " opened the app" : " reached the running app"));
                return Handlers.Answer();
            });
            server.Route("game/push_notification/is_subscribed/", r => Handlers.Answer(("response", PushDevices(r.User).Any(d => d.Value<bool>("enabled")))));
        }

        private static JArray PushDevices(Account account)
        {
            if (!(account.City["push_devices"] is JArray devices))
            {
                account.City["push_devices"] = devices = new JArray();
            }
            return devices;
        }

        #endregion
    }
}
