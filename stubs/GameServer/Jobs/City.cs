// Stands in for the game server's city endpoints: buildings, land clearing, resources, troops, research and timer speedups.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public static partial class Jobs
    {
        static partial void RegisterCity(GameServer server)
        {
            ServerState state = server.State;

            // Construct, upgrade (level + 1) or demolish (level 0) a building.
            server.Route("game/city/start_building_construction/", r => City.StartConstruction(state, r));
            server.Route("game/city/poll_land/", r =>
            {
                var changes = City.Settle(state, r.User);
                changes.Lands.Add(r.Int("land_id"));
                JObject answer = City.Answer(state, r.User, changes);
                answer["notices"] = state.NoticesAfter(r.User, r.Int("notices_last_id"));
                return answer;
            });

            // Clear a plot and collect what it drops.
            server.Route("game/city/start_land_exploration/", r => City.StartExploration(state, r));
            server.Route("game/city/collect_land_drops/", r => City.CollectDrops(state, r));

            // Attack a camp on a city plot.
            server.Route("game/city/attack_land_pve", r => City.AttackLandPve(state, r));

            // Resources: taps, the recovery pack.
            server.Route("game/resource/create_resources/", r => City.CreateResources(state, r));
            server.Route("game/resource/claim_recovery_resources/", r => City.ClaimRecovery(state, r));

            // Training, healing.
            server.Route("game/purchase/buy_troops/", r => City.BuyTroops(state, r));
            server.Route("game/poll/troop_training/", r => City.Answer(state, r.User, City.Settle(state, r.User).With(training: true)));
            server.Route("game/purchase/heal_troops/", r => City.HealTroops(state, r));
            server.Route("game/poll/troop_healing/", r => City.Answer(state, r.User, City.Settle(state, r.User).With(healing: true)));

            // Research.
            server.Route("game/purchase/buy_research/", r => City.BuyResearch(state, r));
            server.Route("game/poll/research/", r => City.Answer(state, r.User, City.Settle(state, r.User).With(research: true)));

            // Finish a running timer with points (jewels).
            server.Route("game/city/speedup_building_construction/", r => City.Speedup(state, r, "construction", r.Int("land_id")));
            server.Route("game/city/speedup_land_exploration/", r => City.Speedup(state, r, "exploration", r.Int("land_id")));
            server.Route("game/points/buy_troop_training_speedup/", r => City.Speedup(state, r, "training", 0));
            server.Route("game/points/buy_troop_healing_speedup/", r => City.Speedup(state, r, "healing", 0));
            server.Route("game/points/buy_research_speedup/", r => City.Speedup(state, r, "research", r.Int("research_id")));
            // ... or with speedup tokens.
            server.Route("game/city/speedup_building_construction_token/", r => City.SpeedupToken(state, r, "construction", r.Int("land_id")));
            server.Route("game/city/speedup_land_exploration_token/", r => City.SpeedupToken(state, r, "exploration", r.Int("land_id")));
            server.Route("game/item/speedup_research/", r => City.SpeedupToken(state, r, "research", r.Int("research_id")));
            server.Route("game/item/speedup_troop_training/", r => City.SpeedupToken(state, r, "training", 0));
            server.Route("game/item/speedup_troop_healing/", r => City.SpeedupToken(state, r, "healing", 0));

            // Clan help on timers.
            Action<Account, JObject> push = (account, payload) => PushToPlayer(server, account, payload);
            City.Pushes.AddOrUpdate(state, push);
            server.Route("game/timer/request_timer_helps/", r => City.RequestHelp(state, r, push));
            server.Route("game/timer/send_timer_helps/", r => City.SendHelps(state, r, push));
            // A helped timer of a player whose game is not open ends on its own: settled then, its request goes from the mates' lists.
            server.Tick += () =>
            {
                foreach (Account account in state.Accounts.Where(a => City.HelpedTimerEnded(a) && !server.Subscribed(a)).ToList())
                {
                    City.Settle(state, account);
                }
            };
            server.Route("game/timer/get_timer_help_requests/", r => Handlers.Answer(("timer_help_requests", City.ClanHelpRequests(state, r.User))));
        }
    }

    /// <summary>
    /// The city's rules on the account's city JSON (the game_state keys): timers that end when their
    /// completion date has passed, costs taken from the resources, production at each resource's
    /// rate, and the attributes that buildings and researches grant.
    /// </summary>
    internal static class City
    {
        public const int LOCKED = 100, UNEXPLORED = 300, COLLECTABLE = 400, UNBUILT = 500, BUILT = 600;
        private const int RESEARCH_TYPE = 2;
        private const int SPEEDUP_TOKEN = 103;
        private const int PVE = 200;
        /// <summary>How long troops take to fight a camp on a city plot.</summary>
        private const int CITY_COMBAT_SECONDS = 10;
        private const string CITY_POOL_TYPE = "0", CITY_POOL_ID = "1";

        /// <summary>What a call changed, so its answer carries those entries under the hook keys.</summary>
        public class Changes
        {
            public readonly HashSet<int> Lands = new HashSet<int>();
            public readonly JObject Helps = new JObject();
            public bool Requirements, Research, Training, Healing, Troops, Bank, Items, Energy, CityCombats;

            public Changes With(bool training = false, bool healing = false, bool research = false)
            {
                Training |= training;
                Healing |= healing;
                Research |= research;
                Requirements |= research;
                Troops |= training || healing;
                return this;
            }
        }

        private static JObject Tree(ServerState state)
        {
            return (JObject)state.Seed["tech_tree"];
        }

        private static JObject Obj(JObject parent, string key)
        {
            var value = parent[key] as JObject;
            if (value == null)
            {
                parent[key] = value = new JObject();
            }
            return value;
        }

        private static string Key(int id)
        {
            return id.ToString(CultureInfo.InvariantCulture);
        }

        #region Attributes

        /// <summary>
        /// The attributes the client's AttributeKey gives a Scale (its AttributeStore divides the stored
        /// values by it): the resource production additions are hundredths of a unit a second. The PvE
        /// energy additions carry one too, but the server reads them nowhere.
        /// </summary>
        private static readonly Dictionary<string, double> Scales = new Dictionary<string, double>
        {
            { "res1_production_addition", 100 }, { "res2_production_addition", 100 }, { "res3_production_addition", 100 }, { "res4_production_addition", 100 },
        };

        /// <summary>
        /// The sum of one attribute (e.g. "construction_timer_boost") over the buildings that stand
        /// and every requirement level the player holds (researches, buildings' levels and counts),
        /// read from their stats as the tech tree gives them, as the client's AttributeStore adds them,
        /// and over what the dragons and the dragonstones set in slots give (Jobs.DragonAttribute),
        /// divided by the attribute's scale.
        /// </summary>
        public static double Attribute(ServerState state, Account account, string name)
        {
            JObject tree = Tree(state);
            double sum = Jobs.DragonAttribute(state, account, name);
            foreach (var land in Obj(account.City, "user_lands").Properties().Select(p => p.Value as JObject))
            {
                int? buildingId = land?.Value<int?>("building_id");
                int level = land?.Value<int?>("building_level") ?? 0;
                if (buildingId != null && level > 0)
                {
                    sum += tree["buildings"]?[Key(buildingId.Value)]?["stats"]?[Key(level)]?["attributes"]?.Value<double?>(name) ?? 0;
                }
            }
            foreach (var owned in Obj(account.City, "user_requirements").Properties().Select(p => p.Value as JObject))
            {
                JToken requirement = owned == null ? null : tree["requirements"]?[Key(owned.Value<int>("requirement_id"))];
                if (requirement != null)
                {
                    sum += requirement["levels"]?[Key(owned.Value<int>("level"))]?["attributes"]?.Value<double?>(name) ?? 0;
                }
            }
            return Scales.TryGetValue(name, out double scale) ? sum / scale : sum;
        }

        /// <summary>
        /// A value after its attribute's modifiers as the client's AttributeStore applies them:
        /// (value + _addition) raised by _bonus percent, then divided by 1 + _boost percent.
        /// </summary>
        public static double Query(ServerState state, Account account, string attribute, double baseValue)
        {
            double value = (baseValue + Attribute(state, account, attribute + "_addition")) * Math.Max(0, 1 + Attribute(state, account, attribute + "_bonus") / 100);
            double divisor = 1 + Attribute(state, account, attribute + "_boost") / 100;
            return divisor > 0 ? value / divisor : value;
        }

        /// <summary>A cost (e.g. "construction_cost"), whole units as the client counts them.</summary>
        public static long Cost(ServerState state, Account account, string attribute, double baseValue)
        {
            return (long)Math.Floor(Query(state, account, attribute, baseValue));
        }

        /// <summary>A duration in seconds (e.g. "construction_timer"); a 100% boost halves it.</summary>
        public static int Duration(ServerState state, Account account, string attribute, double seconds)
        {
            return (int)Math.Ceiling(Query(state, account, attribute, seconds));
        }

        #endregion

        #region Resources and points

        /// <summary>
        /// Brings every resource up to now at its rate (per second), up to its production cap and
        /// cap, unless production is interrupted.
        /// </summary>
        public static void Produce(Account account, int now)
        {
            JObject city = account.City;
            int last = city.Value<int?>("resources_updated_at") ?? now;
            city["resources_updated_at"] = now;
            if (now <= last || (city.Value<int?>("production_interrupted") ?? 0) != 0)
            {
                return;
            }
            foreach (var resource in Obj(city, "resources").Properties().Select(p => (JObject)p.Value))
            {
                double amount = resource.Value<double>("amount");
                double grown = amount + resource.Value<double>("rate") * (now - last);
                foreach (string limit in new[] { "production_cap", "cap" })
                {
                    double? cap = resource.Value<double?>(limit);
                    if (cap != null)
                    {
                        grown = Math.Min(grown, Math.Max(amount, cap.Value));
                    }
                }
                resource["amount"] = Math.Floor(grown);
            }
        }

        /// <summary>Each resource's rate (a second) from the res{n}_production attributes of what stands and what is researched.</summary>
        public static void UpdateRates(ServerState state, Account account)
        {
            foreach (var pair in Obj(account.City, "resources").Properties())
            {
                pair.Value["rate"] = Query(state, account, "res" + pair.Name + "_production", 0);
            }
        }

        /// <summary>Takes res1..res4 (refusing when one is short), and points from the bank when asked.</summary>
        public static void Pay(Account account, long[] costs, long points = 0)
        {
            JObject resources = Obj(account.City, "resources");
            for (int n = 1; n <= costs.Length; n++)
            {
                if (costs[n - 1] > 0 && (resources[Key(n)]?.Value<double>("amount") ?? 0) < costs[n - 1])
                {
                    throw new GameError("Not enough resources.", "not_enough_resources");
                }
            }
            if (points > 0)
            {
                PayPoints(account, points);
            }
            for (int n = 1; n <= costs.Length; n++)
            {
                if (costs[n - 1] > 0)
                {
                    resources[Key(n)]["amount"] = resources[Key(n)].Value<double>("amount") - costs[n - 1];
                }
            }
        }

        public static void PayPoints(Account account, long points)
        {
            JObject bank = Obj(account.City, "bank_account");
            long have = bank.Value<long?>("points") ?? 0;
            if (have < points)
            {
                throw new GameError("Not enough jewels.", "not_enough_points");
            }
            bank["points"] = have - points;
        }

        /// <summary>Adds to a resource up to its cap (a cap never takes away what is already there).</summary>
        private static void Gain(Account account, int type, double amount)
        {
            var resource = Obj(account.City, "resources")[Key(type)] as JObject;
            if (resource == null || amount <= 0)
            {
                return;
            }
            double have = resource.Value<double>("amount");
            double? cap = resource.Value<double?>("cap");
            double total = have + amount;
            if (cap != null)
            {
                total = Math.Min(total, Math.Max(have, cap.Value));
            }
            resource["amount"] = Math.Floor(total);
        }

        /// <summary>The whole seconds left until a completion date, cut from the exact time, as the client's timer counts them.</summary>
        public static long SecondsLeft(int completionDate)
        {
            return (long)(completionDate - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        }

        /// <summary>
        /// The price in points of the seconds left, as the client's ConfigStore.ConvertSecondsToPoints
        /// reckons it: the free period off (for a timer that can be free), then linear (in single
        /// precision) between the configured price points around it, rounded up, the last point's
        /// price past its end; no time left costs what the points give 0 seconds. Without price
        /// points nothing is charged.
        /// </summary>
        public static int SpeedupPrice(ServerState state, Account account, long seconds, bool canBeFree = true)
        {
            seconds = Math.Max(0, seconds - (canBeFree ? (int)Attribute(state, account, "free_speedup_period") : 0));
            var points = ((JArray)state.Config["pricing"]["time_point_prices"]).OrderBy(p => p.Value<long>("seconds")).ToList();
            if (points.Count == 0)
            {
                return 0;
            }
            int index = points.FindIndex(p => p.Value<long>("seconds") > seconds);
            if (index < 0)
            {
                return points[points.Count - 1].Value<int>("points");
            }
            if (index == 0)
            {
                return points[0].Value<int>("points");
            }
            JToken start = points[index - 1], end = points[index];
            float price = start.Value<int>("points") + (end.Value<int>("points") - start.Value<int>("points")) * 1.0f
                / (end.Value<long>("seconds") - start.Value<long>("seconds")) * (seconds - start.Value<long>("seconds"));
            return (int)Math.Ceiling(price);
        }

        #endregion

        #region Timers

        /// <summary>Ends every timer whose completion date has passed and brings resources up to now.</summary>
        public static Changes Settle(ServerState state, Account account)
        {
            int now = ServerState.Now;
            var changes = new Changes();
            Produce(account, now);
            JObject city = account.City;
            foreach (var pair in Obj(city, "constructions").Properties().ToList())
            {
                if (pair.Value is JObject construction && construction.Value<int>("completion_date") <= now)
                {
                    FinishConstruction(state, account, int.Parse(pair.Name, CultureInfo.InvariantCulture), changes);
                }
            }
            foreach (var pair in Obj(city, "explorations").Properties().ToList())
            {
                if (pair.Value is JObject exploration && exploration.Value<int>("completion_date") <= now)
                {
                    FinishExploration(state, account, int.Parse(pair.Name, CultureInfo.InvariantCulture), changes);
                }
            }
            foreach (var pair in Obj(city, "city_combats").Properties().ToList())
            {
                if (pair.Value is JObject combat && combat.Value<int>("completion_date") <= now)
                {
                    FinishCityCombat(state, account, int.Parse(pair.Name, CultureInfo.InvariantCulture), changes);
                }
            }
            if (city["research"] is JObject research && research.Value<int>("completion_date") <= now)
            {
                FinishResearch(state, account, changes);
            }
            if (city["troop_training"] is JObject training && training.Value<int>("completion_date") <= now)
            {
                FinishTraining(state, account, changes);
            }
            if (city["troop_healing"] is JObject healing && healing.Value<int>("completion_date") <= now)
            {
                FinishHealing(state, account, changes);
            }
            state.MarkChanged();
            return changes;
        }

        private static JObject Plot(Account account, int landId)
        {
            JObject update = Obj(Obj(Obj(account.City, "map_state"), "land_updates"), Key(landId));
            if (!(update["plot"] is JObject))
            {
                update["plot"] = new JObject { ["user_building"] = null, ["construction"] = null, ["exploration"] = null, ["drops"] = null };
                update["land_pve"] = update["land_pve"] ?? JValue.CreateNull();
                update["land_combat"] = update["land_combat"] ?? JValue.CreateNull();
            }
            return (JObject)update["plot"];
        }

        private static JObject LandState(Account account, int landId)
        {
            var land = Obj(account.City, "user_lands")[Key(landId)] as JObject;
            if (land == null)
            {
                throw new GameError("No such land.", "unknown_land");
            }
            return land;
        }

        private static void SetLandState(JObject land, int state, int? buildingId, int? level)
        {
            land["state"] = state;
            land["building_id"] = buildingId;
            land["building_level"] = level;
            land["row_version"] = land.Value<long>("row_version") + 1;
        }

        private static void FinishConstruction(ServerState state, Account account, int landId, Changes changes)
        {
            var construction = (JObject)Obj(account.City, "constructions")[Key(landId)];
            Obj(account.City, "constructions").Remove(Key(landId));
            int buildingId = construction.Value<int>("level_regen_unit_id");
            int level = construction.Value<int>("level");
            JObject plot = Plot(account, landId);
            plot["construction"] = null;
            JObject land = LandState(account, landId);
            if (level > 0)
            {
                plot["user_building"] = new JObject { ["level_regen_unit_id"] = buildingId, ["level"] = level };
                SetLandState(land, BUILT, buildingId, level);
            }
            else
            {
                plot["user_building"] = null;
                SetLandState(land, UNBUILT, null, null);
            }
            UpdateBuildingRequirements(state, account, buildingId);
            UpdateRates(state, account);
            DropHelpRequest(state, account, "construction", changes);
            changes.Lands.Add(landId);
            changes.Requirements = true;
        }

        /// <summary>A building's level requirement follows its highest standing level, its count requirement how many stand.</summary>
        private static void UpdateBuildingRequirements(ServerState state, Account account, int buildingId)
        {
            JToken stats = Tree(state)["buildings"][Key(buildingId)]["stats"];
            var levels = Obj(account.City, "user_lands").Properties()
                .Select(p => (JObject)p.Value)
                .Where(l => l.Value<int?>("building_id") == buildingId && (l.Value<int?>("building_level") ?? 0) > 0)
                .Select(l => l.Value<int>("building_level")).ToList();
            JToken first = stats.First is JProperty property ? property.Value : null;
            if (first == null)
            {
                return;
            }
            SetRequirement(account, first.Value<int?>("level_requirement_id"), levels.DefaultIfEmpty(0).Max());
            SetRequirement(account, first.Value<int?>("count_requirement_id"), levels.Count);
        }

        private static void SetRequirement(Account account, int? requirementId, int level)
        {
            if (requirementId == null)
            {
                return;
            }
            JObject owned = Obj(account.City, "user_requirements");
            if (level <= 0)
            {
                owned.Remove(Key(requirementId.Value));
                return;
            }
            owned[Key(requirementId.Value)] = new JObject { ["requirement_id"] = requirementId.Value, ["level"] = level, ["last_updated"] = ServerState.Now };
        }

        private static void FinishExploration(ServerState state, Account account, int landId, Changes changes)
        {
            Obj(account.City, "explorations").Remove(Key(landId));
            JObject plot = Plot(account, landId);
            plot["exploration"] = null;
            plot["drops"] = Tree(state)["land_details"]?[Key(landId)]?["drops"]?.DeepClone() ?? new JArray();
            SetLandState(LandState(account, landId), COLLECTABLE, null, null);
            DropHelpRequest(state, account, "exploration", changes);
            changes.Lands.Add(landId);
            // The next locked plot opens for clearing.
            var next = Obj(account.City, "user_lands").Properties().Select(p => (JObject)p.Value)
                .Where(l => l.Value<int>("state") == LOCKED).OrderBy(l => l.Value<int>("land_id")).FirstOrDefault();
            if (next != null)
            {
                SetLandState(next, UNEXPLORED, null, null);
                changes.Lands.Add(next.Value<int>("land_id"));
                JToken details = Tree(state)["land_details"]?[Key(next.Value<int>("land_id"))];
                JObject mapState = Obj(account.City, "map_state");
                mapState["next_land_cost"] = details?.Value<long?>("cost_points") ?? 0;
                mapState["next_land_time_cost"] = details?.Value<long?>("cost_time") ?? 0;
            }
        }

        /// <summary>
        /// A fight with a plot's camp ends: troops whose attack reaches the camp's beat it (the
        /// camp's next stage stands, or after the last the plot can be cleared); the troops come
        /// home, a tenth of them injured on a win, half on a loss: the injured as far as the
        /// hospital has room (healing_cap less the injured and those in healing), the rest lost.
        /// </summary>
        private static void FinishCityCombat(ServerState state, Account account, int landId, Changes changes)
        {
            var combat = (JObject)Obj(account.City, "city_combats")[Key(landId)];
            Obj(account.City, "city_combats").Remove(Key(landId));
            var update = (JObject)Obj(Obj(account.City, "map_state"), "land_updates")[Key(landId)];
            update["land_combat"] = null;
            JObject land = LandState(account, landId);
            var troops = (JObject)combat["troops"];
            double attack = troops.Properties().Sum(p => (Troop(state, int.Parse(p.Name, CultureInfo.InvariantCulture))["stats"]?["1"]?.Value<double>("attack") ?? 0) * p.Value.Value<double>());
            JToken pve = LandPve(state, landId, land.Value<int?>("land_pve_index") ?? 0);
            bool won = pve != null && attack >= pve.Value<double>("attack");
            JObject pool = CityTroops(account);
            long room = (long)Math.Floor(Query(state, account, "healing_cap", 0)) - ((JObject)pool["injured_amount"]).Properties().Sum(p => p.Value.Value<long>())
                - ((account.City["troop_healing"] as JObject)?.Value<long>("amount") ?? 0);
            foreach (var sent in troops.Properties())
            {
                long count = sent.Value.Value<long>();
                long injured = (long)Math.Ceiling(count * (won ? 0.1 : 0.5));
                long kept = Math.Max(0, Math.Min(injured, room));
                room -= kept;
                AddTroops((JObject)pool["amount"], int.Parse(sent.Name, CultureInfo.InvariantCulture), count - injured);
                AddTroops((JObject)pool["injured_amount"], int.Parse(sent.Name, CultureInfo.InvariantCulture), kept);
            }
            BumpTroopsVersion(account);
            if (won)
            {
                int next = pve.Value<int>("land_pve_index") + 1;
                JToken nextPve = next <= pve.Value<int>("land_pve_max_index") ? LandPve(state, landId, next) : null;
                if (nextPve != null)
                {
                    land["land_pve_index"] = next;
                    land["land_pve_health"] = nextPve.Value<long>("attack");
                    update["land_pve"] = new JObject { ["land_id"] = landId, ["land_pve_index"] = next };
                }
                else
                {
                    land["land_pve_index"] = null;
                    land["land_pve_health"] = null;
                    update["land_pve"] = null;
                    SetLandState(land, UNEXPLORED, null, null);
                }
            }
            land["row_version"] = land.Value<long>("row_version") + 1;
            changes.Lands.Add(landId);
            changes.Troops = changes.CityCombats = true;
        }

        private static JToken LandPve(ServerState state, int landId, int index)
        {
            return ((JObject)Tree(state)["land_pves"] ?? new JObject()).Properties().Select(p => p.Value)
                .FirstOrDefault(p => p.Value<int>("land_id") == landId && p.Value<int>("land_pve_index") == index);
        }

        private static void FinishResearch(ServerState state, Account account, Changes changes)
        {
            var research = (JObject)account.City["research"];
            account.City["research"] = null;
            SetRequirement(account, research.Value<int>("research_id"), research.Value<int>("level"));
            UpdateRates(state, account);
            DropHelpRequest(state, account, "research", changes);
            changes.Research = changes.Requirements = true;
        }

        private static JObject CityTroops(Account account)
        {
            JObject pool = Obj(Obj(Obj(account.City, "user_troops"), CITY_POOL_TYPE), CITY_POOL_ID);
            Obj(pool, "amount");
            Obj(pool, "injured_amount");
            return pool;
        }

        private static void AddTroops(JObject amounts, int troopId, long amount)
        {
            long total = (amounts.Value<long?>(Key(troopId)) ?? 0) + amount;
            if (total > 0)
            {
                amounts[Key(troopId)] = total;
            }
            else
            {
                amounts.Remove(Key(troopId));
            }
        }

        /// <summary>Every pool's version moves on, so the client takes the new troops over the old.</summary>
        private static void BumpTroopsVersion(Account account)
        {
            long version = 0;
            foreach (var poolType in Obj(account.City, "user_troops").Properties())
            {
                foreach (var pool in ((JObject)poolType.Value).Properties())
                {
                    version = Math.Max(version, pool.Value.Value<long>("version"));
                }
            }
            foreach (var poolType in Obj(account.City, "user_troops").Properties())
            {
                foreach (var pool in ((JObject)poolType.Value).Properties())
                {
                    pool.Value["version"] = version + 1;
                }
            }
        }

        private static void FinishTraining(ServerState state, Account account, Changes changes)
        {
            var training = (JObject)account.City["troop_training"];
            account.City["troop_training"] = null;
            AddTroops((JObject)CityTroops(account)["amount"], training.Value<int>("troop_id"), training.Value<long>("amount"));
            BumpTroopsVersion(account);
            DropHelpRequest(state, account, "training", changes);
            changes.Training = changes.Troops = true;
        }

        private static void FinishHealing(ServerState state, Account account, Changes changes)
        {
            var healing = (JObject)account.City["troop_healing"];
            account.City["troop_healing"] = null;
            JObject pool = CityTroops(account);
            foreach (var healed in ((JObject)healing["troops"] ?? new JObject()).Properties())
            {
                int troopId = int.Parse(healed.Name, CultureInfo.InvariantCulture);
                AddTroops((JObject)pool["injured_amount"], troopId, -healed.Value.Value<long>());
                AddTroops((JObject)pool["amount"], troopId, healed.Value.Value<long>());
            }
            BumpTroopsVersion(account);
            DropHelpRequest(state, account, "healing", changes);
            changes.Healing = changes.Troops = true;
        }

        /// <summary>A timer that ends at once (no duration) is finished in the same call.</summary>
        private static JObject Timer(int duration)
        {
            int now = ServerState.Now;
            return new JObject { ["start_date"] = now, ["completion_date"] = now + Math.Max(0, duration) };
        }

        #endregion

        #region Jobs

        /// <summary>
        /// building_level 1 builds on an empty plot, current + 1 upgrades, 0 demolishes; one
        /// construction at a time; costs and duration from the building's stats at that level
        /// (demolition: the current level's destroy costs and time).
        /// </summary>
        public static JObject StartConstruction(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int landId = r.Int("land_id");
            int buildingId = r.Int("building_id");
            int level = r.Int("building_level", -1);
            JObject land = LandState(account, landId);
            JToken building = Tree(state)["buildings"]?[Key(buildingId)];
            if (building == null)
            {
                throw new GameError("No such building.", "unknown_building");
            }
            if (Obj(account.City, "constructions").Properties().Any(p => p.Value is JObject))
            {
                throw new GameError("Another construction is in progress.", "construction_in_progress");
            }
            int? standingId = land.Value<int?>("building_id");
            int standingLevel = land.Value<int?>("building_level") ?? 0;
            JToken stats;
            long[] costs;
            int duration;
            if (level == 0)
            {
                stats = building["stats"][Key(standingLevel)];
                if (standingId != buildingId || stats == null || !stats.Value<bool>("can_destroy"))
                {
                    throw new GameError("This building cannot be destroyed.", "cannot_destroy");
                }
                costs = Enumerable.Range(1, 4).Select(n => Cost(state, account, "construction_cost", stats.Value<double>("destroy_cost_res" + n))).ToArray();
                duration = Duration(state, account, "construction_timer", stats.Value<double>("destroy_time"));
            }
            else
            {
                stats = building["stats"][Key(level)];
                bool build = level == 1 && standingId == null && land.Value<int>("state") == UNBUILT;
                bool upgrade = standingId == buildingId && level == standingLevel + 1;
                if (stats == null || !(build || upgrade))
                {
                    throw new GameError("This building cannot be built here at that level.", "cannot_construct");
                }
                if (build)
                {
                    CheckCount(state, account, buildingId, landId);
                }
                costs = Enumerable.Range(1, 4).Select(n => Cost(state, account, "construction_cost", stats.Value<double>("cost_res" + n))).ToArray();
                duration = Duration(state, account, "construction_timer", stats.Value<double>("build_time"));
            }
            Pay(account, costs);
            JObject construction = Timer(duration);
            construction["help_requested"] = false;
            construction["land_id"] = landId;
            construction["level_regen_unit_id"] = buildingId;
            construction["level"] = level;
            Obj(account.City, "constructions")[Key(landId)] = construction;
            Plot(account, landId)["construction"] = construction.DeepClone();
            changes.Lands.Add(landId);
            if (duration <= 0)
            {
                FinishConstruction(state, account, landId, changes);
            }
            return Answer(state, account, changes);
        }

        /// <summary>
        /// One more of a building may stand while its count requirement has the level after the
        /// count that stands (as the client's BuildingConstructability reads it), on the plot that
        /// level names, if any.
        /// </summary>
        private static void CheckCount(ServerState state, Account account, int buildingId, int landId)
        {
            JToken first = Tree(state)["buildings"][Key(buildingId)]["stats"].First is JProperty property ? property.Value : null;
            int? requirementId = first?.Value<int?>("count_requirement_id");
            if (requirementId == null)
            {
                return;
            }
            int standing = Obj(account.City, "user_requirements")[Key(requirementId.Value)]?.Value<int>("level") ?? 0;
            JToken next = Tree(state)["requirements"]?[Key(requirementId.Value)]?["levels"]?[Key(standing + 1)];
            int? requiredLand = next?.Value<int?>("required_land_id");
            if (next == null || (requiredLand != null && requiredLand != landId))
            {
                throw new GameError("No more of this building may be built.", "building_count");
            }
        }

        /// <summary>Clears an unexplored plot: the plot's land_details costs (resources and points) and time; one at a time.</summary>
        public static JObject StartExploration(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int landId = r.Int("land_id");
            JObject land = LandState(account, landId);
            JToken details = Tree(state)["land_details"]?[Key(landId)];
            if (details == null || land.Value<int>("state") != UNEXPLORED)
            {
                throw new GameError("This land cannot be cleared.", "cannot_explore");
            }
            if (Obj(account.City, "explorations").Properties().Any(p => p.Value is JObject))
            {
                throw new GameError("You are already clearing a piece of land.", "exploration_in_progress");
            }
            long[] costs = Enumerable.Range(1, 4).Select(n => Cost(state, account, "exploring_cost", details.Value<double>("cost_res" + n))).ToArray();
            long points = r.Bool("use_points") ? Cost(state, account, "exploring_cost", details.Value<double>("cost_points")) : 0;
            Pay(account, costs, points);
            JObject exploration = Timer(Duration(state, account, "exploring_timer", details.Value<double>("cost_time")));
            exploration["help_requested"] = false;
            exploration["land_id"] = landId;
            Obj(account.City, "explorations")[Key(landId)] = exploration;
            Plot(account, landId)["exploration"] = exploration.DeepClone();
            changes.Lands.Add(landId);
            changes.Bank = points > 0;
            if (exploration.Value<int>("completion_date") <= ServerState.Now)
            {
                FinishExploration(state, account, landId, changes);
            }
            return Answer(state, account, changes);
        }

        /// <summary>A cleared plot's drops: resources, jewels and items are added; the plot becomes buildable.</summary>
        public static JObject CollectDrops(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int landId = r.Int("land_id");
            JObject land = LandState(account, landId);
            if (land.Value<int>("state") != COLLECTABLE)
            {
                throw new GameError("Nothing to collect here.", "nothing_to_collect");
            }
            JObject plot = Plot(account, landId);
            foreach (var drop in (plot["drops"] as JArray ?? new JArray()).OfType<JObject>())
            {
                Grant(account, drop, changes);
            }
            plot["drops"] = null;
            SetLandState(land, UNBUILT, null, null);
            changes.Lands.Add(landId);
            return Answer(state, account, changes);
        }

        /// <summary>A reward {reward_type, reward_id, amount}: 1 jewels, 2 resource, 3 item.</summary>
        private static void Grant(Account account, JObject reward, Changes changes)
        {
            int amount = reward.Value<int>("amount");
            switch (reward.Value<int>("reward_type"))
            {
                case 1:
                    JObject bank = Obj(account.City, "bank_account");
                    bank["points"] = (bank.Value<long?>("points") ?? 0) + amount;
                    changes.Bank = true;
                    break;
                case 2:
                    Gain(account, reward.Value<int>("reward_id"), amount);
                    break;
                case 3:
                    JObject item = Obj(Obj(account.City, "user_items"), Key(reward.Value<int>("reward_id")));
                    item["count"] = (item.Value<int?>("count") ?? 0) + amount;
                    item["counter_unit_id"] = reward.Value<int>("reward_id");
                    item["last_modified"] = ServerState.Now;
                    changes.Items = true;
                    break;
            }
        }

        /// <summary>
        /// Taps since the last sync: at most max_creations_per_sync of them, each worth the
        /// res{n}_per_tap attribute (hundredths), so a resource gains no more than its taps can make.
        /// </summary>
        public static JObject CreateResources(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int taps = r.Int("total_taps");
            int max = account.City.Value<int?>("max_creations_per_sync") ?? 0;
            if (taps <= 0 || taps > max + 1)
            {
                throw new GameError("Too many taps.", "invalid_taps");
            }
            JObject creations = JObject.Parse(r.Text("creations_by_type", "{}"));
            foreach (var created in creations.Properties())
            {
                int type = int.Parse(created.Name, CultureInfo.InvariantCulture);
                double perTap = Query(state, account, "res" + type + "_per_tap", 0) / 100;
                Gain(account, type, Math.Min(created.Value.Value<double>(), perTap * taps));
            }
            return Answer(state, account, changes);
        }

        /// <summary>
        /// The pack of resources (res1..res4) an attacked city was granted: added once; what is left
        /// (nothing) is answered, since the client keeps its pack on a null.
        /// </summary>
        public static JObject ClaimRecovery(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            var pack = account.City["recovery_resources"] as JObject;
            if (pack == null || !Enumerable.Range(1, 4).Any(n => (pack.Value<double?>("res" + n) ?? 0) > 0))
            {
                throw new GameError("There are no resources to claim.", "nothing_to_claim");
            }
            for (int n = 1; n <= 4; n++)
            {
                Gain(account, n, pack.Value<double?>("res" + n) ?? 0);
                pack["res" + n] = 0;
            }
            JObject answer = Answer(state, account, changes);
            answer["recovery_resources"] = pack.DeepClone();
            return answer;
        }

        private static JToken Troop(ServerState state, int troopId)
        {
            JToken troop = Tree(state)["troops"]?[Key(troopId)];
            if (troop == null)
            {
                throw new GameError("No such troop.", "unknown_troop");
            }
            return troop;
        }

        /// <summary>
        /// Trains amount troops: allowed for trainable troops, one batch at a time, no more than the
        /// training cap, the troops then no more than the troop cap, each cap the one the client
        /// expects when it sends it; per-troop costs and time.
        /// </summary>
        public static JObject BuyTroops(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int troopId = r.Int("troop_id");
            int amount = r.Int("amount");
            JToken troop = Troop(state, troopId);
            if (!troop.Value<bool>("allow_training") || amount <= 0)
            {
                throw new GameError("These troops cannot be trained.", "cannot_train");
            }
            if (account.City["troop_training"] is JObject)
            {
                throw new GameError("Troops are already in training.", "training_in_progress");
            }
            double trainingCap = Query(state, account, "training_cap", 0);
            double troopCap = Query(state, account, "troop_cap", 0);
            long troops = 0;
            foreach (var poolType in Obj(account.City, "user_troops").Properties())
            {
                foreach (var pool in ((JObject)poolType.Value).Properties())
                {
                    troops += ((JObject)pool.Value["amount"] ?? new JObject()).Properties().Sum(p => p.Value.Value<long>());
                }
            }
            if ((r.Has("expected_training_cap") && r.Int("expected_training_cap") != (long)trainingCap)
                || (r.Has("expected_troop_cap") && r.Int("expected_troop_cap") != (long)troopCap))
            {
                throw new GameError("Your army's limits have changed. Please try again.", "cap_changed");
            }
            if (amount > trainingCap)
            {
                throw new GameError("You can't train that many troops at once.", "training_cap");
            }
            if (troops + amount > troopCap)
            {
                throw new GameError("Your army is at its limit.", "troop_cap");
            }
            Pay(account, Enumerable.Range(1, 4).Select(n => Cost(state, account, "training_cost", troop.Value<double>("res" + n) * amount)).ToArray());
            JObject training = Timer(Duration(state, account, "training_timer", troop.Value<double>("training_time") * amount));
            training["troop_id"] = troopId;
            training["amount"] = amount;
            account.City["troop_training"] = training;
            changes.With(training: true);
            if (training.Value<int>("completion_date") <= ServerState.Now)
            {
                FinishTraining(state, account, changes);
            }
            return Answer(state, account, changes);
        }

        /// <summary>
        /// Sends troops (JSON {troopId: count}, from the city's own) against the camp on a PVE
        /// plot; one fight a plot at a time; the fight ends after CITY_COMBAT_SECONDS.
        /// </summary>
        public static JObject AttackLandPve(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int landId = r.Int("land_id");
            JObject land = LandState(account, landId);
            if (land.Value<int>("state") != PVE || LandPve(state, landId, land.Value<int?>("land_pve_index") ?? 0) == null)
            {
                throw new GameError("There is nothing to attack here.", "no_land_pve");
            }
            if (Obj(account.City, "city_combats")[Key(landId)] is JObject)
            {
                throw new GameError("Your troops are already fighting here.", "combat_in_progress");
            }
            JObject troops = JObject.Parse(string.IsNullOrEmpty(r.Text("troops")) ? "{}" : r.Text("troops"));
            var amounts = (JObject)CityTroops(account)["amount"];
            if (!troops.Properties().Any(p => p.Value.Value<long>() > 0))
            {
                throw new GameError("Send some troops.", "no_troops");
            }
            foreach (var sent in troops.Properties())
            {
                Troop(state, int.Parse(sent.Name, CultureInfo.InvariantCulture));
                if (sent.Value.Value<long>() < 0 || sent.Value.Value<long>() > (amounts.Value<long?>(sent.Name) ?? 0))
                {
                    throw new GameError("You don't have those troops.", "not_enough_troops");
                }
            }
            foreach (var sent in troops.Properties())
            {
                AddTroops(amounts, int.Parse(sent.Name, CultureInfo.InvariantCulture), -sent.Value.Value<long>());
            }
            BumpTroopsVersion(account);
            JObject combat = Timer(CITY_COMBAT_SECONDS);
            combat["help_requested"] = false;
            combat["combat_instance_id"] = (account.City.Value<int?>("next_city_combat_id") ?? 1);
            account.City["next_city_combat_id"] = combat.Value<int>("combat_instance_id") + 1;
            combat["land_id"] = landId;
            Obj(account.City, "city_combats")[Key(landId)] = combat;
            combat = (JObject)combat.DeepClone();
            combat.Remove("troops");
            ((JObject)Obj(account.City, "city_combats")[Key(landId)])["troops"] = troops;
            Obj(Obj(account.City, "map_state"), "land_updates")[Key(landId)]["land_combat"] = combat;
            changes.Lands.Add(landId);
            changes.Troops = changes.CityCombats = true;
            JObject answer = Answer(state, account, changes);
            answer["notices"] = state.NoticesAfter(account, r.Int("notices_last_id"));
            return answer;
        }

        /// <summary>Heals the given injured troops (all of them when none are named) for their healing costs and time, or at once for energy.</summary>
        public static JObject HealTroops(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            if (account.City["troop_healing"] is JObject)
            {
                throw new GameError("Troops are already being healed.", "healing_in_progress");
            }
            var injured = (JObject)CityTroops(account)["injured_amount"];
            JObject asked = JObject.Parse(string.IsNullOrEmpty(r.Text("troops")) ? "{}" : r.Text("troops"));
            JObject healed = asked.HasValues ? asked : (JObject)injured.DeepClone();
            long[] costs = new long[4];
            double seconds = 0;
            long total = 0;
            foreach (var pair in healed.Properties())
            {
                long amount = pair.Value.Value<long>();
                JToken troop = Troop(state, int.Parse(pair.Name, CultureInfo.InvariantCulture));
                if (amount <= 0 || amount > (injured.Value<long?>(pair.Name) ?? 0))
                {
                    throw new GameError("Those troops are not injured.", "not_injured");
                }
                for (int n = 1; n <= 4; n++)
                {
                    costs[n - 1] += Cost(state, account, "healing_cost", troop.Value<double>("healing_res" + n) * amount);
                }
                seconds += troop.Value<double>("healing_time") * amount;
                total += amount;
            }
            if (total == 0)
            {
                throw new GameError("No troops to heal.", "not_injured");
            }
            if (r.Bool("use_energy"))
            {
                PayEnergy(state, account, healed);
                changes.Energy = true;
            }
            else
            {
                Pay(account, costs);
            }
            // An energy heal is done at once, as the hospital shows it taking no time.
            JObject healing = Timer(r.Bool("use_energy") ? 0 : Duration(state, account, "healing_timer", seconds));
            healing["troop_id"] = healed.Count == 1 ? int.Parse(healed.Properties().First().Name, CultureInfo.InvariantCulture) : (int?)null;
            healing["amount"] = total;
            healing["troops"] = healed;
            account.City["troop_healing"] = healing;
            changes.With(healing: true);
            if (healing.Value<int>("completion_date") <= ServerState.Now)
            {
                FinishHealing(state, account, changes);
            }
            return Answer(state, account, changes);
        }

        private const string HEALING_ENERGY = "2";

        /// <summary>
        /// Healing with energy instead of resources: each troop costs its attack in energy, out of
        /// what the healing energy has grown to (rate every rate_interval seconds, up to its cap).
        /// </summary>
        private static void PayEnergy(ServerState state, Account account, JObject healed)
        {
            var energy = Obj(account.City, "user_energy")[HEALING_ENERGY] as JObject;
            double needed = healed.Properties().Sum(p => (Troop(state, int.Parse(p.Name, CultureInfo.InvariantCulture))["stats"]?["1"]?.Value<double>("attack") ?? 0) * p.Value.Value<double>());
            int now = ServerState.Now;
            double have = 0;
            if (energy != null)
            {
                int interval = Math.Max(1, energy.Value<int>("rate_interval"));
                int ticks = Math.Max(0, now - energy.Value<int>("last_update_time")) / interval;
                have = Math.Min(energy.Value<double>("cap"), energy.Value<double>("last_update_amount") + ticks * energy.Value<double>("rate"));
            }
            if (energy == null || have < needed)
            {
                throw new GameError("Not enough energy.", "not_enough_energy");
            }
            energy["last_update_amount"] = have - needed;
            energy["last_update_time"] = now;
        }

        /// <summary>Researches the next level of a research requirement: one at a time, the level's costs and time.</summary>
        public static JObject BuyResearch(ServerState state, Request r)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int researchId = r.Int("research_id");
            int level = r.Int("level");
            JToken requirement = Tree(state)["requirements"]?[Key(researchId)];
            JToken levelData = requirement?["levels"]?[Key(level)];
            int current = Obj(account.City, "user_requirements")[Key(researchId)]?.Value<int>("level") ?? 0;
            if (requirement == null || requirement.Value<int>("type") != RESEARCH_TYPE || levelData == null || level != current + 1)
            {
                throw new GameError("This research is not available.", "cannot_research");
            }
            if (account.City["research"] is JObject)
            {
                throw new GameError("Another research is already in progress.", "research_in_progress");
            }
            Pay(account, Enumerable.Range(1, 4).Select(n => Cost(state, account, "research_cost", levelData.Value<double>("cost_res" + n))).ToArray());
            JObject research = Timer(Duration(state, account, "research_timer", levelData.Value<double>("research_time")));
            research["research_id"] = researchId;
            research["level"] = level;
            research["help_requested"] = false;
            account.City["research"] = research;
            changes.With(research: true);
            if (research.Value<int>("completion_date") <= ServerState.Now)
            {
                FinishResearch(state, account, changes);
            }
            return Answer(state, account, changes);
        }

        /// <summary>The running timer of a kind (construction and exploration by land, research by its id), or a refusal.</summary>
        private static JObject Running(Account account, string timer, int id)
        {
            JObject running;
            switch (timer)
            {
                case "construction":
                    running = Obj(account.City, "constructions")[Key(id)] as JObject;
                    break;
                case "exploration":
                    running = Obj(account.City, "explorations")[Key(id)] as JObject;
                    break;
                case "research":
                    running = account.City["research"] as JObject;
                    running = running != null && running.Value<int>("research_id") == id ? running : null;
                    break;
                default:
                    running = account.City["troop_" + timer] as JObject;
                    break;
            }
            if (running == null)
            {
                throw new GameError("Nothing to speed up.", "no_timer");
            }
            return running;
        }

        private static void Finish(ServerState state, Account account, string timer, int id, Changes changes)
        {
            switch (timer)
            {
                case "construction":
                    FinishConstruction(state, account, id, changes);
                    break;
                case "exploration":
                    FinishExploration(state, account, id, changes);
                    break;
                case "research":
                    FinishResearch(state, account, changes);
                    break;
                case "training":
                    FinishTraining(state, account, changes);
                    break;
                default:
                    FinishHealing(state, account, changes);
                    break;
            }
        }

        /// <summary>Finishes a running timer now for the points its remaining time costs.</summary>
        public static JObject Speedup(ServerState state, Request r, string timer, int id)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            JObject running = Running(account, timer, id);
            PayPoints(account, SpeedupPrice(state, account, SecondsLeft(running.Value<int>("completion_date")), timer != "training" && timer != "healing"));
            changes.Bank = true;
            Finish(state, account, timer, id, changes);
            return Answer(state, account, changes);
        }

        /// <summary>
        /// Takes amount speedup tokens (items of type 103) off the timer, each its value in seconds,
        /// provided the timer still ends when the client expects; it finishes when nothing is left.
        /// </summary>
        public static JObject SpeedupToken(ServerState state, Request r, string timer, int id)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            JObject running = Running(account, timer, id);
            int itemId = r.Int("speedup_token_id");
            int amount = r.Int("amount");
            JToken item = Tree(state)["items"]?[Key(itemId)];
            if (item == null || item.Value<int>("type") != SPEEDUP_TOKEN || amount <= 0)
            {
                throw new GameError("That item cannot speed this up.", "not_a_speedup");
            }
            var owned = Obj(account.City, "user_items")[Key(itemId)] as JObject;
            if (owned == null || owned.Value<int>("count") < amount)
            {
                throw new GameError("You don't have enough of that item.", "not_enough_items");
            }
            if (r.Has("expected_completion_date") && r.Int("expected_completion_date") != running.Value<int>("completion_date"))
            {
                throw new GameError("The timer has changed. Please try again.", "timer_changed");
            }
            owned["count"] = owned.Value<int>("count") - amount;
            owned["last_modified"] = ServerState.Now;
            changes.Items = true;
            int completion = running.Value<int>("completion_date") - item.Value<int>("value") * amount;
            running["completion_date"] = completion;
            if (timer == "construction" || timer == "exploration")
            {
                Plot(account, id)[timer] = running.DeepClone();
                changes.Lands.Add(id);
            }
            changes.With(training: timer == "training", healing: timer == "healing", research: timer == "research");
            if (completion <= ServerState.Now)
            {
                Finish(state, account, timer, id, changes);
            }
            return Answer(state, account, changes);
        }

        #region Clan help

        private const int ROLE_PENDING = 4;
        private static readonly string[] HELPABLE_TIMERS = { "construction", "research", "training", "healing", "exploration" };

        /// <summary>The clan the account belongs to (a pending request to join is no membership), or null.</summary>
        private static string ClanId(Account account)
        {
            var info = account.City["group_info"] as JObject;
            return info == null || info.Value<int?>("role") == ROLE_PENDING ? null : info["group_id"]?.ToString();
        }

        private static JObject HelpRequests(Account account)
        {
            return Obj(account.City, "timer_help_requests");
        }

        private static JObject RunningOrNull(Account account, string timer, out int id)
        {
            id = 0;
            switch (timer)
            {
                case "construction":
                case "exploration":
                    var running = Obj(account.City, timer + "s").Properties().FirstOrDefault(p => p.Value is JObject);
                    id = running == null ? 0 : int.Parse(running.Name, CultureInfo.InvariantCulture);
                    return running?.Value as JObject;
                case "research":
                    var research = account.City["research"] as JObject;
                    id = research?.Value<int>("research_id") ?? 0;
                    return research;
                default:
                    return account.City["troop_" + timer] as JObject;
            }
        }

        /// <summary>Whether a timer the account asked its clan to help on has ended.</summary>
        public static bool HelpedTimerEnded(Account account)
        {
            return HelpRequests(account).Properties().Any(p => RunningOrNull(account, HELPABLE_TIMERS[p.Value.Value<int>("timer_type")], out _)?.Value<int>("completion_date") <= ServerState.Now);
        }

        /// <summary>The requests of the clan's members whose timers still run, once settled (own ones too).</summary>
        public static JObject ClanHelpRequests(ServerState state, Account account)
        {
            var requests = new JObject();
            string clan = ClanId(account);
            foreach (Account member in state.Accounts.Where(a => clan != null && ClanId(a) == clan))
            {
                Settle(state, member);
                foreach (var pair in HelpRequests(member).Properties())
                {
                    int id;
                    if (RunningOrNull(member, HELPABLE_TIMERS[pair.Value.Value<int>("timer_type")], out id) != null)
                    {
                        requests[pair.Name] = pair.Value.DeepClone();
                    }
                }
            }
            return requests;
        }

        /// <summary>
        /// Asks the clan for help on the running timer of a kind: clan members only, one request a
        /// timer, no more open requests than the timer_help_slots attribute; each request takes up
        /// to timer_help_amount helps. The ask is pushed to the clan's other members.
        /// </summary>
        public static JObject RequestHelp(ServerState state, Request r, Action<Account, JObject> push)
        {
            Account account = r.User;
            Changes changes = Settle(state, account);
            int type = r.Int("timer_type", -1);
            if (ClanId(account) == null)
            {
                throw new GameError("Join a clan to ask for help.", "not_in_clan");
            }
            if (type < 0 || type >= HELPABLE_TIMERS.Length)
            {
                throw new GameError("This timer cannot get help.", "not_helpable");
            }
            string timer = HELPABLE_TIMERS[type];
            int id;
            JObject running = RunningOrNull(account, timer, out id);
            if (running == null)
            {
                throw new GameError("Nothing to ask help for.", "no_timer");
            }
            JObject requests = HelpRequests(account);
            if (requests.Properties().Any(p => p.Value.Value<int>("timer_type") == type))
            {
                throw new GameError("You already asked for help.", "help_requested");
            }
            int slots = (int)Math.Floor(Attribute(state, account, "timer_help_slots"));
            int helps = (int)Math.Floor(Query(state, account, "timer_help_amount", 0));
            if (requests.Count >= slots || helps <= 0)
            {
                throw new GameError("You can't ask for more help now.", "no_help_slots");
            }
            int slot = Enumerable.Range(0, slots).First(n => !requests.Properties().Any(p => p.Value.Value<int>("slot") == n));
            string key = account.UserId + "_" + type + "_" + slot;
            requests[key] = new JObject
            {
                ["timer_type"] = type,
                ["slot"] = slot,
                ["scope_type"] = null,
                ["scope_id"] = timer == "construction" ? id : (int?)null,
                ["fire_result_id"] = timer == "construction" ? running.Value<int>("level_regen_unit_id") : timer == "training" || timer == "healing" ? running.Value<int?>("troop_id") : id,
                ["fire_result_value"] = running.Value<int?>("level"),
                ["user_id"] = account.UserId,
                ["username"] = account.Username,
                ["avatar_type"] = 0,
                ["avatar_id"] = account.AvatarId,
                ["helper_user_ids"] = new JArray(),
                ["max_help_count"] = helps,
            };
            running["help_requested"] = true;
            if (timer == "construction" || timer == "exploration")
            {
                Plot(account, id)[timer] = running.DeepClone();
                changes.Lands.Add(id);
            }
            changes.With(research: timer == "research", training: timer == "training", healing: timer == "healing");
            changes.Helps[key] = requests[key].DeepClone();
            PushToMates(state, account, key, requests[key], push);
            return Answer(state, account, changes);
        }

        /// <summary>Each server's push to one player, for the requests that end outside a help route.</summary>
        public static readonly ConditionalWeakTable<ServerState, Action<Account, JObject>> Pushes = new ConditionalWeakTable<ServerState, Action<Account, JObject>>();

        /// <summary>
        /// A timer's end, or its request's used-up helps, drops its help request; the answer tells the
        /// client it is gone, and the clan's other members are pushed it as null, as they were pushed the ask.
        /// </summary>
        private static void DropHelpRequest(ServerState state, Account account, string timer, Changes changes)
        {
            string clan = ClanId(account);
            foreach (var request in HelpRequests(account).Properties().Where(p => p.Value.Value<int>("timer_type") == Array.IndexOf(HELPABLE_TIMERS, timer)).ToList())
            {
                request.Remove();
                changes.Helps[request.Name] = null;
                if (clan != null && Pushes.TryGetValue(state, out var push))
                {
                    PushToMates(state, account, request.Name, JValue.CreateNull(), push);
                }
            }
        }

        /// <summary>A help request's change, pushed to its owner's clan mates.</summary>
        private static void PushToMates(ServerState state, Account owner, string key, JToken request, Action<Account, JObject> push)
        {
            foreach (Account mate in state.Accounts.Where(a => a != owner && ClanId(a) == ClanId(owner)))
            {
                push(mate, Handlers.Answer(("timer_help_requests", new JObject { [key] = request })));
            }
        }

        /// <summary>
        /// Helps one clan mate's request (recipient_id, timer_type, slot), or, without them, every
        /// request of the clan the helper may help: once a request, never one's own, until it is
        /// full. Each help takes 1% of the timer's length off it, at least a minute; the helped
        /// player is pushed the timer and the request, the other mates the request, or a full one as dropped. One help answers the request it changed; a
        /// help to all answers every open request of the clan, as the client clears its list for it.
        /// </summary>
        public static JObject SendHelps(ServerState state, Request r, Action<Account, JObject> push)
        {
            Account helper = r.User;
            string clan = ClanId(helper);
            if (clan == null)
            {
                throw new GameError("Join a clan to help.", "not_in_clan");
            }
            JObject all = ClanHelpRequests(state, helper);
            var chosen = all.Properties().Where(p => p.Value.Value<int>("user_id") != helper.UserId
                && !p.Value["helper_user_ids"].Values<int>().Contains(helper.UserId)
                && p.Value["helper_user_ids"].Count() < p.Value.Value<int>("max_help_count")).ToList();
            if (r.Has("recipient_id"))
            {
                chosen = chosen.Where(p => p.Value.Value<int>("user_id") == r.Int("recipient_id") && p.Value.Value<int>("timer_type") == r.Int("timer_type")
                    && p.Value.Value<int>("slot") == r.Int("slot")).ToList();
                if (chosen.Count == 0)
                {
                    throw new GameError("This request can't be helped.", "cannot_help");
                }
            }
            var delta = new JObject();
            foreach (var pick in chosen)
            {
                Account recipient = state.Accounts.First(a => a.UserId == pick.Value.Value<int>("user_id"));
                Changes changes = Settle(state, recipient);
                var request = (JObject)HelpRequests(recipient)[pick.Name];
                string timer = HELPABLE_TIMERS[request.Value<int>("timer_type")];
                int id;
                JObject running = RunningOrNull(recipient, timer, out id);
                ((JArray)request["helper_user_ids"]).Add(helper.UserId);
                int length = running.Value<int>("completion_date") - running.Value<int>("start_date");
                int completion = running.Value<int>("completion_date") - Math.Max(60, length / 100);
                running["completion_date"] = completion;
                if (timer == "construction" || timer == "exploration")
                {
                    Plot(recipient, id)[timer] = running.DeepClone();
                    changes.Lands.Add(id);
                }
                changes.With(research: timer == "research", training: timer == "training", healing: timer == "healing");
                bool over = completion <= ServerState.Now || request["helper_user_ids"].Count() >= request.Value<int>("max_help_count");
                if (completion <= ServerState.Now)
                {
                    Finish(state, recipient, timer, id, changes);
                }
                if (over)
                {
                    DropHelpRequest(state, recipient, timer, changes);
                }
                else
                {
                    PushToMates(state, recipient, pick.Name, request.DeepClone(), push);
                }
                delta[pick.Name] = over ? JValue.CreateNull() : request.DeepClone();
                JObject pushed = Answer(state, recipient, changes);
                pushed["timer_help_requests"] = new JObject { [pick.Name] = delta[pick.Name].DeepClone() };
                push(recipient, pushed);
            }
            state.MarkChanged();
            return Handlers.Answer(("timer_help_requests", r.Has("recipient_id") ? delta : ClanHelpRequests(state, helper)));
        }

        #endregion

        #endregion

        /// <summary>
        /// The changed state under the hook keys: resources always; each changed plot's land update
        /// (left out when the plot has none: the client drops a plot whose update is null), land
        /// state, construction and exploration (null when none); the timers and stores the call touched.
        /// </summary>
        public static JObject Answer(ServerState state, Account account, Changes changes)
        {
            JObject city = account.City;
            var answer = Handlers.Answer(("resources", city["resources"]));
            if (changes.Lands.Count > 0)
            {
                JObject mapState = Obj(city, "map_state");
                var updates = new JObject();
                var lands = new JObject();
                var constructions = new JObject();
                var explorations = new JObject();
                foreach (int landId in changes.Lands)
                {
                    string key = Key(landId);
                    if (Obj(mapState, "land_updates")[key] is JObject update)
                    {
                        updates[key] = update.DeepClone();
                    }
                    lands[key] = Obj(city, "user_lands")[key]?.DeepClone() ?? JValue.CreateNull();
                    constructions[key] = Obj(city, "constructions")[key]?.DeepClone() ?? JValue.CreateNull();
                    explorations[key] = Obj(city, "explorations")[key]?.DeepClone() ?? JValue.CreateNull();
                }
                answer["map_state"] = new JObject
                {
                    ["land_updates"] = updates,
                    ["next_land_cost"] = mapState["next_land_cost"]?.DeepClone(),
                    ["next_land_time_cost"] = mapState["next_land_time_cost"]?.DeepClone(),
                };
                answer["user_lands"] = lands;
                answer["constructions"] = constructions;
                answer["explorations"] = explorations;
            }
            if (changes.CityCombats)
            {
                var combats = new JObject();
                foreach (int landId in changes.Lands)
                {
                    var combat = Obj(city, "city_combats")[Key(landId)]?.DeepClone() as JObject;
                    combat?.Remove("troops");
                    combats[Key(landId)] = combat ?? (JToken)JValue.CreateNull();
                }
                answer["city_combats"] = combats;
            }
            if (changes.Requirements)
            {
                answer["user_requirements"] = Obj(city, "user_requirements").DeepClone();
            }
            if (changes.Research)
            {
                answer["research"] = city["research"]?.DeepClone() ?? JValue.CreateNull();
            }
            if (changes.Training)
            {
                answer["troop_training"] = city["troop_training"]?.DeepClone() ?? JValue.CreateNull();
            }
            if (changes.Healing)
            {
                answer["troop_healing"] = city["troop_healing"]?.DeepClone() ?? JValue.CreateNull();
            }
            if (changes.Troops)
            {
                answer["user_troops"] = Obj(city, "user_troops").DeepClone();
                answer["user"] = state.User(account);
            }
            if (changes.Bank)
            {
                answer["bank_account"] = Obj(city, "bank_account").DeepClone();
            }
            if (changes.Energy)
            {
                answer["user_energy"] = Obj(city, "user_energy").DeepClone();
            }
            if (changes.Items)
            {
                answer["user_items"] = Obj(city, "user_items").DeepClone();
            }
            if (changes.Helps.Count > 0)
            {
                answer["timer_help_requests"] = changes.Helps.DeepClone();
            }
            return answer;
        }
    }
}
