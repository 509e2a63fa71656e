// Stands in for the game server's competition endpoints: timed events, the player's progress in them, their rewards and leaderboards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GameServerStandIn
{
    public static partial class Jobs
    {
        static partial void RegisterCompetitions(GameServer server)
        {
            ServerState state = server.State;

            // Competitions: the poll, collecting a reached level's rewards, the leaderboards.
            server.Route("game/poll/competitions/", r => Competitions.Poll(state, r));
            server.Route("game/competition/collect_rewards/", r => Competitions.CollectRewards(state, r));
            server.Route("game/competition/get_leaderboard/", r => Competitions.Leaderboard(state, r));
            server.Route("game/competition/get_participant_contributions/", r => Competitions.Contributions(state, r));

            // A resource creation competition scores what the taps bring in: the city's path is
            // answered as before (this group registers after the city), and the resources it added
            // count for the running competitions.
            server.Route("game/resource/create_resources/", r => Competitions.ScoreCreatedResources(state, r, () => City.CreateResources(state, r)));
        }

        /// <summary>game_state's competitions: the running instances and the player's progress in them.</summary>
        public static void FillCompetitions(ServerState state, Account account, JObject gameState)
        {
            gameState["competition_progresses"] = Competitions.Refresh(state, account).DeepClone();
            gameState["competition_instances"] = new JObject(Competitions.Running(state).Select(i => new JProperty(i.Id.ToString(CultureInfo.InvariantCulture), Competitions.InstanceJson(state, i))));
        }

        /// <summary>
        /// Competitions from the seed's definitions: each runs in cycles of cycle_seconds from the
        /// server's first use of them (rounded down to the hour), each cycle one instance whose
        /// progression lasts progression_seconds and whose rewards can be collected until the cycle
        /// ends. A player joins an instance with the first sign-in or poll that finds it running (a
        /// clan's event stays locked to a player without a clan until one is joined); a participant
        /// is the player (participant_fn "user") or the player's clan ("group"), and its score is the
        /// sum of its players' contributions.
        /// </summary>
        private static class Competitions
        {
            private const string TYPE_RESOURCE_CREATION = "resource_creation";
            private const string PARTICIPANT_GROUP = "group";
            // UserCompetition.State
            private const int UNLOCKED = 0, LOCKED = 1;
            // CompetitionRewardThresholdType
            private const int SCORE_ABSOLUTE = 1, RANK = 2;
            // CompetitionRewardCollectableMode
            private const int USER_COLLECTABLE_POST_EVENT = 1;
            /// <summary>Instance ids: the schedule's id times this, plus the cycle's number.</summary>
            private const int CYCLES_PER_SCHEDULE = 100000;
            private const int ROLE_PENDING = 4;
            private const int LEADERBOARD_SIZE = 100;

            /// <summary>One running instance: its definition in the seed and its dates.</summary>
            public class Instance
            {
                public JObject Definition;
                public int Id, Start, ProgressionEnd, End;

                public JObject Competition { get { return (JObject)Definition["competition"]; } }

                public bool Progressing(int now)
                {
                    return now >= Start && now < ProgressionEnd;
                }
            }

            private static string Key(int id)
            {
                return id.ToString(CultureInfo.InvariantCulture);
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

            /// <summary>Where the competitions' shared state lives: the cycles' start and each instance's contributions by user.</summary>
            private static JObject Shared(ServerState state)
            {
                JObject shared = Obj(state.Shared, "competitions");
                if (shared["epoch"] == null)
                {
                    shared["epoch"] = ServerState.Now - ServerState.Now % 3600;
                    state.MarkChanged();
                }
                return shared;
            }

            /// <summary>The instance of each definition's current cycle.</summary>
            public static List<Instance> Running(ServerState state)
            {
                int epoch = Shared(state).Value<int>("epoch");
                int now = ServerState.Now;
                var running = new List<Instance>();
                foreach (JObject definition in (state.Seed["competitions"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    int cycleSeconds = definition.Value<int>("cycle_seconds");
                    int cycle = Math.Max(0, (now - epoch) / cycleSeconds);
                    int start = epoch + cycle * cycleSeconds;
                    running.Add(new Instance
                    {
                        Definition = definition,
                        Id = definition["schedule"].Value<int>("id") * CYCLES_PER_SCHEDULE + cycle,
                        Start = start,
                        ProgressionEnd = start + definition.Value<int>("progression_seconds"),
                        End = start + cycleSeconds,
                    });
                }
                return running;
            }

            private static Instance Find(ServerState state, int instanceId)
            {
                Instance instance = Running(state).FirstOrDefault(i => i.Id == instanceId);
                if (instance == null)
                {
                    throw new GameError("This event is over.", "competition_not_found");
                }
                return instance;
            }

            /// <summary>The competition_instances entry: visible from its start to its end, rewards after the progression, the next one at the end.</summary>
            public static JObject InstanceJson(ServerState state, Instance instance)
            {
                var schedule = (JObject)instance.Definition["schedule"].DeepClone();
                schedule["start_date"] = Shared(state).Value<int>("epoch");
                schedule["end_date"] = null;
                return new JObject
                {
                    ["instance_id"] = instance.Id,
                    ["schedule"] = schedule,
                    ["competition"] = instance.Competition.DeepClone(),
                    ["visible_start_date"] = instance.Start,
                    ["visible_end_date"] = instance.End,
                    ["progression_start_date"] = instance.Start,
                    ["progression_end_date"] = instance.ProgressionEnd,
                    ["reward_start_date"] = instance.ProgressionEnd,
                    ["reward_end_date"] = instance.End,
                    ["cooldown_end_date"] = instance.End,
                    ["last_updated_date"] = instance.Start,
                };
            }

            #region Participants and scores

            private static JObject Progresses(Account account)
            {
                return Obj(account.City, "competition_progresses");
            }

            private static JObject ClanInfo(Account account)
            {
                var info = account.City["group_info"] as JObject;
                return info != null && info.Value<int>("role") != ROLE_PENDING ? info : null;
            }

            private static bool IsGroupCompetition(Instance instance)
            {
                return instance.Competition["properties"].Value<string>("participant_fn") == PARTICIPANT_GROUP;
            }

            /// <summary>Who the player competes as: the player, or the player's clan (none without one).</summary>
            private static int? ParticipantOf(Instance instance, Account account)
            {
                if (!IsGroupCompetition(instance))
                {
                    return account.UserId;
                }
                return ClanInfo(account)?.Value<int?>("group_id");
            }

            private static JObject Contributions(ServerState state, int instanceId)
            {
                return Obj(Obj(Shared(state), "contributions"), Key(instanceId));
            }

            /// <summary>The players taking part as the participant, with their progress records.</summary>
            private static IEnumerable<Account> Members(ServerState state, int instanceId, int participantId)
            {
                return state.Accounts.Where(a => Progresses(a)[Key(instanceId)] is JObject progress
                    && progress.Value<int?>("participant_id") == participantId);
            }

            private static long Contribution(ServerState state, int instanceId, Account account)
            {
                return Contributions(state, instanceId).Value<long?>(Key(account.UserId)) ?? 0;
            }

            private static long Score(ServerState state, int instanceId, int participantId)
            {
                return Members(state, instanceId, participantId).Sum(a => Contribution(state, instanceId, a));
            }

            /// <summary>
            /// The participants of a class and division that scored, best first (ties: who joined
            /// first), with their scores.
            /// </summary>
            private static List<KeyValuePair<int, long>> Standings(ServerState state, int instanceId, int classId, int divisionId)
            {
                var participants = new HashSet<int>();
                foreach (Account account in state.Accounts)
                {
                    var progress = Progresses(account)[Key(instanceId)] as JObject;
                    if (progress != null && progress.Value<int?>("participant_id") != null
                        && progress.Value<int>("class_id") == classId && progress.Value<int>("division_id") == divisionId)
                    {
                        participants.Add(progress.Value<int>("participant_id"));
                    }
                }
                return participants.Select(p => new KeyValuePair<int, long>(p, Score(state, instanceId, p)))
                    .Where(p => p.Value > 0)
                    .OrderByDescending(p => p.Value).ThenBy(p => p.Key)
                    .ToList();
            }

            /// <summary>
            /// The levels the participant has reached and not collected: a score tier once the score
            /// reaches it, a rank tier once the progression is over and the final rank is in its range;
            /// only tiers the player collects.
            /// </summary>
            private static JArray Uncollected(Instance instance, JObject progress, long score, int? rank, int now)
            {
                var collected = new HashSet<int>(progress["levels_collected"].Values<int>());
                var levels = new List<int>();
                foreach (JToken tier in Tiers(instance, progress.Value<int>("class_id")))
                {
                    int level = tier.Value<int>("level");
                    int min = tier.Value<int>("threshold_min");
                    int? max = tier.Value<int?>("threshold_max");
                    long? value = tier.Value<int>("threshold_type") == SCORE_ABSOLUTE ? score
                        : tier.Value<int>("threshold_type") == RANK && now >= instance.ProgressionEnd ? rank : null;
                    if (tier.Value<int>("collectable_mode") == USER_COLLECTABLE_POST_EVENT && value != null
                        && value >= min && (max == null || value <= max) && !collected.Contains(level))
                    {
                        levels.Add(level);
                    }
                }
                levels.Sort();
                return new JArray(levels);
            }

            private static IEnumerable<JToken> Tiers(Instance instance, int classId)
            {
                return instance.Competition["rewards"]?[Key(classId)] as JArray ?? new JArray();
            }

            /// <summary>
            /// Brings the player's progress records up to now: the ended instances' dropped, the
            /// running ones' joined while their progression runs, each one's score, rank and reached
            /// levels recomputed (last_updated_date moves when one of them changes).
            /// </summary>
            public static JObject Refresh(ServerState state, Account account)
            {
                int now = ServerState.Now;
                JObject progresses = Progresses(account);
                List<Instance> running = Running(state);
                foreach (var ended in progresses.Properties().Where(p => running.All(i => Key(i.Id) != p.Name)).ToList())
                {
                    ended.Remove();
                    state.MarkChanged();
                }
                foreach (Instance instance in running)
                {
                    var progress = progresses[Key(instance.Id)] as JObject;
                    if (progress == null)
                    {
                        if (!instance.Progressing(now))
                        {
                            continue;
                        }
                        int? participant = ParticipantOf(instance, account);
                        progresses[Key(instance.Id)] = progress = new JObject
                        {
                            ["user_id"] = account.UserId,
                            ["competition_instance_id"] = instance.Id,
                            ["class_id"] = instance.Definition.Value<int>("class_id"),
                            ["division_id"] = instance.Definition.Value<int>("division_id"),
                            ["participant_id"] = participant,
                            ["state"] = participant == null ? LOCKED : UNLOCKED,
                            ["levels_collected"] = new JArray(),
                            ["uncollected_levels"] = new JArray(),
                            ["last_collection_date"] = null,
                            ["last_updated_date"] = now,
                            ["progress"] = new JObject { ["score"] = 0, ["rank"] = null },
                        };
                        state.MarkChanged();
                    }
                    int? participantId = progress.Value<int?>("participant_id");
                    if (participantId == null && instance.Progressing(now) && (participantId = ParticipantOf(instance, account)) != null)
                    {
                        progress["participant_id"] = participantId;
                        progress["state"] = UNLOCKED;
                        progress["last_updated_date"] = now;
                        state.MarkChanged();
                    }
                    if (participantId == null)
                    {
                        continue;
                    }
                    long score = Score(state, instance.Id, participantId.Value);
                    int? rank = null;
                    if ((instance.Competition["properties"]["leaderboards"] as JArray)?.Count > 0)
                    {
                        int index = Standings(state, instance.Id, progress.Value<int>("class_id"), progress.Value<int>("division_id")).FindIndex(p => p.Key == participantId.Value);
                        rank = index < 0 ? (int?)null : index + 1;
                    }
                    JArray uncollected = Uncollected(instance, progress, score, rank, now);
                    if (progress["progress"].Value<long>("score") != score || progress["progress"].Value<int?>("rank") != rank
                        || !JToken.DeepEquals(progress["uncollected_levels"], uncollected))
                    {
                        progress["progress"] = new JObject { ["score"] = score, ["rank"] = rank };
                        progress["uncollected_levels"] = uncollected;
                        progress["last_updated_date"] = now;
                        state.MarkChanged();
                    }
                }
                return progresses;
            }

            #endregion

            /// <summary>
            /// The instances the client lacks (all of them when it sends no last_updated_date) or that
            /// changed after its last_updated_date, null for the ones it holds that are over; and the
            /// player's progress in each running one.
            /// </summary>
            public static JObject Poll(ServerState state, Request r)
            {
                JObject progresses = Refresh(state, r.User);
                List<Instance> running = Running(state);
                List<int> existing = r.Ints("existing_competition_instance_ids");
                int lastUpdated = r.Int("last_updated_date");
                var instances = new JObject();
                foreach (Instance instance in running)
                {
                    JObject json = InstanceJson(state, instance);
                    if (lastUpdated == 0 || !existing.Contains(instance.Id) || json.Value<int>("last_updated_date") > lastUpdated)
                    {
                        instances[Key(instance.Id)] = json;
                    }
                }
                foreach (int over in existing.Where(id => running.All(i => i.Id != id)))
                {
                    instances[Key(over)] = null;
                }
                return Handlers.Answer(("competition_instances", instances), ("competition_progresses", progresses));
            }

            /// <summary>
            /// Runs the city's resource creation and counts what it added to the score types of each
            /// resource creation competition whose progression runs (production up to now is settled
            /// first, so only the taps count); the answer carries the player's progress.
            /// </summary>
            public static JObject ScoreCreatedResources(ServerState state, Request r, Func<JObject> createResources)
            {
                Account account = r.User;
                City.Settle(state, account);
                var before = (JObject)account.City["resources"].DeepClone();
                JObject answer = createResources();
                JObject progresses = Refresh(state, account);
                int now = ServerState.Now;
                foreach (Instance instance in Running(state))
                {
                    var progress = progresses[Key(instance.Id)] as JObject;
                    if (!instance.Progressing(now) || progress == null || progress.Value<int>("state") != UNLOCKED
                        || instance.Competition["properties"].Value<string>("type") != TYPE_RESOURCE_CREATION)
                    {
                        continue;
                    }
                    long created = 0;
                    foreach (int type in instance.Competition["score_types"].Values<int>())
                    {
                        double had = before[Key(type)]?.Value<double>("amount") ?? 0;
                        double has = account.City["resources"][Key(type)]?.Value<double>("amount") ?? 0;
                        created += (long)Math.Max(0, has - had);
                    }
                    if (created > 0)
                    {
                        JObject contributions = Contributions(state, instance.Id);
                        contributions[Key(account.UserId)] = (contributions.Value<long?>(Key(account.UserId)) ?? 0) + created;
                        state.MarkChanged();
                    }
                }
                answer["competition_progresses"] = Refresh(state, account).DeepClone();
                return answer;
            }

            /// <summary>
            /// Grants the rewards of the level asked for (every reached level without one) and marks it
            /// collected; a level not reached or already collected is refused.
            /// </summary>
            public static JObject CollectRewards(ServerState state, Request r)
            {
                Account account = r.User;
                JObject progresses = Refresh(state, account);
                Instance instance = Find(state, r.Int("competition_instance_id"));
                var progress = progresses[Key(instance.Id)] as JObject;
                if (progress == null || progress.Value<int?>("participant_id") != r.Int("participant_id"))
                {
                    throw new GameError("You are not taking part in this event.", "not_participant");
                }
                List<int> uncollected = progress["uncollected_levels"].Values<int>().ToList();
                List<int> levels = r.Has("level") ? new List<int> { r.Int("level") } : uncollected;
                if (levels.Count == 0)
                {
                    throw new GameError("There are no rewards to collect.", "nothing_to_collect");
                }
                var rewards = new JArray();
                foreach (int level in levels)
                {
                    if (progress["levels_collected"].Values<int>().Contains(level))
                    {
                        throw new GameError("You have already collected this reward.", "already_collected");
                    }
                    if (!uncollected.Contains(level))
                    {
                        throw new GameError("You have not reached this reward yet.", "level_not_reached");
                    }
                    JToken tier = Tiers(instance, progress.Value<int>("class_id")).First(t => t.Value<int>("level") == level);
                    foreach (JToken reward in tier["rewards"])
                    {
                        rewards.Add(reward.DeepClone());
                    }
                }
                JObject answer = Handlers.Answer();
                answer["collected_rewards"] = Jobs.Grant(state, account, rewards, answer);
                int now = ServerState.Now;
                var collected = (JArray)progress["levels_collected"];
                foreach (int level in levels)
                {
                    collected.Add(level);
                }
                progress["uncollected_levels"] = new JArray(uncollected.Except(levels));
                progress["last_collection_date"] = now;
                progress["last_updated_date"] = now;
                state.MarkChanged();
                answer["competition_progresses"] = new JObject { [Key(instance.Id)] = progress.DeepClone() };
                return answer;
            }

            private static string ParticipantName(ServerState state, Instance instance, int participantId)
            {
                if (!IsGroupCompetition(instance))
                {
                    return state.Accounts.FirstOrDefault(a => a.UserId == participantId)?.Username;
                }
                return Members(state, instance.Id, participantId).Select(a => ClanInfo(a)?.Value<string>("group_name")).FirstOrDefault(n => n != null);
            }

            /// <summary>The participants of the class and division that scored, ranked by score.</summary>
            public static JObject Leaderboard(ServerState state, Request r)
            {
                Account account = r.User;
                Refresh(state, account);
                Instance instance = Find(state, r.Int("competition_instance_id"));
                if (r.Int("leaderboard_type") != 0)
                {
                    throw new GameError("There is no such leaderboard.", "unknown_leaderboard");
                }
                int classId = r.Int("class_id"), divisionId = r.Int("division_id");
                int? own = (Progresses(account)[Key(instance.Id)] as JObject)?.Value<int?>("participant_id");
                var leaderboard = new JArray();
                int rank = 0;
                foreach (var standing in Standings(state, instance.Id, classId, divisionId).Take(LEADERBOARD_SIZE))
                {
                    JObject clan = IsGroupCompetition(instance) ? null : ClanInfo(state.Accounts.First(a => a.UserId == standing.Key));
                    leaderboard.Add(new JObject
                    {
                        ["participant_id"] = standing.Key,
                        ["score"] = standing.Value,
                        ["rank"] = ++rank,
                        ["participant_name"] = ParticipantName(state, instance, standing.Key),
                        ["is_own_participant"] = standing.Key == own,
                        ["group_id"] = IsGroupCompetition(instance) ? standing.Key : clan?["group_id"],
                        ["group_tag"] = IsGroupCompetition(instance)
                            ? Members(state, instance.Id, standing.Key).Select(a => ClanInfo(a)?.Value<string>("group_tag")).FirstOrDefault(t => t != null)
                            : clan?.Value<string>("group_tag"),
                    });
                }
                return Handlers.Answer(("response", new JObject
                {
                    ["competition_instance_id"] = instance.Id,
                    ["class_id"] = classId,
                    ["division_id"] = divisionId,
                    ["leaderboard"] = leaderboard,
                }));
            }

            /// <summary>What each player taking part as the participant added to its score, most first.</summary>
            public static JObject Contributions(ServerState state, Request r)
            {
                Account account = r.User;
                Instance instance = Find(state, r.Int("competition_instance_id"));
                int participantId = r.Int("participant_id");
                if (r.Int("contribution_scope") != 0)
                {
                    throw new GameError("There is no such contribution list.", "unknown_contribution_scope");
                }
                var leaderboard = new JArray();
                int rank = 0;
                foreach (Account member in Members(state, instance.Id, participantId)
                    .Where(a => Contribution(state, instance.Id, a) > 0)
                    .OrderByDescending(a => Contribution(state, instance.Id, a)).ThenBy(a => a.UserId))
                {
                    JObject clan = ClanInfo(member);
                    leaderboard.Add(new JObject
                    {
                        ["contribution_id"] = member.UserId,
                        ["amount"] = Contribution(state, instance.Id, member),
                        ["rank"] = ++rank,
                        ["name"] = member.Username,
                        ["is_own_contribution"] = member.UserId == account.UserId,
                        ["group_id"] = clan?["group_id"],
                        ["group_tag"] = clan?.Value<string>("group_tag"),
                    });
                }
                return Handlers.Answer(
                    ("competition_instance_id", instance.Id),
                    ("participant_id", participantId),
                    ("contribution_scope", 0),
                    ("leaderboard", leaderboard));
            }
        }
    }
}
