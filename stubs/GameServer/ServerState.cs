// Stands in for the game server's storage: accounts and their cities in memory, seeded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public class Account
    {
        public int UserId;
        public string Username;
        public int AvatarId;
        public int AvatarType;
        public string RefreshToken;
        public string AccessToken;
        /// <summary>The player's part of game_state (map_state, resources, user_troops, ...), as the client reads it.</summary>
        public JObject City;
        public JArray Notices = new JArray();
        public int FirstDownloadFinished;
        /// <summary>What the player's client sent to support: feedback messages and error reports, oldest first.</summary>
        public JArray Reports = new JArray();
        /// <summary>The studio ID linked to this game user: {username, salt, password_hash}; null when none.</summary>
        public JObject JalmelioId;
        /// <summary>The player's part of the realm: the city's place, its shield, the marches (Jobs/Realm.cs).</summary>
        public JObject Realm;
    }

    /// <summary>
    /// The server's state: the seed (settings, tech tree, the starting city that each new account gets)
    /// and the accounts. With a state file the accounts outlive the process, so a second run of the
    /// game signs in to the account the first one created.
    /// </summary>
    public class ServerState
    {
        public readonly JObject Seed;
        private readonly string statePath;
        private readonly Dictionary<int, Account> accounts = new Dictionary<int, Account>();
        private int nextUserId = 1;
        /// <summary>What the accounts share (clans, chat, id counters): kept with them.</summary>
        public JObject Shared = new JObject();
        private bool changed;
        /// <summary>Its own serializer: a game running in the same process changes JsonConvert's defaults.</summary>
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings());

        public static int Now { get { return (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        public ServerState(string seedPath, string statePath)
        {
            Seed = JObject.Parse(File.ReadAllText(seedPath));
            this.statePath = statePath;
            if (statePath != null && File.Exists(statePath))
            {
                var saved = JObject.Parse(File.ReadAllText(statePath));
                nextUserId = saved.Value<int>("next_user_id");
                Shared = saved["shared"] as JObject ?? new JObject();
                foreach (var account in saved["accounts"].ToObject<List<Account>>(serializer))
                {
                    accounts[account.UserId] = account;
                }
            }
        }

        public IEnumerable<Account> Accounts { get { return accounts.Values; } }

        public JObject Config { get { return (JObject)Seed["config"]; } }

        public int TechTreeVersion { get { return Seed["tech_tree"].Value<int>("version"); } }

        public string AssetBundleVersion { get { return Seed.Value<string>("asset_bundle_version"); } }

        public Account AccountByToken(string accessToken)
        {
            return accessToken == null ? null : accounts.Values.FirstOrDefault(a => a.AccessToken == accessToken);
        }

        public Account AccountByRefreshToken(string refreshToken)
        {
            return string.IsNullOrEmpty(refreshToken) ? null : accounts.Values.FirstOrDefault(a => a.RefreshToken == refreshToken);
        }

        /// <summary>A new account gets a copy of the seed's starting city, producing from now on at its buildings' rates, and a welcome notice.</summary>
        public Account CreateAccount(string username)
        {
            int userId = nextUserId++;
            var account = new Account
            {
                UserId = userId,
                Username = string.IsNullOrEmpty(username) ? "Player" + userId : username,
                AvatarId = Seed.Value<int>("default_avatar_id"),
                RefreshToken = NewToken(),
                City = (JObject)Seed["city"].DeepClone(),
            };
            account.City["resources_updated_at"] = Now;
            City.UpdateRates(this, account);
            AddNotice(account, Seed.Value<int>("welcome_notice_type"), "Welcome, " + account.Username + "!");
            accounts[userId] = account;
            MarkChanged();
            return account;
        }

        /// <summary>Each sign-in hands out a fresh access token; the previous one stops working.</summary>
        public void SignIn(Account account)
        {
            account.AccessToken = NewToken();
            MarkChanged();
        }

        public void AddNotice(Account account, int type, string text)
        {
            int id = account.Notices.Count == 0 ? 1 : account.Notices.Last.Value<int>("id") + 1;
            account.Notices.Add(new JObject { ["id"] = id, ["type"] = type, ["data"] = new JObject { ["message"] = text }, ["timestamp"] = Now });
            MarkChanged();
        }

        public JArray NoticesAfter(Account account, int lastId)
        {
            return new JArray(account.Notices.Where(n => n.Value<int>("id") > lastId));
        }

        public void MarkChanged()
        {
            changed = true;
        }

        public void SaveIfChanged()
        {
            if (!changed || statePath == null)
            {
                return;
            }
            changed = false;
            var saved = new JObject
            {
                ["next_user_id"] = nextUserId,
                ["accounts"] = JArray.FromObject(accounts.Values, serializer),
                ["shared"] = Shared,
            };
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath)));
            File.WriteAllText(statePath, saved.ToString(Formatting.Indented));
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        #region What the client reads

        /// <summary>The user hook's object: GameUser's fields plus User's power, kills and clan (none while a join request is pending).</summary>
        public JObject User(Account account)
        {
            var groupInfo = account.City["group_info"] as JObject;
            bool inGroup = groupInfo != null && groupInfo.Value<int>("role") != 4;
            return new JObject
            {
                ["user_id"] = account.UserId,
                ["username"] = account.Username,
                ["avatar_id"] = account.AvatarId,
                ["avatar_type"] = account.AvatarType,
                ["power"] = Power(account),
                ["troop_kills"] = account.City.Value<long?>("troop_kills") ?? 0,
                ["group_id"] = inGroup ? groupInfo["group_id"] : null,
                ["group_tag"] = inGroup ? groupInfo["group_tag"] : null,
            };
        }

        /// <summary>
        /// Power as the client's ProfileService counts it: the research, building, equipment and
        /// dragon power attributes (whole) with the hatched dragons' own entries, then each troop's
        /// power times its count, over every pool (city, marches) of user_troops.
        /// </summary>
        public long Power(Account account)
        {
            var troops = (JObject)Seed["tech_tree"]["troops"];
            long power = (long)new[] { "research_power", "building_power", "equipment_power", "dragon_power" }.Sum(name => City.Attribute(this, account, name) + Jobs.HeroAttribute(this, account, name, false));
            foreach (var poolType in ((JObject)account.City["user_troops"]).Properties())
            {
                foreach (var pool in ((JObject)poolType.Value).Properties())
                {
                    foreach (var amount in ((JObject)pool.Value["amount"]).Properties())
                    {
                        power += (troops[amount.Name]?.Value<long>("power") ?? 0) * amount.Value.Value<long>();
                    }
                }
            }
            return power;
        }

        /// <summary>The troops a player's fight killed add to their troop_kills (the kills leaderboard's score).</summary>
        public void AddKills(Account account, long kills)
        {
            account.City["troop_kills"] = (account.City.Value<long?>("troop_kills") ?? 0) + kills;
            MarkChanged();
        }

        public JObject World { get { return (JObject)Seed["world"]; } }

        /// <summary>The city's place on the realm map: one per account, spread over the world by user id.</summary>
        public JObject UserCity(Account account)
        {
            return new JObject
            {
                ["site_object_id"] = CitySiteId(account),
                ["shield_expiry_time"] = Jobs.RealmOf(account).Value<int?>("shield_expiry_time") ?? 0,
                ["shield_prevention_expiry_time"] = 0,
                ["last_casting_time"] = Jobs.RealmOf(account).Value<int?>("last_casting_time") ?? 0,
            };
        }

        public int CitySiteId(Account account)
        {
            return Seed.Value<int>("city_site_id_base") + account.UserId;
        }

        /// <summary>The segments asked for, with what stands in them: the cities, monsters, resource nodes, marches and activities (Jobs/Realm*.cs).</summary>
        public JObject WorldState(IEnumerable<int> segmentIds)
        {
            var segments = new JObject();
            foreach (int segmentId in segmentIds)
            {
                segments[segmentId.ToString()] = Now;
            }
            var worldState = new JObject
            {
                ["marches"] = new JObject(),
                ["sites"] = new JObject(),
                ["activities"] = new JObject(),
                ["segments"] = segments,
            };
            Jobs.FillWorldState(this, new HashSet<int>(segmentIds), worldState);
            return worldState;
        }

        public int CitySegmentId(Account account)
        {
            var world = World;
            int width = world.Value<int>("width");
            int segmentSize = world.Value<int>("segment_size");
            int x, y;
            Jobs.CityPosition(this, account, out x, out y);
            return (y / segmentSize) * (width / segmentSize) + x / segmentSize;
        }

        /// <summary>game_state: the account's city brought up to now (its quests as a poll brings them), with the clock, the city's site and the world it stands in.</summary>
        public JObject GameState(Account account)
        {
            City.Settle(this, account);
            Jobs.Quests(this, account);
            var gameState = (JObject)account.City.DeepClone();
            gameState["server_time"] = Now;
            gameState["user_city"] = UserCity(account);
            gameState["world"] = World.DeepClone();
            gameState["world_state"] = WorldState(new[] { CitySegmentId(account) });
            gameState["notices"] = NoticesAfter(account, 0);
            Jobs.FillCompetitions(this, account, gameState);
            return gameState;
        }

        /// <summary>
        /// asset_bundle_config: the bundle set's version (the folder on the asset server), each
        /// bundle with the asset names it holds (a trailing '*' is a prefix), and the bundles
        /// fetched only when first needed.
        /// </summary>
        public JObject AssetBundleConfig()
        {
            return new JObject
            {
                ["version"] = AssetBundleVersion,
                ["skip_cdn"] = false,
                ["bundles"] = Seed["asset_bundles"].DeepClone(),
                ["delayed_bundles"] = Seed["delayed_bundles"].DeepClone(),
            };
        }

        /// <summary>
        /// The file of each bundle asset_bundle_config lists under its version (null for any other):
        /// its art is blank; its text assets (data such as the audio event map, and the string
        /// tables and tab lists written as JSON) are in "texts" by asset name, its data assets'
        /// serialized fields (the map layout) in "objects".
        /// </summary>
        public byte[] AssetBundle(string version, string name)
        {
            if (version != AssetBundleVersion || Seed["asset_bundles"][name] == null)
            {
                return null;
            }
            return Encoding.UTF8.GetBytes(new JObject
            {
                ["bundle"] = name,
                ["version"] = version,
                ["assets"] = Seed["asset_bundles"][name].DeepClone(),
                ["texts"] = BundleTexts(name),
                ["objects"] = Jobs.BundleObjects(this, name),
            }.ToString(Formatting.None));
        }

        /// <summary>The text of each text asset of the bundle: the seed writes JSON data as JSON, which the file holds as its text.</summary>
        private JObject BundleTexts(string name)
        {
            var texts = new JObject();
            foreach (JProperty text in ((JObject)Seed["bundle_texts"]?[name])?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                texts[text.Name] = text.Value.Type == JTokenType.String ? text.Value.DeepClone() : text.Value.ToString(Formatting.None);
            }
            return texts;
        }

        #endregion
    }
}
