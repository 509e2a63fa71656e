// Stands in for the game server's endpoints that the start calls: sign-in, account creation, the first polls, ping.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// The paths the start calls (sign-in and account creation, the first download report, the Main
    /// scene's first polls, ping, metrics and feedback), each answered from the state and the
    /// request's fields under the keys the client's response hooks read.
    /// </summary>
    public static class Handlers
    {
        /// <summary>The sign-in path of the framework's SharedAuthManager.Login.</summary>
        public const string LOGIN_PATH = "game/auth/login/";

        public static void Register(GameServer server)
        {
            ServerState state = server.State;

            server.Route(LOGIN_PATH, r => Login(state, r));
            server.Route("game/auth/create_user/", r => CreateUser(state, r));
            server.Route("game/auth/resume_connection/", r => ResumeConnection(state, r));

            server.Route("game/tutorial/set_first_download/", r =>
            {
                r.User.FirstDownloadFinished = r.Bool("finished") ? ServerState.Now : 0;
                state.MarkChanged();
                return Answer(("first_download_finished", r.User.FirstDownloadFinished));
            });
            server.Route("game/feedback/", r =>
            {
                server.Log("feedback from user " + r.User.UserId + ": " + r.Text("message"));
                r.User.Reports.Add(new JObject { ["kind"] = "feedback", ["text"] = r.Text("message"), ["time"] = ServerState.Now });
                state.MarkChanged();
                return Answer();
            });
            server.Route("game/feedback/debug_info/", r =>
            {
                server.Log("debug info from user " + (r.Account == null ? 0 : r.Account.UserId) + ": " + r.Text("debug_info"));
                r.Account?.Reports.Add(new JObject { ["kind"] = "debug_info", ["text"] = r.Text("debug_info"), ["time"] = ServerState.Now });
                state.MarkChanged();
                return Answer();
            });
            server.Route("game/metrics/login/track_download_progress/", r =>
            {
                server.Log("download progress of user " + r.User.UserId + ": status " + r.Text("status") + ", " + JArray.Parse(r.Text("bundle_updates", "[]")).Count + " bundles");
                return Answer(("received", r.Text("status")));
            });
            server.Route("game/message/set_notices_last_viewed_id/", r =>
            {
                // The mark only moves forward, to a notice the player has.
                int lastViewedId = System.Math.Min(r.Int("last_viewed_id"), state.NoticesAfter(r.User, 0).Select(n => n.Value<int>("id")).DefaultIfEmpty(0).Max());
                int current = r.User.City.Value<int?>("notices_last_viewed_id") ?? 0;
                if (lastViewedId > current)
                {
                    r.User.City["notices_last_viewed_id"] = lastViewedId;
                    state.MarkChanged();
                }
                return Answer(("notices_last_viewed_id", r.User.City["notices_last_viewed_id"]));
            });
            server.Route("game/metrics/send_client_metrics/", r => Answer(("received", JArray.Parse(r.Text("client_metrics_list", "[]")).Count)));
            server.Route("game/metrics/android/event/", r => Answer(("received", r.Text("key"))));
            server.Route("game/metrics/web/event", r => Answer(("received", r.Text("key"))));

            // Time sync and liveness: ping answers the server clock (and echoes the client's stamps).
            server.Route("game/nonessential/ping/", r => Answer(
                ("client_server_timestamp", r.Text("client_server_timestamp")),
                ("client_device_timestamp", r.Text("client_device_timestamp"))));

            // The Main scene's first polls.
            server.Route("game/poll/notices/", r => Answer(("notices", state.NoticesAfter(r.User, r.Int("notices_last_id")))));
            server.Route("game/poll/mail/", r => Answer(("mails", new JArray(((JArray)r.User.City["mails"] ?? new JArray()).Where(m => m.Value<int>("id") > r.Int("last_id"))))));
            server.Route("game/nonessential/poll_segments_realm_state", r => Answer(("world_state", state.WorldState(r.Ints("segment_ids")))));
            server.Route("game/nonessential/poll_clan_realm_state/", r => Answer(("world_state", Jobs.ClanRallyState(state, r.User))));
            // The quests polled are brought up to date first (a feat's or a story quest's score, a part done).
            server.Route("game/poll/quests/", r =>
            {
                Jobs.Quests(state, r.User);
                return Answer(("quests", QuestsAfter(r.User, r.Has("last_updated") ? r.Int("last_updated") : (int?)null)));
            });

            // The store's product list: what the seed offers; a purchase through the stand-in stays unpaid.
            server.Route("game/android/get_products/", r => Answer(
                ("iap_products", state.Seed["iap_products"]),
                ("local_products", state.Seed["local_products"]),
                ("sorting_categories", state.Seed["sorting_categories"])));
        }

        /// <summary>
        /// Signs in the account whose refresh token the device kept. A device without one (or with
        /// one this server does not know) gets an answer without an access token, which sends the
        /// client to account creation.
        /// </summary>
        private static JObject Login(ServerState state, Request request)
        {
            // A studio ID's username and password sign in the game user linked to it.
            Account account = request.Text("grant_type") == "password"
                ? Jobs.AccountByJalmelioId(state, request.Text("username"), request.Text("password"))
                : state.AccountByRefreshToken(request.Text("refresh_token"));
            if (account == null)
            {
                return Answer(("access_token", null));
            }
            state.SignIn(account);
            return Jobs.WithStartupNotice(state, account, LoginPacket(state, account, request));
        }

        /// <summary>
        /// Creates an account with the seed's starting city and signs it in. A device that already
        /// holds a live account's refresh token is told so (active_user_exists) and signs in instead.
        /// </summary>
        private static JObject CreateUser(ServerState state, Request request)
        {
            if (state.AccountByRefreshToken(request.Text("refresh_token")) != null)
            {
                throw new GameError("An account is already signed in on this device.", "active_user_exists");
            }
            string username = request.Text("username");
            if (!string.IsNullOrEmpty(username) && state.Accounts.Any(a => a.Username == username))
            {
                throw new GameError("That name is taken. Please try again.", "username_taken");
            }
            Account account = state.CreateAccount(username);
            state.SignIn(account);
            JObject packet = LoginPacket(state, account, request);
            // The welcome notice reaches the new player with the first poll, once signed in.
            packet["game_state"]["notices"] = new JArray();
            return packet;
        }

        /// <summary>Resume after a pause: the same packet as a sign-in, with the notices after the last one the client has.</summary>
        private static JObject ResumeConnection(ServerState state, Request request)
        {
            Account account = request.User;
            JObject packet = LoginPacket(state, account, request);
            packet["game_state"]["notices"] = state.NoticesAfter(account, request.Int("notices_last_id"));
            return packet;
        }

        /// <summary>
        /// LoginPacket (tokens, game_state, user, device_config, asset_bundle_config, cluster_id,
        /// loading_tips) plus the hook keys the game needs before any screen opens: config,
        /// user_config, server_time, and tech_tree when the client's version (-1: none) is older.
        /// </summary>
        private static JObject LoginPacket(ServerState state, Account account, Request request)
        {
            JObject packet = Answer(
                ("access_token", account.AccessToken),
                ("refresh_token", account.RefreshToken),
                ("game_state", state.GameState(account)),
                ("user", state.User(account)),
                ("config", state.Config),
                ("device_config", state.Seed["device_config"]),
                ("asset_bundle_config", state.AssetBundleConfig()),
                ("user_config", state.Seed["user_config"]),
                ("cluster_id", state.Seed["cluster_id"]),
                ("loading_tips", state.Seed["loading_tips"]));
            if (request.Int("version", -1) < state.TechTreeVersion)
            {
                packet["tech_tree"] = state.Seed["tech_tree"];
            }
            return packet;
        }

        /// <summary>
        /// The quests without last_updated; with it, the counts and times and each list in which a
        /// quest changed after it (the client replaces a list it is sent whole).
        /// </summary>
        private static JObject QuestsAfter(Account account, int? lastUpdated)
        {
            var quests = (JObject)(account.City["quests"] ?? new JObject()).DeepClone();
            if (lastUpdated != null)
            {
                foreach (var list in quests.Properties().Where(p => p.Value is JArray).ToList())
                {
                    if (!list.Value.Any(q => (q.Value<int?>("last_updated") ?? 0) > lastUpdated))
                    {
                        list.Remove();
                    }
                }
            }
            return quests;
        }

        /// <summary>An answer: the given keys and the server clock, which every answer carries.</summary>
        public static JObject Answer(params (string key, object value)[] entries)
        {
            var answer = new JObject();
            foreach (var (key, value) in entries)
            {
                answer[key] = value == null ? JValue.CreateNull() : value is JToken token ? token.DeepClone() : JToken.FromObject(value);
            }
            answer["server_time"] = ServerState.Now;
            return answer;
        }
    }
}
