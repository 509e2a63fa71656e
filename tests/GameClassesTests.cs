using System;
using System.Collections.Generic;
using JALMELIO.Prerequisite;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The game's small classes (realm math and coordinates, attribute display, timer displays, the attack warning), through the game code that uses them.</summary>
    public class GameClassesTests
    {
        [Fact]
        public void MarchLineCrossesARangeThroughItsCornerCoordinates()
        {
            // A 10x10 block of tiles; both ends of the first line lie outside it.
            var range = new RealmRange { Left = 10, Right = 20, Bottom = 10, Top = 20 };

            Assert.True(RealmMath.Intersect(new RealmCoordinate(0, 15), new RealmCoordinate(30, 15), range));
            Assert.False(RealmMath.Intersect(new RealmCoordinate(0, 25), new RealmCoordinate(30, 25), range));
            Assert.True(RealmMath.Intersect(new RealmCoordinate(12, 12), new RealmCoordinate(40, 40), range));
        }

        [Fact]
        public void TileIndexRoundTripsAndCoordinatesKeySets()
        {
            // The frustum and layout keep tiles by index and read them back, off-map ones (-1) too.
            var tiles = new[] { new RealmCoordinate(0, 0), new RealmCoordinate(511, 1023), new RealmCoordinate(-1, -1), new RealmCoordinate(-3, 7) };
            var indices = new HashSet<int>();
            foreach (RealmCoordinate tile in tiles)
            {
                int x, y;
                RealmCoordinate.CoordinatesFromIndex(RealmCoordinate.IndexFromCoordinates(tile.x, tile.y), out x, out y);
                Assert.Equal(tile, new RealmCoordinate(x, y));
                Assert.True(indices.Add(tile.ToIndex()));
            }

            // The realm store's set of parent tiles keeps one entry per tile.
            var processed = new HashSet<RealmCoordinate> { new RealmCoordinate(4, 5), new RealmCoordinate { x = 4, y = 5 } };
            Assert.Single(processed);
            Assert.Equal(RealmCoordinate.Empty, new RealmCoordinate(-1, -1));

            // A bounding box over the corners, as the range controller builds it.
            RealmCoordinate min = new RealmCoordinate(5, 9);
            RealmCoordinate max = min.Copy();
            foreach (RealmCoordinate corner in new[] { new RealmCoordinate(2, 12), new RealmCoordinate(8, 3) })
            {
                min.Minimize(corner);
                max.Maximize(corner);
            }
            Assert.Equal(new RealmCoordinate(2, 3), min);
            Assert.Equal(new RealmCoordinate(8, 12), max);
            Assert.Equal("X: 2 Y: 3", min.ToString());
        }

        [Fact]
        public void AttributeValuesShowShortenedNumbersPercentagesAndTimes()
        {
            // Whole numbers keep their digits below a thousand and shorten from there, rounding to
            // one decimal and carrying into the next suffix.
            Assert.Equal("999", AttributeDisplayRule.DisplayInt.ApplyRule(999f));
            Assert.Equal("1.2k", AttributeDisplayRule.DisplayInt.ApplyRule(1234.9f));
            Assert.Equal("12.5k", AttributeDisplayRule.DisplayInt.ApplyRule(12500f));
            Assert.Equal("1M", AttributeDisplayRule.DisplayInt.ApplyRule(999950f));
            Assert.Equal("-3.4k", AttributeDisplayRule.DisplayInt.ApplyRule(-3400f));

            // Stored percentages are in hundredths of the whole.
            Assert.Equal("25%", AttributeDisplayRule.DisplayPercent.ApplyRule(25f));
            Assert.Equal("12.5%", AttributeDisplayRule.DisplayPercent.ApplyRule(12.5f));
            Assert.Equal("1.5", AttributeDisplayRule.DisplayDecimal.ApplyRule(150f));
            Assert.Equal("1.8k", AttributeDisplayRule.DisplayRateHours.ApplyRule(0.5f));

            // Durations in their two largest units; a part second still counts.
            Assert.Equal("1h 2m", AttributeDisplayRule.DisplayTime.ApplyRule(3725f));
            Assert.Equal("1d 1h", AttributeDisplayRule.DisplayTime.ApplyRule(90061f));
            Assert.Equal("45s", AttributeDisplayRule.DisplayTime.ApplyRule(44.2f));
            Assert.Equal("0s", AttributeDisplayRule.DisplayTime.ApplyRule(0f));
        }

        [Fact]
        public void AttributeScaleFromItsMetadataIsRemovedBeforeDisplay()
        {
            // pve_energy_cap_addition is stored scaled by 10000.
            var options = new AttributeRenderOptions(AttributeKey.PVE_ENERGY_CAP_ADDITION);
            Assert.Equal("25", options.ApplyDisplayRule(250000f));
        }
    }

    /// <summary>Countdowns on the engine stand-in, against the server clock of a started application.</summary>
    [Collection("Engine")]
    public class GameClassesTimerTests : IDisposable
    {
        public GameClassesTimerTests()
        {
            StartApplication();
        }

        /// <summary>The application object as the Splash scene brings it, on a fresh engine.</summary>
        internal static void StartApplication()
        {
            Engine.Reset();
            GameObject app = new GameObject("KrakenApplication");
            app.SetActive(false);
            KrakenConfig config = Resources.Load<KrakenConfig>("Config/KrakenConfig");
            config.serverConfiguration = Resources.Load<RemoteClientConfiguration>("Config/RemoteClientConfiguration");
            app.AddComponent<KrakenApplication>().config = config;
            app.SetActive(true);
        }

        public void Dispose()
        {
            // The scene goes first, while the stores its objects reach on the way out still exist.
            Engine.Reset();
            SingletonUtility.ClearSingletons();
            BaseApplication.Instance = null;
        }

        [Fact]
        public void CountdownShowsTheTimeLeftThenItsFinishedTextOnce()
        {
            GameObject go = new GameObject("Timer");
            TimerTMPController timer = go.AddComponent<TimerTMPController>();
            timer.textView = go.AddComponent<TextMeshProUGUI>();
            int finished = 0;
            timer.OnTimerFinishedAction += () => finished++;

            DateTime now = Singleton<TimeSyncStore>.Instance.CurrentServerTime;
            timer.StartTicking(now.AddSeconds(3905.5), new LocalizedString("Now"));
            Assert.Equal("1h 5m", timer.textView.text);
            Assert.Equal(0, finished);

            timer.StartTicking(now.AddSeconds(-1), new LocalizedString("Now"));
            Engine.Tick();
            Engine.Tick();
            Assert.Equal("Now", timer.textView.text);
            Assert.Equal(1, finished);
        }
    }

    /// <summary>The stores' rules on a started application, with the data they are given.</summary>
    [Collection("Engine")]
    public class GameClassesStoreTests : IDisposable
    {
        public GameClassesStoreTests()
        {
            GameClassesTimerTests.StartApplication();
        }

        public void Dispose()
        {
            Engine.Reset();
            SingletonUtility.ClearSingletons();
            BaseApplication.Instance = null;
        }

        [Fact]
        public void SpeedupShorterThanTheFirstPricePointCostsThatPointsPrice()
        {
            // The points arrive unsorted and start at a minute, not at 0 seconds.
            ConfigStore store = Singleton<ConfigStore>.Instance;
            store.UpdateConfig(new GameConfig
            {
                pricing = new GameConfig.PricingConfig
                {
                    timePointPrices = new List<GameConfig.TimePricePoint>
                    {
                        new GameConfig.TimePricePoint { seconds = 3600, points = 20 },
                        new GameConfig.TimePricePoint { seconds = 60, points = 2 },
                    },
                },
                battleFuryDurations = new Dictionary<string, ulong>(),
                localPushCountLimits = new Dictionary<string, int>(),
            });

            Assert.Equal(2, store.ConvertSecondsToPoints(30, false));
        }

        [Fact]
        public void TechTreeUpdateFillsTheSectionsTheStoredTreeLacks()
        {
            TechTreeStore store = Singleton<TechTreeStore>.Instance;
            // A tree in another language replaces the bundled one; the next one in that language is merged into it.
            TechTree stored = new TechTree { techTreeLanguage = "de" };
            store.UpdateTechTree(stored);
            // The stored tree lacks a dictionary, one group of a nested dictionary, a list and its strings.
            stored.heroAbilities = null;
            stored.heroRanks[1] = null;
            stored.unfoldings = null;
            stored.strings = null;

            HeroAbility fury = new HeroAbility { heroAbilityId = 2 };
            HeroRank rank = new HeroRank { heroType = 1, heroRank = 2 };
            Unfolding unfolding = new Unfolding { key = "realm" };
            TechTree update = new TechTree { techTreeLanguage = "de" };
            update.heroAbilities[2] = fury;
            update.heroRanks[1] = new Dictionary<int, HeroRank> { { 2, rank } };
            update.unfoldings.Add(unfolding);
            update.strings.generic["greeting"] = "Hallo";
            store.UpdateTechTree(update);

            Assert.Same(fury, stored.heroAbilities?[2]);
            Assert.Same(rank, store.techTree.heroRanks[1]?[2]);
            Assert.Same(unfolding, Assert.Single(stored.unfoldings ?? new List<Unfolding>()));
            Assert.Equal("Hallo", stored.strings?.generic["greeting"]);
        }

        /// <summary>A pool of the shared UI pools, handing out blank rows carrying the given components.</summary>
        private static BaseObjectPool NewRowPool(string name, params Type[] components)
        {
            GameObject row = Blanks.Child(null, name, components);
            row.SetActive(false);
            BaseObjectPool pool = new GameObject(name + "Pool").AddComponent<BaseObjectPool>();
            pool.poolableObject = row.GetComponent<BasePoolableObject>();
            return pool;
        }

        [Fact]
        public void NestedSetHeaderTakesItsAndOrWordFromTheSetHoldingIt()
        {
            GameObject pools = new GameObject("SharedUIPool");
            pools.SetActive(false);
            SharedUIPoolSingleton shared = pools.AddComponent<SharedUIPoolSingleton>();
            shared.prerequisiteTextDisplayPool = NewRowPool("PrerequisiteText", typeof(PoolableObject), typeof(PrerequisiteTextDisplay));
            shared.prerequisiteBasicDisplayPool = NewRowPool("PrerequisiteBasic", typeof(PoolableObject), typeof(PrerequisiteBasicDisplay));
            shared.prerequisiteSetDisplayPool = NewRowPool("PrerequisiteSet", typeof(PoolableObject), typeof(PrerequisiteSetDisplay));
            pools.SetActive(true);

            // All of: research 5, and any one of research 6 or (all of research 7, and any one of
            // research 8 or (all of research 9)).
            string json = "{\"requirements\": {\"type\": 100, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 5, \"operand\": 1}, " +
                "{\"type\": 101, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 6, \"operand\": 1}, " +
                "{\"type\": 100, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 7, \"operand\": 1}, " +
                "{\"type\": 101, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 8, \"operand\": 1}, " +
                "{\"type\": 100, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 9, \"operand\": 1}]}]}]}]}]}}";
            PrerequisiteSet prerequisites = Newtonsoft.Json.JsonConvert.DeserializeObject<PrerequisiteSet>(json, JsonSerializationUtility.SerializerSettings);
            PrerequisiteDisplayRoot root = new GameObject("Requirements").AddComponent<PrerequisiteDisplayRoot>();
            root.Populate(prerequisites, null);

            var headers = new List<string>();
            foreach (PrerequisiteTextDisplay row in root.GetComponentsInChildren<PrerequisiteTextDisplay>())
            {
                headers.Add(row.textView.text);
            }
            Assert.Equal(new[] { "WHAT YOU NEED:", "And any ONE of the following", "Or all of the following", "And any ONE of the following", "Or all of the following" }, headers);
        }
    }

    /// <summary>The game started against the server stand-in, with its realm store and the seed's tech tree.</summary>
    [Collection("Engine")]
    public class GameClassesRealmTests : IDisposable
    {
        private readonly GameSession session = new GameSession();

        public GameClassesRealmTests()
        {
            session.BootToCity();
        }

        public void Dispose()
        {
            session.Dispose();
        }

        [Fact]
        public void HostileMarchOnTheCityRaisesTheAttackWarningUntilItIsGone()
        {
            int userId = UserStore.Instance.gameUser.userId;
            AttackIndicatorController indicator = new GameObject("AttackIndicator").AddComponent<AttackIndicatorController>();
            indicator.indicator = new GameObject("Warning");
            Engine.Tick();
            int changes = 0;
            indicator.Observe(() => changes++);

            // Marches to a player's city carry the player's user id as the site's object id.
            var marches = Singleton<RealmStore>.Instance.marches;
            var own = new March { objectType = (int)MarchType.USER_OFFENSIVE_STATIC, objectId = 1, ownerUserId = userId, destinationSiteObjectType = (int)SiteType.USER_CITY, destinationSiteObjectId = userId };
            marches[own.key] = own;
            Assert.False(indicator.hasIncomingAttack);

            var hostile = new March { objectType = (int)MarchType.USER_OFFENSIVE_STATIC, objectId = 2, ownerUserId = userId + 1, destinationSiteObjectType = (int)SiteType.USER_CITY, destinationSiteObjectId = userId };
            marches[hostile.key] = hostile;
            Assert.True(indicator.hasIncomingAttack);
            Assert.True(indicator.indicator.activeSelf);

            marches.Remove(hostile.key);
            Assert.False(indicator.hasIncomingAttack);
            Assert.False(indicator.indicator.activeSelf);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void DragonRankMatchesAnAbilityOnAPlainTargetWithoutIndexedTargets()
        {
            // The Emberwing's second rank holds Ember Fury, whose attribute is troop_attack_bonus.
            HeroRank rank = Singleton<TechTreeStore>.Instance.techTree.heroRanks[1][2];

            Assert.True(rank.HasMatchingAbility(AttributeType.ATTACK, AttributeContext.NONE, AttributeModifier.ALL, AttributeTarget.TROOPS));
            Assert.False(rank.HasMatchingAbility(AttributeType.DEFENCE, AttributeContext.NONE, AttributeModifier.ALL, AttributeTarget.TROOPS));
        }

        [Fact]
        public void TimerDriverShowsTheTrackersTimeLeftThenTheFinishedText()
        {
            int now = (int)Singleton<TimeSyncStore>.Instance.CurrentServerTimestamp;
            var research = new Research { researchId = 1, level = 1, startDate = now - 100, completionDate = now + 3725 };
            var tracker = new ResearchTimerTracker(7, research);

            GameObject go = new GameObject("ResearchTimer");
            go.SetActive(false);
            TMPTimerDriver driver = go.AddComponent<TMPTimerDriver>();
            driver.textView = go.AddComponent<TextMeshProUGUI>();
            // A custom style keeps the text's own look; a finished timer shows its text instead of the countdown.
            driver.timerStyleMap = new[] { BaseTextTimerDriver.TimerStyleMap.CreateMap(TimerState.STATE_FINISHED, ProgressBarStyleEnum.PROGRESS_BAR_STYLE_CUSTOM, "DONE") };
            go.SetActive(true);
            driver.Setup(tracker);

            // The padded clock of the time left: 1 h 2 min 5 s, less what passed since.
            Assert.StartsWith("01:02:0", driver.text);

            tracker.UpdateModel(new Research { researchId = 1, level = 1, startDate = now - 100, completionDate = now - 1 });
            Assert.Equal(TimerState.STATE_FINISHED, tracker.State);
            Assert.Equal("DONE", driver.text);
        }
    }
}
