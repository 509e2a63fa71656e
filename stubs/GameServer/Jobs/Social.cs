// Stands in for the game server's social endpoints: chat, mail, clans, profiles, leaderboards, reports and notices.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    /// <summary>
    /// The social jobs (reports and notices, chat, mail, clans, leaderboards,
    /// profiles). What players share (clans with their members, chat, wall and topic; the global
    /// chat; id counters) is kept in ServerState.Shared; what is one player's (mails, blocked
    /// players, clan membership as group_info) in the account's city.
    /// </summary>
    public static partial class Jobs
    {
        const string CHANNEL_GLOBAL_MESSAGE = "/game/subscribe/global_message/";
        const string CHANNEL_GROUP_CHAT = "/game/subscribe/group_chat/";
        const string CHANNEL_MAILS = "/game/subscribe/mails/";
        const string CHANNEL_NOTICES = "/game/subscribe/notices/";

        /// <summary>Chat keeps as many messages as the client shows (ChatStore.MAX_MESSAGE_COUNT).</summary>
        const int MAX_CHAT_MESSAGES = 100;
        const int LEADERBOARD_SIZE = 50;
        const int RECOMMENDED_GROUP_COUNT = 10;

        // Role and Permission values on the wire.
        const int ROLE_OWNER = 1;
        const int ROLE_VP_OF_CONQUEST = 110;
        const int ROLE_LOWEST = 140;
        const int ROLE_PENDING = 4;
        const int PERMISSION_DISBAND = 1;
        const int PERMISSION_CHANGE_ROLE = 3;
        const int PERMISSION_KICK = 4;
        const int PERMISSION_ACCEPT_JOIN = 6;
        const int PERMISSION_EDIT_TOPIC = 10;
        const int PERMISSION_DIPLOMACY_DELETE_MESSAGE = 12;

        // NoticeType values the social paths send.
        const int NOTICE_ALLY_SOLD = 4;
        const int NOTICE_ALLY_HIRE = 5;
        const int NOTICE_GROUP_ALERT = 10;
        const int NOTICE_ALLY_DROP = 39;

        static partial void RegisterSocial(GameServer server)
        {
            ServerState state = server.State;
            RegisterChat(server, state);
            RegisterMail(server, state);
            RegisterClans(server, state);
            RegisterProfile(server, state);
            RegisterLeaderboards(server, state);
            RegisterReports(server, state);
            RegisterAllies(server, state);
            RegisterClanChests(server, state);
        }

        #region Chat

        static void RegisterChat(GameServer server, ServerState state)
        {
            server.Route("game/message/send_global_message/", r =>
            {
                string text = ChatText(r.Text("message"));
                var message = ChatMessage(state, "global_message", r.User, text);
                message["type"] = 0;
                message["region"] = 0;
                Append(SharedArray(state, "global_messages"), message);
                server.PushToChannel(CHANNEL_GLOBAL_MESSAGE, null, Handlers.Answer(("global_messages", new JArray(message))));
                return Merge(message, Handlers.Answer());
            });
            server.Route("game/message/send_group_chat/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                var message = ChatMessage(state, "group_chat", r.User, ChatText(r.Text("message")));
                message["share_coordinate"] = r.Bool("share_coordinate");
                return PostGroupChat(server, group, message);
            });
            server.Route("game/message/send_group_scout_result/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                JObject scout = Report(r.User, "scout_results", r.Int("scout_instance_id"));
                // ScoutResultShallow: the report's target and place.
                var shallow = new JObject { ["scout_instance_id"] = r.Int("scout_instance_id") };
                foreach (string key in new[] { "target_type", "target_id", "target_name", "target_group_id", "target_group_name", "x", "y" })
                {
                    shallow[key] = scout[key]?.DeepClone();
                }
                return PostGroupChat(server, group, ChatMessage(state, "group_chat", r.User, "view://ScoutResultShallow#" + shallow.ToString(Newtonsoft.Json.Formatting.None)));
            });
            server.Route("game/message/send_group_combat_result/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                JObject combat = Report(r.User, "combats", r.Int("combat_instance_id"));
                var shallow = new JObject { ["combat_instance_id"] = r.Int("combat_instance_id"), ["x"] = combat["x"]?.DeepClone(), ["y"] = combat["y"]?.DeepClone() };
                return PostGroupChat(server, group, ChatMessage(state, "group_chat", r.User, "view://CombatShallow#" + shallow.ToString(Newtonsoft.Json.Formatting.None)));
            });
            server.Route("game/message/update_group_topic/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_EDIT_TOPIC);
                var topic = new JObject { ["id"] = NextId(state, "group_topic"), ["topic"] = r.Text("topic") ?? string.Empty };
                group["topic"] = topic;
                state.MarkChanged();
                server.PushToChannel(CHANNEL_GROUP_CHAT, "group_id=" + group["id"], Handlers.Answer(("group_topic", topic)));
                return Merge(topic, Handlers.Answer(("group_topic", topic)));
            });
            server.Route("game/group_wall/post_comment/", r =>
            {
                JObject group = GroupById(state, r.Int("group_id"));
                string text = ChatText(r.Text("comment"));
                JObject resources = TakeGold(state, r.User, (JArray)state.Config["pricing"]["post_group_comment_resources_cost"]);
                var comment = ChatMessage(state, "group_comment", r.User, text);
                comment["active"] = true;
                comment["last_modify_time"] = ServerState.Now;
                Append(GroupArray(group, "comments"), comment);
                server.PushToChannel(CHANNEL_GROUP_CHAT, "group_id=" + group["id"], Handlers.Answer(("group_comments", new JArray(comment))));
                return Handlers.Answer(("group_comment", comment), ("resources", resources));
            });
            server.Route("game/group_wall/get_comments/", r =>
            {
                JObject group = GroupById(state, r.Int("group_id"));
                IEnumerable<JToken> comments = GroupArray(group, "comments")
                    .Where(c => c.Value<int>("last_modify_time") > r.Int("last_modify_time"))
                    .OrderByDescending(c => c.Value<int>("id"))
                    .Skip(r.Int("offset"));
                if (r.Has("limit"))
                {
                    comments = comments.Take(r.Int("limit"));
                }
                return Handlers.Answer(("response", new JArray(comments)));
            });
            server.Route("game/group_wall/delete_comment/", r =>
            {
                JObject group = GroupById(state, r.Int("group_id"));
                var comment = GroupArray(group, "comments").FirstOrDefault(c => c.Value<int>("id") == r.Int("comment_id")) as JObject;
                if (comment == null)
                {
                    throw new GameError("That comment is gone.", "comment_not_found", 404);
                }
                // Its author may take it down; otherwise a member of the board's clan whose role may.
                if (comment.Value<int>("user_id") != r.User.UserId)
                {
                    MemberGroup(state, r.User, group.Value<int>("id"));
                    Require(state, r.User, PERMISSION_DIPLOMACY_DELETE_MESSAGE);
                }
                comment["active"] = false;
                // Each change is later than the last, so clients holding the comment take it.
                comment["last_modify_time"] = Math.Max(ServerState.Now, comment.Value<int>("last_modify_time") + 1);
                state.MarkChanged();
                server.PushToChannel(CHANNEL_GROUP_CHAT, "group_id=" + group["id"], Handlers.Answer(("group_comments", new JArray(comment))));
                return Handlers.Answer(("group_comments", new JArray(comment)));
            });
            // Replaces the start's empty chat poll: what is newer than the client's last ids.
            server.Route("game/poll/chat/", r =>
            {
                JObject answer = Handlers.Answer(
                    ("global_messages", new JArray(SharedArray(state, "global_messages").Where(m => m.Value<int>("id") > r.Int("global_messages_last_id")))),
                    ("group_chat", new JArray()),
                    ("group_comments", new JArray()));
                JObject group = OwnGroup(state, r.User);
                if (group != null)
                {
                    answer["group_chat"] = new JArray(GroupArray(group, "chat").Where(m => m.Value<int>("id") > r.Int("group_chat_last_id")).Select(m => ChatLineFor(r.User, (JObject)m)));
                    answer["group_comments"] = new JArray(GroupArray(group, "comments").Where(c => c.Value<int>("last_modify_time") > r.Int("group_comment_last_modify_time")));
                    if (group["topic"] != null)
                    {
                        answer["group_topic"] = group["topic"].DeepClone();
                    }
                }
                return answer;
            });
            server.Route("game/message/is_blocked_user/", r =>
            {
                Account receiver = AccountById(state, r.Int("receiver_user_id"));
                return Handlers.Answer(("blocked", BlockedList(receiver).Any(id => id.Value<int>() == r.Int("blocked_user_id"))));
            });
            server.Route("game/message/set_blocked_user/", r =>
            {
                int other = r.Int("from_user_id");
                AccountById(state, other);
                if (other == r.User.UserId)
                {
                    throw new GameError("You cannot block yourself.", "invalid_user");
                }
                JArray blocked = BlockedList(r.User);
                blocked.Where(id => id.Value<int>() == other).ToList().ForEach(id => id.Remove());
                if (r.Bool("blocked"))
                {
                    blocked.Add(other);
                }
                state.MarkChanged();
                return Handlers.Answer(("blocked_user_id_list", blocked));
            });
            server.Route("game/message/get_blocked_users/", r => Handlers.Answer(("blocked_user_id_list", BlockedList(AccountById(state, r.Int("user_id"))))));
        }

        /// <summary>A chat line must say something; markup tags are the client's own and are dropped.</summary>
        static string ChatText(string text)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                throw new GameError("Please enter a message.", "empty_message");
            }
            return text;
        }

        static JObject ChatMessage(ServerState state, string kind, Account author, string text)
        {
            return new JObject
            {
                ["id"] = NextId(state, kind),
                ["user_id"] = author.UserId,
                ["username"] = author.Username,
                ["message"] = text,
                ["timestamp"] = ServerState.Now,
            };
        }

        static JObject PostGroupChat(GameServer server, JObject group, JObject message)
        {
            Append(GroupArray(group, "chat"), message);
            server.State.MarkChanged();
            server.PushToChannel(CHANNEL_GROUP_CHAT, "group_id=" + group["id"], Handlers.Answer(("group_chat", new JArray(message))));
            return Merge(message, Handlers.Answer());
        }

        /// <summary>
        /// A chat line as one clan member reads it: a clan chest's line names that member's own chest
        /// of it (user_clan_chest_id: their chest of that kind, date and thanks name), if they hold one.
        /// </summary>
        static JObject ChatLineFor(Account reader, JObject line)
        {
            const string prefix = "view://UserClanChestShallow#";
            string text = line.Value<string>("message");
            if (text == null || !text.StartsWith(prefix, StringComparison.Ordinal))
            {
                return line;
            }
            var shallow = JObject.Parse(text.Substring(prefix.Length));
            var own = (reader.City["user_clan_chests"] as JObject)?.Properties().Select(p => (JObject)p.Value).FirstOrDefault(chest =>
                chest.Value<int>("clan_chest_id") == shallow.Value<int>("clan_chest_id") && chest.Value<int>("receive_date") == shallow.Value<int>("receive_date")
                && chest.Value<string>("thanks_username") == shallow.Value<string>("thanks_username"));
            if (own == null)
            {
                return line;
            }
            var named = (JObject)line.DeepClone();
            named["user_clan_chest_id"] = own["instance_id"];
            return named;
        }

        /// <summary>A report of the player's own (combats, scout_results, resource_gatherings) by instance id.</summary>
        static JObject Report(Account account, string kind, int instanceId)
        {
            var report = account.City[kind]?[instanceId.ToString()] as JObject;
            if (report == null)
            {
                throw new GameError("That report is gone.", "report_not_found", 404);
            }
            return report;
        }

        static JArray BlockedList(Account account)
        {
            if (!(account.City["blocked_user_id_list"] is JArray blocked))
            {
                account.City["blocked_user_id_list"] = blocked = new JArray();
            }
            return blocked;
        }

        static bool Blocks(Account account, int userId)
        {
            return BlockedList(account).Any(id => id.Value<int>() == userId);
        }

        /// <summary>Takes the price in resources ([gold, food, stone, event]) from the city; answers the changed resources.</summary>
        static JObject TakeGold(ServerState state, Account account, JArray price)
        {
            var changed = new JObject();
            var resources = (JObject)account.City["resources"];
            for (int type = 1; type <= price.Count; type++)
            {
                long cost = price[type - 1].Value<long>();
                if (cost == 0)
                {
                    continue;
                }
                var resource = (JObject)resources[type.ToString()];
                if (resource == null || resource.Value<long>("amount") < cost)
                {
                    throw new GameError("Not enough resources.", "insufficient_resources");
                }
                changed[type.ToString()] = null;
            }
            foreach (var taken in changed.Properties().ToList())
            {
                var resource = (JObject)resources[taken.Name];
                resource["amount"] = resource.Value<long>("amount") - price[int.Parse(taken.Name) - 1].Value<long>();
                taken.Value = resource.DeepClone();
            }
            state.MarkChanged();
            return changed;
        }

        #endregion

        #region Mail

        static void RegisterMail(GameServer server, ServerState state)
        {
            server.Route("game/message/send_mail/", r =>
            {
                Account sender = r.User;
                string name = r.Text("recipient_username") ?? string.Empty;
                Account recipient = state.Accounts.FirstOrDefault(a => string.Equals(a.Username, name.Trim(), StringComparison.OrdinalIgnoreCase));
                JToken support = state.Seed["support_accounts"]?.FirstOrDefault(a => string.Equals(a.Value<string>("username"), name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (recipient == null && support != null)
                {
                    return SendToSupport(server, sender, support.Value<string>("username"), r.Text("subject"), r.Text("message"));
                }
                if (recipient == null)
                {
                    throw new GameError("There is no player named " + name + ".", "user_not_found", 404);
                }
                if (Blocks(recipient, sender.UserId))
                {
                    throw new GameError(recipient.Username + " does not accept your mail.", "blocked");
                }
                string message = (r.Text("message") ?? string.Empty).Trim();
                if (message.Length == 0)
                {
                    throw new GameError("Please enter a message.", "empty_message");
                }
                var answer = Handlers.Answer();
                JObject parent = null;
                if (r.Has("parent_mail_id"))
                {
                    // A reply: the mail answered is one the sender received; it is marked replied.
                    var original = Mails(sender).FirstOrDefault(m => m.Value<int>("id") == r.Int("parent_mail_id")) as JObject;
                    if (original == null)
                    {
                        throw new GameError("That mail is gone.", "mail_not_found", 404);
                    }
                    original["data"]["replied"] = true;
                    parent = (JObject)original["data"].DeepClone();
                    parent.Remove("parent_message");
                    answer["mails"] = new JArray(original);
                }
                int now = ServerState.Now;
                var mail = new JObject
                {
                    ["id"] = NextId(state, "mail"),
                    ["type"] = 1,
                    ["data"] = new JObject
                    {
                        ["sender_user_id"] = sender.UserId,
                        ["sender_username"] = sender.Username,
                        ["subject"] = r.Text("subject") ?? string.Empty,
                        ["message"] = message,
                        ["read"] = false,
                        ["replied"] = false,
                        ["timestamp"] = now,
                        ["parent_message"] = parent,
                    },
                    ["timestamp"] = now,
                };
                Mails(recipient).Add(mail);
                state.MarkChanged();
                server.PushToChannel(CHANNEL_MAILS, null, Handlers.Answer(("mails", new JArray(mail))), recipient.UserId);
                return answer;
            });
            server.Route("game/message/mark_mail_read/", r =>
            {
                JObject mail = OwnMail(r.User, r.Int("mail_id"));
                mail["data"]["read"] = true;
                state.MarkChanged();
                return Handlers.Answer(("mails", new JArray(mail)));
            });
            server.Route("game/message/remove_mail/", r =>
            {
                OwnMail(r.User, r.Int("mail_id")).Remove();
                state.MarkChanged();
                return Handlers.Answer(("removed_mail_id", r.Int("mail_id")));
            });
        }

        /// <summary>
        /// Mail to one of the studio's support accounts (the seed's support_accounts, no players: no city
        /// on the map, no rank) lands in that account's mailbox in the shared state, for support to read.
        /// </summary>
        static JObject SendToSupport(GameServer server, Account sender, string supportName, string subject, string text)
        {
            string message = (text ?? string.Empty).Trim();
            if (message.Length == 0)
            {
                throw new GameError("Please enter a message.", "empty_message");
            }
            if (!(server.State.Shared["support_mailboxes"] is JObject mailboxes))
            {
                server.State.Shared["support_mailboxes"] = mailboxes = new JObject();
            }
            if (!(mailboxes[supportName] is JArray mailbox))
            {
                mailboxes[supportName] = mailbox = new JArray();
            }
            mailbox.Add(new JObject
            {
                ["id"] = NextId(server.State, "mail"),
                ["sender_user_id"] = sender.UserId,
                ["sender_username"] = sender.Username,
                ["subject"] = subject ?? string.Empty,
                ["message"] = message,
                ["timestamp"] = ServerState.Now,
            });
            server.State.MarkChanged();
            server.Log("mail to " + supportName + " from user " + sender.UserId + ": " + message);
            return Handlers.Answer();
        }

        static JArray Mails(Account account)
        {
            if (!(account.City["mails"] is JArray mails))
            {
                account.City["mails"] = mails = new JArray();
            }
            return mails;
        }

        static JObject OwnMail(Account account, int mailId)
        {
            var mail = Mails(account).FirstOrDefault(m => m.Value<int>("id") == mailId) as JObject;
            if (mail == null)
            {
                throw new GameError("That mail is gone.", "mail_not_found", 404);
            }
            return mail;
        }

        #endregion

        #region Clans

        static void RegisterClans(GameServer server, ServerState state)
        {
            server.Route("game/group/get_user_group_status/", r => UserGroupStatus(state, r.User));
            server.Route("game/group/get_group/", r => Merge(GroupPacket(state, GroupById(state, r.Int("group_id"))), Handlers.Answer()));
            server.Route("game/group/get_group_for_user/", r =>
            {
                JObject group = OwnGroup(state, r.User);
                if (group == null)
                {
                    throw new GameError("You are not in a clan.", "not_in_group", 404);
                }
                return Merge(GroupPacket(state, group), Handlers.Answer());
            });
            server.Route("game/group/get_group_by_name/", r =>
            {
                JObject group = Groups(state).Properties().Select(p => (JObject)p.Value)
                    .FirstOrDefault(g => string.Equals(g.Value<string>("name"), r.Text("name"), StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    throw new GameError("There is no clan named " + r.Text("name") + ".", "group_not_found", 404);
                }
                return Merge(GroupPacket(state, group), Handlers.Answer());
            });
            server.Route("game/group/search_groups/", r =>
            {
                string name = r.Text("name") ?? string.Empty;
                var found = Groups(state).Properties().Select(p => (JObject)p.Value)
                    .Where(g => g.Value<string>("name").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || g.Value<string>("tag").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                return Handlers.Answer(("groups", new JArray(found.Select(g => GroupPacket(state, g)))));
            });
            server.Route("game/group/get_recommended_groups/", r => Handlers.Answer(("groups", RecommendedGroups(state))));
            server.Route("game/group/get_members/", r => Handlers.Answer(("group_members", Members(state, GroupById(state, r.Int("group_id"))))));
            server.Route("game/group/create_group/", r => CreateGroup(server, r));
            server.Route("game/group/request_join/", r => RequestJoin(server, r));
            server.Route("game/group/leave_group/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                if (OwnerId(group) == r.User.UserId && Roster(group).Count > 1)
                {
                    throw new GameError("Hand the clan to another member before you leave.", "owner_cannot_leave");
                }
                RemoveMember(server, group, r.User, false);
                if (Roster(group).Count == 0)
                {
                    DeleteGroup(server, group);
                }
                return Handlers.Answer(("group_info", null), ("user", state.User(r.User)));
            });
            server.Route("game/group/delete_group/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_DISBAND);
                DeleteGroup(server, group);
                return Handlers.Answer(("group_info", null), ("user", state.User(r.User)));
            });
            server.Route("game/group/change_group_owner/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                if (OwnerId(group) != r.User.UserId)
                {
                    throw new GameError("Only the clan's leader can hand it over.", "permission_denied", 403);
                }
                Account heir = MemberOf(state, group, r.Int("new_owner_id"));
                SetRole(server, group, r.User, ROLE_VP_OF_CONQUEST);
                SetRole(server, group, heir, ROLE_OWNER);
                group["owner_id"] = heir.UserId;
                return Merge(GroupPacket(state, group), Handlers.Answer(("group_info", r.User.City["group_info"])));
            });
            server.Route("game/group/set_member_role/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_CHANGE_ROLE);
                Account member = MemberOf(state, group, r.Int("member_id"));
                int role = r.Int("role");
                if (member.UserId == r.User.UserId || member.UserId == OwnerId(group) || role == ROLE_OWNER || role == ROLE_PENDING || !Permissions(state).ContainsKey(role.ToString()))
                {
                    throw new GameError("That role cannot be given.", "invalid_role");
                }
                SetRole(server, group, member, role);
                return Merge(MemberPacket(state, member), Handlers.Answer());
            });
            server.Route("game/group/drop_member/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_KICK);
                Account member = MemberOf(state, group, r.Int("member_id"));
                if (member.UserId == OwnerId(group) || member.UserId == r.User.UserId)
                {
                    throw new GameError("That member cannot be removed.", "permission_denied", 403);
                }
                RemoveMember(server, group, member, true);
                return Handlers.Answer(("dropped_member_id", member.UserId));
            });
            server.Route("game/group/get_join_requests/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                return Handlers.Answer(("users", new JArray(JoinRequests(group).Select(id => state.User(AccountById(state, id.Value<int>()))))));
            });
            server.Route("game/group/accept_join/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_ACCEPT_JOIN);
                if (Roster(group)[r.Int("member_id").ToString()] != null)
                {
                    // A retried call whose first answer was lost: already a member.
                    return Merge(MemberPacket(state, AccountById(state, r.Int("member_id"))), Handlers.Answer());
                }
                Account applicant = Applicant(state, group, r.Int("member_id"));
                CheckRoom(group);
                AddMember(server, group, applicant, ROLE_LOWEST);
                return Merge(MemberPacket(state, applicant), Handlers.Answer());
            });
            server.Route("game/group/reject_join/", r =>
            {
                JObject group = MemberGroup(state, r.User, r.Int("group_id"));
                Require(state, r.User, PERMISSION_ACCEPT_JOIN);
                Account applicant = Applicant(state, group, r.Int("member_id"));
                WithdrawRequest(server, group, applicant);
                return Handlers.Answer(("rejected_member_id", applicant.UserId));
            });
            server.Route("game/group/set_description/", r => ChangeSetting(state, r, "description", r.Text("description") ?? string.Empty));
            server.Route("game/group/set_auto_accept_join/", r => ChangeSetting(state, r, "auto_accept_join", r.Bool("auto_accept_join")));
            server.Route("game/group/set_allow_join/", r => ChangeSetting(state, r, "allow_join", r.Bool("allow_join")));
        }

        /// <summary>UserGroupStatus: the clan, the player's place in it, its roster and join requests; the clans open to join.</summary>
        static JObject UserGroupStatus(ServerState state, Account account)
        {
            JObject group = OwnGroup(state, account);
            return Handlers.Answer(
                ("group", group == null ? null : GroupPacket(state, group)),
                ("group_info", account.City["group_info"]),
                ("group_members", group == null ? null : Members(state, group)),
                ("join_request_count", group == null ? 0 : JoinRequests(group).Count),
                ("recommended_groups", RecommendedGroups(state)));
        }

        /// <summary>A new clan, its founder its owner; it costs create_group_point jewels or create_group_resources.</summary>
        static JObject CreateGroup(GameServer server, Request r)
        {
            ServerState state = server.State;
            Account founder = r.User;
            JObject own = OwnGroup(state, founder);
            if (own != null && OwnerId(own) == founder.UserId && own.Value<string>("name") == (r.Text("name") ?? string.Empty).Trim())
            {
                // A retried call whose first answer was lost: the clan it founded.
                return Handlers.Answer(("group_info", founder.City["group_info"]), ("user", state.User(founder)));
            }
            if (own != null)
            {
                throw new GameError("Leave your clan before you found one.", "already_in_group");
            }
            string name = (r.Text("name") ?? string.Empty).Trim();
            string tag = (r.Text("tag") ?? string.Empty).Trim();
            if (name.Length == 0 || tag.Length == 0)
            {
                throw new GameError("A clan needs a name and a tag.", "invalid_name");
            }
            if (Groups(state).Properties().Any(p => string.Equals(p.Value.Value<string>("name"), name, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Value.Value<string>("tag"), tag, StringComparison.OrdinalIgnoreCase)))
            {
                throw new GameError("That clan name or tag is taken.", "name_taken");
            }
            var answer = Handlers.Answer();
            var pricing = state.Config["pricing"];
            if (r.Bool("use_points"))
            {
                answer["bank_account"] = TakePoints(state, founder, pricing.Value<int>("create_group_point"));
            }
            else
            {
                answer["resources"] = TakeGold(state, founder, (JArray)pricing["create_group_resources"]);
            }
            var group = new JObject
            {
                ["id"] = NextId(state, "group"),
                ["name"] = name,
                ["tag"] = tag,
                ["owner_id"] = founder.UserId,
                ["description"] = r.Text("description") ?? string.Empty,
                ["auto_accept_join"] = r.Bool("auto_accept_join"),
                ["allow_join"] = r.Bool("allow_join", true),
                ["member_limit"] = state.Config.Value<int?>("group_member_limit") ?? 50,
                ["group_avatar_id"] = 1,
                ["members"] = new JObject(),
            };
            Groups(state)[group.Value<string>("id")] = group;
            WithdrawPendingRequest(server, founder);
            AddMember(server, group, founder, ROLE_OWNER);
            answer["group_info"] = founder.City["group_info"].DeepClone();
            answer["user"] = state.User(founder);
            answer["user_clan_chest_reward_stats"] = ClanChestStats(state, group);
            return answer;
        }

        /// <summary>
        /// Joins at once where the clan accepts everyone; otherwise the request waits (role
        /// PENDING) and the clan's leaders get a GROUP_ALERT notice. A pending request elsewhere is
        /// withdrawn.
        /// </summary>
        static JObject RequestJoin(GameServer server, Request r)
        {
            ServerState state = server.State;
            Account account = r.User;
            JObject group = GroupById(state, r.Int("group_id"));
            JObject own = OwnGroup(state, account);
            if (own == group)
            {
                // A retried call whose first answer was lost: already in.
                return Handlers.Answer(("group_info", account.City["group_info"]), ("user", state.User(account)));
            }
            if (own != null)
            {
                throw new GameError("Leave your clan before you join another.", "already_in_group");
            }
            if (!group.Value<bool>("allow_join"))
            {
                throw new GameError("This clan takes no new members.", "join_not_allowed");
            }
            CheckRoom(group);
            WithdrawPendingRequest(server, account);
            if (group.Value<bool>("auto_accept_join"))
            {
                AddMember(server, group, account, ROLE_LOWEST);
                return Handlers.Answer(("group_info", account.City["group_info"]), ("user", state.User(account)), ("user_clan_chest_reward_stats", ClanChestStats(state, group)));
            }
            else
            {
                JoinRequests(group).Add(account.UserId);
                account.City["group_info"] = GroupInfo(group, ROLE_PENDING);
                foreach (Account leader in Roster(group).Properties().Where(p => IsAdmin(p.Value.Value<int>("role"))).Select(p => AccountById(state, int.Parse(p.Name))))
                {
                    state.AddNotice(leader, NOTICE_GROUP_ALERT, account.Username + " asks to join " + group.Value<string>("name") + ".");
                    PushNotices(server, leader);
                }
                state.MarkChanged();
            }
            return Handlers.Answer(("group_info", account.City["group_info"]), ("user", state.User(account)));
        }

        static JObject ChangeSetting(ServerState state, Request r, string key, JToken value)
        {
            JObject group = MemberGroup(state, r.User, r.Int("group_id"));
            if (!IsAdmin(Roster(group)[r.User.UserId.ToString()].Value<int>("role")))
            {
                throw new GameError("Only the clan's leaders can change its settings.", "permission_denied", 403);
            }
            group[key] = value;
            state.MarkChanged();
            return Merge(GroupPacket(state, group), Handlers.Answer());
        }

        static JObject Groups(ServerState state)
        {
            if (!(state.Shared["groups"] is JObject groups))
            {
                state.Shared["groups"] = groups = new JObject();
            }
            return groups;
        }

        static JObject GroupById(ServerState state, int groupId)
        {
            var group = Groups(state)[groupId.ToString()] as JObject;
            if (group == null)
            {
                throw new GameError("That clan does not exist.", "group_not_found", 404);
            }
            return group;
        }

        /// <summary>The clan the player is a member of (not one they only asked to join), or null.</summary>
        static JObject OwnGroup(ServerState state, Account account)
        {
            var info = account.City["group_info"] as JObject;
            if (info == null || info.Value<int>("role") == ROLE_PENDING)
            {
                return null;
            }
            return Groups(state)[info.Value<string>("group_id")] as JObject;
        }

        /// <summary>The clan of the request, which the player must be a member of.</summary>
        static JObject MemberGroup(ServerState state, Account account, int groupId)
        {
            JObject group = OwnGroup(state, account);
            if (group == null || group.Value<int>("id") != groupId)
            {
                throw new GameError("You are not a member of this clan.", "not_in_group", 403);
            }
            return group;
        }

        static JObject Roster(JObject group)
        {
            return (JObject)group["members"];
        }

        static JArray JoinRequests(JObject group)
        {
            return GroupArray(group, "join_requests");
        }

        /// <summary>Takes the account off the clan's waiting join requests.</summary>
        static void DropJoinRequest(JObject group, Account account)
        {
            JoinRequests(group).Where(id => id.Value<int>() == account.UserId).ToList().ForEach(id => id.Remove());
        }

        static int OwnerId(JObject group)
        {
            return group.Value<int>("owner_id");
        }

        static bool IsAdmin(int role)
        {
            return role == ROLE_OWNER || role == ROLE_VP_OF_CONQUEST;
        }

        static Account MemberOf(ServerState state, JObject group, int userId)
        {
            if (Roster(group)[userId.ToString()] == null)
            {
                throw new GameError("That player is not in the clan.", "not_a_member", 404);
            }
            return AccountById(state, userId);
        }

        static Account Applicant(ServerState state, JObject group, int userId)
        {
            if (!JoinRequests(group).Any(id => id.Value<int>() == userId))
            {
                throw new GameError("That player has not asked to join.", "no_join_request", 404);
            }
            return AccountById(state, userId);
        }

        static void CheckRoom(JObject group)
        {
            if (Roster(group).Count >= group.Value<int>("member_limit"))
            {
                throw new GameError("This clan is full.", "group_full");
            }
        }

        /// <summary>roles_and_permissions of the tech tree: role -> permissions.</summary>
        static JObject Permissions(ServerState state)
        {
            return state.Seed["tech_tree"]["roles_and_permissions"] as JObject ?? new JObject();
        }

        /// <summary>The player's role in their clan must carry the permission.</summary>
        static void Require(ServerState state, Account account, int permission)
        {
            string role = account.City["group_info"].Value<string>("role");
            if (!((Permissions(state)[role] as JArray) ?? new JArray()).Any(p => p.Value<int>() == permission))
            {
                throw new GameError("Your clan role does not allow this.", "permission_denied", 403);
            }
        }

        static JObject GroupInfo(JObject group, int role)
        {
            return new JObject
            {
                ["group_id"] = group["id"],
                ["role"] = role,
                ["group_name"] = group["name"],
                ["group_tag"] = group["tag"],
                ["group_avatar_id"] = group["group_avatar_id"],
                ["title"] = null,
            };
        }

        /// <summary>Group as the client reads it: the settings and the head count, without roster or chat.</summary>
        static JObject GroupPacket(ServerState state, JObject group)
        {
            return new JObject
            {
                ["id"] = group["id"],
                ["name"] = group["name"],
                ["tag"] = group["tag"],
                ["owner_id"] = group["owner_id"],
                ["description"] = group["description"],
                ["auto_accept_join"] = group["auto_accept_join"],
                ["allow_join"] = group["allow_join"],
                ["member_count"] = Roster(group).Count,
                ["member_limit"] = group["member_limit"],
                ["group_avatar_id"] = group["group_avatar_id"],
            };
        }

        static JObject MemberPacket(ServerState state, Account account)
        {
            var info = (JObject)account.City["group_info"];
            Jobs.CityPosition(state, account, out int x, out int y);
            return new JObject
            {
                ["user_id"] = account.UserId,
                ["username"] = account.Username,
                ["role"] = info["role"],
                ["group_name"] = info["group_name"],
                ["group_id"] = info["group_id"],
                ["power"] = state.Power(account),
                ["world_id"] = state.World["world_id"],
                ["title"] = info["title"],
                ["avatar_id"] = account.AvatarId,
                ["avatar_type"] = account.AvatarType,
                ["x"] = x,
                ["y"] = y,
            };
        }

        static JArray Members(ServerState state, JObject group)
        {
            return new JArray(Roster(group).Properties()
                .Select(p => AccountById(state, int.Parse(p.Name)))
                .OrderBy(a => Roster(group)[a.UserId.ToString()].Value<int>("role"))
                .Select(a => MemberPacket(state, a)));
        }

        static JArray RecommendedGroups(ServerState state)
        {
            return new JArray(Groups(state).Properties().Select(p => (JObject)p.Value)
                .Where(g => g.Value<bool>("allow_join") && Roster(g).Count < g.Value<int>("member_limit"))
                .OrderByDescending(g => Roster(g).Count)
                .Take(RECOMMENDED_GROUP_COUNT)
                .Select(g => GroupPacket(state, g)));
        }

        /// <summary>A member: in the roster, group_info in their city (pushed to them), a join line in the clan chat.</summary>
        static void AddMember(GameServer server, JObject group, Account account, int role)
        {
            DropJoinRequest(group, account);
            Roster(group)[account.UserId.ToString()] = new JObject { ["role"] = role, ["joined"] = ServerState.Now };
            account.City["group_info"] = GroupInfo(group, role);
            server.State.MarkChanged();
            PushToPlayer(server, account, Handlers.Answer(("group_info", account.City["group_info"]), ("user", server.State.User(account))));
            PostMemberChange(server, group, account, true, false);
        }

        static void RemoveMember(GameServer server, JObject group, Account account, bool kicked)
        {
            Roster(group).Remove(account.UserId.ToString());
            account.City["group_info"] = null;
            server.State.MarkChanged();
            PushToPlayer(server, account, Handlers.Answer(("group_info", null), ("user", server.State.User(account))));
            PostMemberChange(server, group, account, false, kicked);
        }

        static void SetRole(GameServer server, JObject group, Account account, int role)
        {
            Roster(group)[account.UserId.ToString()]["role"] = role;
            account.City["group_info"]["role"] = role;
            server.State.MarkChanged();
            PushToPlayer(server, account, Handlers.Answer(("group_info", account.City["group_info"])));
        }

        /// <summary>A clan disbanded: every member and applicant is out of it.</summary>
        static void DeleteGroup(GameServer server, JObject group)
        {
            ServerState state = server.State;
            foreach (var member in Roster(group).Properties().ToList())
            {
                Account account = AccountById(state, int.Parse(member.Name));
                Roster(group).Remove(member.Name);
                account.City["group_info"] = null;
                PushToPlayer(server, account, Handlers.Answer(("group_info", null), ("user", state.User(account))));
            }
            foreach (var id in JoinRequests(group).ToList())
            {
                WithdrawRequest(server, group, AccountById(state, id.Value<int>()));
            }
            Groups(state).Remove(group.Value<string>("id"));
            state.MarkChanged();
        }

        /// <summary>The player's own request to another clan, dropped as they found or ask to join one: their answer tells them of it.</summary>
        static void WithdrawPendingRequest(GameServer server, Account account)
        {
            var info = account.City["group_info"] as JObject;
            if (info != null && info.Value<int>("role") == ROLE_PENDING && Groups(server.State)[info.Value<string>("group_id")] is JObject group)
            {
                DropJoinRequest(group, account);
            }
        }

        static void WithdrawRequest(GameServer server, JObject group, Account account)
        {
            DropJoinRequest(group, account);
            var info = account.City["group_info"] as JObject;
            if (info != null && info.Value<int>("role") == ROLE_PENDING && info.Value<int>("group_id") == group.Value<int>("id"))
            {
                account.City["group_info"] = null;
                PushToPlayer(server, account, Handlers.Answer(("group_info", null)));
            }
            server.State.MarkChanged();
        }

        /// <summary>"X has joined / left / been kicked from the clan" as a clan chat line (GroupMemberChange).</summary>
        static void PostMemberChange(GameServer server, JObject group, Account account, bool joined, bool kicked)
        {
            var change = new JObject
            {
                ["user_id"] = account.UserId,
                ["avatar_id"] = account.AvatarId,
                ["username"] = account.Username,
                ["joined"] = joined,
                ["kicked"] = kicked,
            };
            var message = ChatMessage(server.State, "group_chat", account, "view://GroupMemberChange#" + change.ToString(Newtonsoft.Json.Formatting.None));
            PostGroupChat(server, group, message);
        }

        #endregion

        #region Profiles

        static void RegisterProfile(GameServer server, ServerState state)
        {
            server.Route("game/user/get_other_user_packet/", r =>
            {
                Account other = AccountById(state, r.Int("other_user_id"));
                var info = other.City["group_info"] as JObject;
                var otherUser = new JObject
                {
                    ["user"] = state.User(other),
                    ["group_info"] = info != null && info.Value<int>("role") != ROLE_PENDING ? info.DeepClone() : null,
                    ["ally"] = AllyPacket(state, other),
                    ["ally_stats_info"] = other.City["ally_stats_info"]?.DeepClone(),
                };
                return Handlers.Answer(("other_user", otherUser));
            });
            server.Route("game/user/select_avatar/", r =>
            {
                // An avatar is an item of the tech tree's avatar kind that is free or owned.
                int avatarId = r.Int("avatar_id");
                var item = state.Seed["tech_tree"]["items"]?[avatarId.ToString()] as JObject;
                if (item == null || item["free"] == null || (!item.Value<bool>("free") && ItemCount(r.User, avatarId) <= 0))
                {
                    throw new GameError("You do not own that avatar.", "avatar_not_owned");
                }
                r.User.AvatarId = avatarId;
                r.User.AvatarType = r.Int("avatar_type");
                state.MarkChanged();
                return Handlers.Answer(("user", state.User(r.User)));
            });
            server.Route("game/user/consume_rename_token/", r =>
            {
                int itemId = r.Int("item_id");
                if (ItemCount(r.User, itemId) <= 0)
                {
                    throw new GameError("You have no rename token.", "item_not_owned");
                }
                Rename(state, r.User, r.Text("new_name"));
                var userItem = (JObject)r.User.City["user_items"][itemId.ToString()];
                userItem["count"] = userItem.Value<int>("count") - 1;
                userItem["last_modified"] = ServerState.Now;
                return Handlers.Answer(("user", state.User(r.User)), ("user_items", new JObject { [itemId.ToString()] = userItem }));
            });
            server.Route("game/user/buy_username_change/", r =>
            {
                int cost = state.Config["pricing"].Value<int>("username_change_point_cost");
                if (r.Int("expected_cost", -1) != cost)
                {
                    throw new GameError("The price has changed. Please try again.", "price_changed");
                }
                if (r.User.Username == (r.Text("new_name") ?? string.Empty).Trim())
                {
                    // A retried call whose first answer was lost: the name is already theirs, paid once.
                    return Handlers.Answer(("user", state.User(r.User)), ("bank_account", r.User.City["bank_account"]));
                }
                CheckName(state, r.User, r.Text("new_name"));
                JObject bank = TakePoints(state, r.User, cost);
                Rename(state, r.User, r.Text("new_name"));
                return Handlers.Answer(("user", state.User(r.User)), ("bank_account", bank));
            });
        }

        static int ItemCount(Account account, int itemId)
        {
            return account.City["user_items"]?[itemId.ToString()]?.Value<int>("count") ?? 0;
        }

        static void CheckName(ServerState state, Account account, string name)
        {
            name = (name ?? string.Empty).Trim();
            int min = state.Config.Value<int>("username_min_length");
            int max = state.Config.Value<int>("username_max_length");
            if (name.Length < min || name.Length > max)
            {
                throw new GameError("A name has " + min + " to " + max + " letters.", "invalid_username");
            }
            if (state.Accounts.Any(a => a != account && string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new GameError("That name is taken. Please try again.", "username_taken");
            }
        }

        static void Rename(ServerState state, Account account, string name)
        {
            CheckName(state, account, name);
            account.Username = name.Trim();
            state.MarkChanged();
        }

        /// <summary>Takes jewels (bank_account points); answers the changed account.</summary>
        static JObject TakePoints(ServerState state, Account account, int points)
        {
            var bank = (JObject)account.City["bank_account"];
            if (bank.Value<int>("points") < points)
            {
                throw new GameError("Not enough jewels.", "insufficient_points");
            }
            bank["points"] = bank.Value<int>("points") - points;
            state.MarkChanged();
            return (JObject)bank.DeepClone();
        }

        #endregion

        #region Leaderboards

        static void RegisterLeaderboards(GameServer server, ServerState state)
        {
            server.Route("game/leaderboard/get_user_power_leaderboard/", r => UserLeaderboard(state, r.User, "user_power_leaderboard", a => state.Power(a)));
            server.Route("game/leaderboard/get_user_troopkill_leaderboard/", r => UserLeaderboard(state, r.User, "user_troopkill_leaderboard", a => a.City.Value<long?>("troop_kills") ?? 0));
            server.Route("game/leaderboard/get_group_power_leaderboard/", r =>
            {
                // A clan's power is its members' power.
                var ranked = Groups(state).Properties().Select(p => (JObject)p.Value)
                    .Select(g => new { Group = g, Score = Roster(g).Properties().Sum(m => state.Power(AccountById(state, int.Parse(m.Name)))) })
                    .OrderByDescending(e => e.Score).ThenBy(e => e.Group.Value<int>("id"))
                    .Select((e, i) => new JObject
                    {
                        ["group_id"] = e.Group["id"],
                        ["group_avatar_id"] = e.Group["group_avatar_id"],
                        ["group_name"] = e.Group["name"],
                        ["group_tag"] = e.Group["tag"],
                        ["score"] = e.Score,
                        ["rank"] = i + 1,
                    }).ToList();
                JObject own = OwnGroup(state, r.User);
                return Handlers.Answer(
                    ("group_power_leaderboard_leaders", new JArray(ranked.Take(LEADERBOARD_SIZE))),
                    ("group_power_leaderboard_user_info", own == null ? null : ranked.First(e => e.Value<int>("group_id") == own.Value<int>("id"))));
            });
        }

        static JObject UserLeaderboard(ServerState state, Account account, string name, Func<Account, long> score)
        {
            var ranked = state.Accounts
                .Select(a => new { Account = a, Score = score(a) })
                .OrderByDescending(e => e.Score).ThenBy(e => e.Account.UserId)
                .Select((e, i) =>
                {
                    JObject user = state.User(e.Account);
                    return new JObject
                    {
                        ["user_id"] = e.Account.UserId,
                        ["username"] = e.Account.Username,
                        ["score"] = e.Score,
                        ["group_id"] = user["group_id"],
                        ["group_tag"] = user["group_tag"],
                        ["rank"] = i + 1,
                        ["avatar_id"] = e.Account.AvatarId,
                        ["avatar_type"] = e.Account.AvatarType,
                    };
                }).ToList();
            return Handlers.Answer(
                (name + "_leaders", new JArray(ranked.Take(LEADERBOARD_SIZE))),
                (name + "_user_info", ranked.First(e => e.Value<int>("user_id") == account.UserId)));
        }

        #endregion

        #region Reports and notices

        /// <summary>The server of each state: what happens while the realm's marches settle is pushed through it.</summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ServerState, GameServer> servers = new System.Runtime.CompilerServices.ConditionalWeakTable<ServerState, GameServer>();

        static void RegisterReports(GameServer server, ServerState state)
        {
            servers.AddOrUpdate(state, server);
            server.Route("game/combat/update_combat_timestamp", r =>
            {
                // Only moves forward.
                if (r.Int("timestamp") > (r.User.City.Value<int?>("combat_last_update_time") ?? 0))
                {
                    r.User.City["combat_last_update_time"] = r.Int("timestamp");
                    state.MarkChanged();
                }
                return Handlers.Answer(("combat_last_update_time", r.User.City["combat_last_update_time"]));
            });
            foreach (var (path, kind) in new[] { ("combat", "combats"), ("scout", "scout_results"), ("gathering", "resource_gatherings") })
            {
                server.Route("game/combat/get_" + path, r =>
                {
                    JObject report = Report(r.User, kind, r.Int("instance_id"));
                    return Handlers.Answer((kind, new JObject { [r.Int("instance_id").ToString()] = report }));
                });
                server.Route("game/combat/view_" + path + "_result", r =>
                {
                    JObject report = Report(r.User, kind, r.Int("instance_id"));
                    report["viewed"] = true;
                    state.MarkChanged();
                    return Handlers.Answer(("viewed", r.Int("instance_id")));
                });
            }
            server.Route("game/combat/remove_result_notice", r => RemoveResultNotices(state, r.User, new[] { r.Text("deletion_handle") }));
            server.Route("game/combat/remove_result_notices", r => RemoveResultNotices(state, r.User, r.Form.TryGetValue("deletion_handles", out var handles) ? handles : new List<string>()));
            server.Route("game/combat/get_shared_combat", r =>
            {
                // A report shared in the clan chat: the sharer must be a clan mate.
                Account sharer = SharedReportOwner(state, r.User, r.Int("participant_id"));
                return Merge(Report(sharer, "combats", r.Int("instance_id")), Handlers.Answer());
            });
            server.Route("game/combat/get_shared_scout_result", r =>
            {
                Account sharer = SharedReportOwner(state, r.User, r.Int("scouter_id"));
                return Merge(Report(sharer, "scout_results", r.Int("instance_id")), Handlers.Answer());
            });
        }

        /// <summary>Removes the notices the deletion handles name, and the reports they stand for.</summary>
        static JObject RemoveResultNotices(ServerState state, Account account, IEnumerable<string> handles)
        {
            var removed = new List<JToken>();
            foreach (string handle in handles.Where(h => !string.IsNullOrEmpty(h)))
            {
                var notice = account.Notices.FirstOrDefault(n => n["data"]?.Value<string>("deletion_handle") == handle);
                if (notice == null)
                {
                    throw new GameError("That report is gone.", "report_not_found", 404);
                }
                foreach (var (key, kind) in new[] { ("combat_instance_id", "combats"), ("scout_instance_id", "scout_results"), ("gathering_instance_id", "resource_gatherings") })
                {
                    string id = notice["data"].Value<string>(key);
                    if (id != null)
                    {
                        (account.City[kind] as JObject)?.Remove(id);
                    }
                }
                notice.Remove();
                removed.Add(notice);
            }
            state.MarkChanged();
            return Handlers.Answer(("removed_notices", new JArray(removed)));
        }

        static Account SharedReportOwner(ServerState state, Account reader, int ownerId)
        {
            Account owner = AccountById(state, ownerId);
            JObject group = OwnGroup(state, reader);
            if (owner != reader && (group == null || Roster(group)[owner.UserId.ToString()] == null))
            {
                throw new GameError("That report was not shared with you.", "permission_denied", 403);
            }
            return owner;
        }

        static void PushNotices(GameServer server, Account account, string reportKind = null, int reportId = 0)
        {
            JObject push = Handlers.Answer(("notices", new JArray(account.Notices.Last)));
            if (reportKind != null)
            {
                push[reportKind] = new JObject { [reportId.ToString()] = account.City[reportKind][reportId.ToString()].DeepClone() };
            }
            server.PushToChannel(CHANNEL_NOTICES, null, push, account.UserId);
        }

        /// <summary>
        /// The player's newest notice, filed while the realm settles, pushed on their notices channel; a report's notice
        /// comes with its report (of that kind and id), which its toast opens.
        /// </summary>
        static void PushNotice(ServerState state, Account account, string reportKind = null, int reportId = 0)
        {
            if (servers.TryGetValue(state, out GameServer server))
            {
                PushNotices(server, account, reportKind, reportId);
            }
        }

        #endregion

        #region Allies

        /// <summary>
        /// Players hire each other as allies for gold. A player's price starts at the config's
        /// ally_base_cost and rises by ally_cost_increase_percent at each hire; one holds as many as
        /// the ally_slots their city's attributes give. Hiring someone another player holds pays
        /// that player back what they paid plus the profit. Dropping an ally refunds
        /// ally_drop_refund_percent of what was paid. Each player's record is "ally" in their city:
        /// {owner_id, cost, paid}; "ally_stats_info" counts the allies one holds.
        /// </summary>
        static void RegisterAllies(GameServer server, ServerState state)
        {
            server.Route("game/ally/get_status/", r => Handlers.Answer(("ally", AllyPacket(state, r.User))));
            server.Route("game/ally/get_ally/", r => Merge(AllyPacket(state, AccountById(state, r.Int("ally_user_id"))), Handlers.Answer()));
            server.Route("game/ally/get_allies/", r => Handlers.Answer(("allies", new JArray(AlliesOf(state, r.User).Select(a => AllyPacket(state, a))))));
            server.Route("game/ally/search_allies/", r =>
            {
                long min = r.Int("min_cost");
                long max = r.Has("max_cost") ? long.Parse(r.Text("max_cost")) : long.MaxValue;
                var found = state.Accounts.Where(a => a != r.User && AllyCost(state, a) >= min && AllyCost(state, a) <= max)
                    .OrderBy(a => AllyCost(state, a)).ThenBy(a => a.UserId)
                    .Skip(r.Int("offset")).Take(r.Int("limit", LEADERBOARD_SIZE));
                return Handlers.Answer(("allies", new JArray(found.Select(a => AllyPacket(state, a)))));
            });
            server.Route("game/ally/search_allies_by_username/", r =>
            {
                string name = r.Text("ally_username") ?? string.Empty;
                var found = state.Accounts.Where(a => a != r.User && a.Username.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                return Handlers.Answer(("allies", new JArray(found.Select(a => AllyPacket(state, a)))));
            });
            server.Route("game/ally/buy_ally/", r => BuyAlly(server, r));
            server.Route("game/ally/get_drop_ally_refund/", r => Handlers.Answer(("amount", DropRefund(state, r.User, AccountById(state, r.Int("ally_user_id"))))));
            server.Route("game/ally/drop_ally/", r =>
            {
                Account ally = AccountById(state, r.Int("ally_user_id"));
                long refund = DropRefund(state, r.User, ally);
                var resources = (JObject)r.User.City["resources"];
                resources["1"]["amount"] = resources["1"].Value<long>("amount") + refund;
                AllyRecord(state, ally)["owner_id"] = null;
                AllyRecord(state, ally)["paid"] = 0;
                state.AddNotice(ally, NOTICE_ALLY_DROP, r.User.Username + " let you go.");
                NoticeUser((JObject)ally.Notices.Last["data"], "owner", r.User);
                PushNotices(server, ally);
                state.MarkChanged();
                return Handlers.Answer(("updated_ally", AllyPacket(state, ally)), ("resources", new JObject { ["1"] = resources["1"] }),
                    ("ally_stats_info", AllyStats(state, r.User)));
            });
            server.Route("game/ally/get_ally_stats_info/", r => Handlers.Answer(("ally_stats_info", AllyStats(state, r.User))));
            server.Route("game/resource/collect_unlootable_resources/", r =>
            {
                // What allies earned for the player, kept apart from what raiders can take, goes to the city.
                var resources = (JObject)r.User.City["resources"];
                var collected = r.User.City["unlootable_resources"] as JObject ?? new JObject();
                var changed = new JObject();
                foreach (var amount in collected.Properties().Where(p => p.Value.Value<long>() > 0))
                {
                    resources[amount.Name]["amount"] = resources[amount.Name].Value<long>("amount") + amount.Value.Value<long>();
                    changed[amount.Name] = resources[amount.Name];
                }
                r.User.City["unlootable_resources"] = new JObject();
                state.MarkChanged();
                return Handlers.Answer(("resources", changed), ("unlootable_resources", new JObject()));
            });
        }

        static JObject BuyAlly(GameServer server, Request r)
        {
            ServerState state = server.State;
            Account buyer = r.User;
            Account ally = AccountById(state, r.Int("ally_user_id"));
            JObject record = AllyRecord(state, ally);
            if (ally == buyer)
            {
                throw new GameError("You cannot hire yourself.", "invalid_ally");
            }
            if (record.Value<int?>("owner_id") == buyer.UserId)
            {
                throw new GameError(ally.Username + " is already your ally.", "already_owned");
            }
            if (AlliesOf(state, buyer).Count() >= City.Attribute(state, buyer, "ally_slots"))
            {
                throw new GameError("You have no free ally slot.", "no_ally_slot");
            }
            long cost = record.Value<long>("cost");
            if (long.Parse(r.Text("expected_cost") ?? "-1") != cost)
            {
                throw new GameError("The price has changed. Please try again.", "price_changed");
            }
            JObject resources = TakeGold(state, buyer, new JArray(cost));
            int? previousOwnerId = record.Value<int?>("owner_id");
            if (previousOwnerId.HasValue)
            {
                // The previous holder gets back what they paid and the rest as profit.
                Account previous = AccountById(state, previousOwnerId.Value);
                long paid = record.Value<long>("paid");
                var gold = previous.City["resources"]["1"];
                gold["amount"] = gold.Value<long>("amount") + cost;
                PushToPlayer(server, previous, Handlers.Answer(("resources", new JObject { ["1"] = gold })));
                JObject stats = AllyStats(state, previous, ally);
                state.AddNotice(previous, NOTICE_ALLY_SOLD, buyer.Username + " hired away " + ally.Username + ".");
                var data = (JObject)previous.Notices.Last["data"];
                NoticeUser(data, "ally", ally);
                NoticeUser(data, "owner", buyer);
                data["previous_cost"] = paid;
                data["cost"] = cost;
                data["refund"] = paid;
                data["profit"] = cost - paid;
                data["count"] = stats["count"];
                data["total_cost"] = stats["total_cost"];
                PushNotices(server, previous);
            }
            record["owner_id"] = buyer.UserId;
            record["paid"] = cost;
            record["cost"] = cost + cost * state.Config.Value<long>("ally_cost_increase_percent") / 100;
            // The one hired earns a share of the price, kept apart from what raiders can take until collected.
            long profit = cost * state.Config.Value<long>("ally_hire_profit_percent") / 100;
            if (!(ally.City["unlootable_resources"] is JObject unlootable))
            {
                ally.City["unlootable_resources"] = unlootable = new JObject();
            }
            unlootable["1"] = (unlootable.Value<long?>("1") ?? 0) + profit;
            state.AddNotice(ally, NOTICE_ALLY_HIRE, buyer.Username + " hired you as an ally.");
            NoticeUser((JObject)ally.Notices.Last["data"], "owner", buyer);
            ally.Notices.Last["data"]["previous_cost"] = cost;
            ally.Notices.Last["data"]["cost"] = record["cost"];
            ally.Notices.Last["data"]["profit"] = profit;
            ally.Notices.Last["data"]["unlootable"] = unlootable["1"];
            PushNotices(server, ally);
            PushToPlayer(server, ally, Handlers.Answer(("unlootable_resources", unlootable)));
            state.MarkChanged();
            return Handlers.Answer(("updated_ally", AllyPacket(state, ally)), ("resources", resources), ("ally_stats_info", AllyStats(state, buyer)));
        }

        /// <summary>A player named in an ally notice as the client's Notice reads it: the ally (who was hired) or the owner (who hired or let go).</summary>
        static void NoticeUser(JObject data, string role, Account who)
        {
            data[role + "_user_id"] = who.UserId;
            data[role + "_username"] = who.Username;
            data[role + "_avatar_type"] = who.AvatarType;
            data[role + "_avatar_id"] = who.AvatarId;
        }

        static JObject AllyRecord(ServerState state, Account account)
        {
            if (!(account.City["ally"] is JObject record))
            {
                account.City["ally"] = record = new JObject { ["owner_id"] = null, ["cost"] = state.Config.Value<long>("ally_base_cost"), ["paid"] = 0 };
            }
            return record;
        }

        static long AllyCost(ServerState state, Account account)
        {
            return AllyRecord(state, account).Value<long>("cost");
        }

        static IEnumerable<Account> AlliesOf(ServerState state, Account owner, Account except = null)
        {
            return state.Accounts.Where(a => a != except && a.City["ally"] is JObject record && record.Value<int?>("owner_id") == owner.UserId);
        }

        static long DropRefund(ServerState state, Account owner, Account ally)
        {
            JObject record = AllyRecord(state, ally);
            if (record.Value<int?>("owner_id") != owner.UserId)
            {
                throw new GameError(ally.Username + " is not your ally.", "not_owned");
            }
            return record.Value<long>("paid") * state.Config.Value<long>("ally_drop_refund_percent") / 100;
        }

        /// <summary>Ally: the player, who holds them (a User) and their price.</summary>
        static JObject AllyPacket(ServerState state, Account account)
        {
            JObject record = AllyRecord(state, account);
            JObject user = state.User(account);
            int? ownerId = record.Value<int?>("owner_id");
            var ally = new JObject
            {
                ["user_id"] = account.UserId,
                ["username"] = account.Username,
                ["avatar_id"] = account.AvatarId,
                ["avatar_type"] = account.AvatarType,
                ["owner"] = ownerId.HasValue ? state.User(AccountById(state, ownerId.Value)) : null,
                ["cost"] = record["cost"],
                ["group_tag"] = user["group_tag"],
                ["group_id"] = user["group_id"],
            };
            for (int biome = 1; biome <= 8; biome++)
            {
                ally["biome" + biome + "_attack_multiplier"] = AllyGiven(state, account, biome);
            }
            return ally;
        }

        /// <summary>
        /// What a player gives its hirer as an ally in a biome's attack, in percent: its ally_stats_given_bonus
        /// and the biome's per_biome_ally_stats_given_bonus_N (the player's own attributes, not the hirer's).
        /// </summary>
        static int AllyGiven(ServerState state, Account ally, int biome)
        {
            return (int)(City.Attribute(state, ally, "ally_stats_given_bonus") + City.Attribute(state, ally, "per_biome_ally_stats_given_bonus_" + biome));
        }

        /// <summary>
        /// AllyStatsInfo: how many allies the player holds and what they cost (leaving out one being hired away),
        /// and what they give: each biome's attack the sum of theirs, which the client raises itself by the
        /// holder's ally_stats_gained bonuses (general and the biome's) as its march power does; the resource
        /// bonus the sum of their ally_stats_given_bonus raised so by the holder (the client caps it only).
        /// </summary>
        static JObject AllyStats(ServerState state, Account owner, Account except = null)
        {
            var allies = AlliesOf(state, owner, except).ToList();
            var stats = new JObject
            {
                ["count"] = allies.Count,
                ["total_cost"] = allies.Sum(a => AllyRecord(state, a).Value<long>("paid")),
                ["resource_bonus"] = City.Query(state, owner, "ally_stats_gained", allies.Sum(a => City.Attribute(state, a, "ally_stats_given_bonus"))),
            };
            for (int biome = 1; biome <= 8; biome++)
            {
                stats["biome" + biome + "_attack_multiplier"] = allies.Sum(a => AllyGiven(state, a, biome));
            }
            owner.City["ally_stats_info"] = stats;
            return (JObject)stats.DeepClone();
        }

        #endregion

        #region Clan chests

        // Reward.Type values of a clan chest that go to the clan.
        const int REWARD_CLAN_CHEST_EXPERIENCE = 9;
        const int REWARD_CLAN_CHEST_KEYS = 10;
        // A chest that goes to the one who earned it and to each clan mate.
        const int REWARD_SENDER_AND_CLAN_SHARED_CLAN_CHEST = 13;

        /// <summary>
        /// A clan's chest stats (experience, level by the config's clan_chest_level_experience,
        /// keys) are kept in the clan. Collecting a chest grants its rewards; its experience and keys
        /// go to the clan, and each keys_for_clan_chest keys give every member a chest of the clan's
        /// level (the tech tree's clan_chests, their "rewards").
        /// </summary>
        static void RegisterClanChests(GameServer server, ServerState state)
        {
            server.Route("game/clan_reward/get_user_clan_chest_reward_stats/", r =>
            {
                JObject group = OwnGroup(state, r.User);
                if (group == null)
                {
                    throw new GameError("You are not in a clan.", "not_in_group", 404);
                }
                return Merge(ClanChestStats(state, group), Handlers.Answer());
            });
            server.Route("game/clan_reward/get_group_clan_chest_reward_stats/", r => Merge(ClanChestStats(state, GroupById(state, r.Int("group_id"))), Handlers.Answer()));
            server.Route("game/clan_reward/collect_user_clan_chest/", r =>
            {
                Account account = r.User;
                var chest = account.City["user_clan_chests"]?[r.Int("instance_id").ToString()] as JObject;
                if (chest == null || !chest.Value<bool>("active"))
                {
                    throw new GameError("That chest is gone.", "chest_not_found", 404);
                }
                // A chest already open, or expired, is cleared: it goes, and the answer gives it as null.
                int? expires = chest.Value<int?>("expired_date");
                if (chest.Value<bool>("collected") || (expires.HasValue && expires.Value <= ServerState.Now))
                {
                    chest.Parent.Remove();
                    state.MarkChanged();
                    return Handlers.Answer(("collected_rewards", new JArray()), ("user_clan_chests", new JObject { [chest.Value<string>("instance_id")] = null }));
                }
                chest["collected"] = true;
                var answer = Handlers.Answer(("collected_rewards", chest["rewards"]), ("user_clan_chests", new JObject { [chest.Value<string>("instance_id")] = chest }));
                Grant(state, account, (JArray)chest["rewards"], answer);
                state.MarkChanged();
                return answer;
            });
        }

        /// <summary>
        /// Grants clan chest experience and keys (the rewards of the meta jobs, Grant, hand them here):
        /// they go to the player's clan, none without one; the changed stats go in the answer.
        /// </summary>
        static void GrantClanRewards(ServerState state, Account account, IEnumerable<JToken> rewards, JObject answer)
        {
            JObject group = OwnGroup(state, account);
            if (group == null || !servers.TryGetValue(state, out GameServer server))
            {
                return;
            }
            foreach (JToken reward in rewards)
            {
                string key = reward.Value<int>("reward_type") == REWARD_CLAN_CHEST_KEYS ? "chest_keys" : "chest_experience";
                group[key] = (group.Value<long?>(key) ?? 0) + reward.Value<long>("amount");
            }
            int keysForChest = state.Config.Value<int>("keys_for_clan_chest");
            while (group.Value<int?>("chest_keys") >= keysForChest)
            {
                group["chest_keys"] = group.Value<int>("chest_keys") - keysForChest;
                GiveClanChests(server, group, answer, account);
            }
            answer["user_clan_chest_reward_stats"] = ClanChestStats(state, group);
        }

        /// <summary>Every member gets a chest of the clan's level; the collector's is in the answer, the others' are pushed.</summary>
        static void GiveClanChests(GameServer server, JObject group, JObject answer, Account collector)
        {
            ServerState state = server.State;
            int level = ClanChestStats(state, group).Value<int>("level");
            var chestType = ClanChestOfLevel(state, level);
            foreach (var member in Roster(group).Properties())
            {
                Account account = AccountById(state, int.Parse(member.Name));
                if (!(account.City["user_clan_chests"] is JObject owned))
                {
                    account.City["user_clan_chests"] = owned = new JObject();
                }
                var chest = new JObject
                {
                    ["active"] = true,
                    ["instance_id"] = NextId(state, "clan_chest"),
                    ["clan_chest_id"] = chestType["id"],
                    ["receive_date"] = ServerState.Now,
                    ["thanks_username"] = null,
                    ["expired_date"] = null,
                    ["collected"] = false,
                    ["rewards"] = chestType["rewards"].DeepClone(),
                };
                owned[chest.Value<string>("instance_id")] = chest;
                var delivered = new JObject { [chest.Value<string>("instance_id")] = chest.DeepClone() };
                if (account == collector)
                {
                    foreach (var property in delivered.Properties())
                    {
                        Delta(answer, "user_clan_chests")[property.Name] = property.Value;
                    }
                }
                else
                {
                    PushToPlayer(server, account, Handlers.Answer(("user_clan_chests", delivered)));
                }
            }
        }

        /// <summary>The keys' chest of a clan level (a monster's chest, listed in clan_chest_world_pve_drops, is no level's).</summary>
        static JObject ClanChestOfLevel(ServerState state, int level)
        {
            var chests = (JObject)state.Seed["tech_tree"]["clan_chests"];
            var dropped = state.Seed["tech_tree"]["clan_chest_world_pve_drops"].Select(d => d.Value<string>("clan_chest_id")).ToList();
            return (JObject)(chests[level.ToString()] ?? chests.Properties().Last(p => !dropped.Contains(p.Name)).Value);
        }

        /// <summary>
        /// A monster of the realm slain: each chest clan_chest_world_pve_drops lists for it goes to the
        /// slayer and to every clan mate, thanked to the slayer, as far as each one's monster-chest slots
        /// (clan_chest_slots_addition) hold unopened ones; the battle report lists it in the slayer's loot
        /// with the part that found no slot, and the clan chat shows it.
        /// </summary>
        static void DropWorldPveClanChests(ServerState state, Account slayer, int worldPveId, JObject combat)
        {
            servers.TryGetValue(state, out GameServer server);
            JObject group = OwnGroup(state, slayer);
            var members = group == null ? new List<Account> { slayer } : Roster(group).Properties().Select(m => AccountById(state, int.Parse(m.Name))).ToList();
            var monsterChestIds = state.Seed["tech_tree"]["clan_chest_world_pve_drops"].Select(d => d.Value<int>("clan_chest_id")).ToList();
            var dropped = state.Seed["tech_tree"]["clan_chest_world_pve_drops"].Where(d => d.Value<int>("world_pve_id") == worldPveId).ToList();
            var loots = new JArray();
            foreach (JToken drop in dropped)
            {
                var chestType = (JObject)state.Seed["tech_tree"]["clan_chests"][drop.Value<string>("clan_chest_id")];
                int now = ServerState.Now;
                foreach (Account member in members)
                {
                    if (!(member.City["user_clan_chests"] is JObject owned))
                    {
                        member.City["user_clan_chests"] = owned = new JObject();
                    }
                    int unopened = owned.Properties().Count(p => !p.Value.Value<bool>("collected") && monsterChestIds.Contains(p.Value.Value<int>("clan_chest_id")));
                    bool full = unopened >= City.Attribute(state, member, "clan_chest_slots_addition");
                    if (member == slayer)
                    {
                        loots.Add(new JObject { ["reward_type"] = REWARD_SENDER_AND_CLAN_SHARED_CLAN_CHEST, ["reward_id"] = chestType["id"], ["amount"] = 1, ["amount_not_collected"] = full ? 1 : 0 });
                    }
                    if (full)
                    {
                        continue;
                    }
                    var chest = new JObject
                    {
                        ["active"] = true,
                        ["instance_id"] = NextId(state, "clan_chest"),
                        ["clan_chest_id"] = chestType["id"],
                        ["receive_date"] = now,
                        ["thanks_username"] = slayer.Username,
                        ["expired_date"] = null,
                        ["collected"] = false,
                        ["rewards"] = chestType["rewards"].DeepClone(),
                    };
                    owned[chest.Value<string>("instance_id")] = chest;
                    if (server != null)
                    {
                        PushToPlayer(server, member, Handlers.Answer(("user_clan_chests", new JObject { [chest.Value<string>("instance_id")] = chest.DeepClone() })));
                    }
                }
                if (group != null && server != null)
                {
                    // UserClanChestShallow: each member's line names their own chest of it (by chest id, date and thanks name).
                    var shallow = new JObject { ["clan_chest_id"] = chestType["id"], ["receive_date"] = now, ["thanks_username"] = slayer.Username, ["message"] = slayer.Username + " found a " + chestType["name"] + " for the clan!" };
                    var line = ChatMessage(state, "group_chat", slayer, "view://UserClanChestShallow#" + shallow.ToString(Newtonsoft.Json.Formatting.None));
                    Append(GroupArray(group, "chat"), line);
                    foreach (Account member in members)
                    {
                        server.PushToChannel(CHANNEL_GROUP_CHAT, "group_id=" + group["id"], Handlers.Answer(("group_chat", new JArray(ChatLineFor(member, line)))), member.UserId);
                    }
                }
            }
            if (loots.Count > 0)
            {
                combat["loots"] = new JObject { [slayer.UserId.ToString()] = loots };
            }
            state.MarkChanged();
        }

        /// <summary>ClanChestRewardStats: the level is how many of clan_chest_level_experience's thresholds the experience reached.</summary>
        static JObject ClanChestStats(ServerState state, JObject group)
        {
            var thresholds = state.Config["clan_chest_level_experience"].Values<long>().ToList();
            long experience = group.Value<long?>("chest_experience") ?? 0;
            int level = thresholds.Count(t => experience >= t);
            var chestType = ClanChestOfLevel(state, level);
            return new JObject
            {
                ["group_id"] = group["id"],
                ["experience"] = experience,
                ["level_experience_start"] = thresholds[level - 1],
                ["level_experience_end"] = level < thresholds.Count ? (JToken)thresholds[level] : null,
                ["level"] = level,
                ["keys"] = group.Value<int?>("chest_keys") ?? 0,
                ["displayed_asset"] = chestType["displayed_asset"],
            };
        }

        #endregion

        #region Helpers of the social jobs

        static Account AccountById(ServerState state, int userId)
        {
            Account account = state.Accounts.FirstOrDefault(a => a.UserId == userId);
            if (account == null)
            {
                throw new GameError("That player does not exist.", "user_not_found", 404);
            }
            return account;
        }

        /// <summary>Pushes to every channel of the player's subscription (a change of their own state).</summary>
        static void PushToPlayer(GameServer server, Account account, JObject payload)
        {
            server.PushToChannel(CHANNEL_NOTICES, null, payload, account.UserId);
        }

        static int NextId(ServerState state, string kind)
        {
            if (!(state.Shared["next_ids"] is JObject ids))
            {
                state.Shared["next_ids"] = ids = new JObject();
            }
            int id = (ids.Value<int?>(kind) ?? 0) + 1;
            ids[kind] = id;
            state.MarkChanged();
            return id;
        }

        static JArray SharedArray(ServerState state, string key)
        {
            if (!(state.Shared[key] is JArray array))
            {
                state.Shared[key] = array = new JArray();
            }
            return array;
        }

        static JArray GroupArray(JObject group, string key)
        {
            if (!(group[key] is JArray array))
            {
                group[key] = array = new JArray();
            }
            return array;
        }

        /// <summary>Adds a chat line, keeping the newest MAX_CHAT_MESSAGES.</summary>
        static void Append(JArray lines, JObject line)
        {
            lines.Add(line);
            while (lines.Count > MAX_CHAT_MESSAGES)
            {
                lines.RemoveAt(0);
            }
        }

        /// <summary>An object answered at top level (the typed callback's fields) with the answer's keys added.</summary>
        static JObject Merge(JObject body, JObject answer)
        {
            var merged = (JObject)body.DeepClone();
            foreach (var property in answer.Properties())
            {
                merged[property.Name] = property.Value.DeepClone();
            }
            return merged;
        }

        #endregion
    }
}
