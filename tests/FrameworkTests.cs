/*
 * Runs the game's framework code end to end on the engine loop: the application starts from the
 * config assets it ships with, the splash and login screens are assembled in code, and frames are
 * ticked until a condition holds. Network tests point the client either at a port nothing listens
 * on or at a GameServerStandIn.GameServer started in the test, and they wait on real time while
 * ticking. The config assets from Resources.Load are shared objects, so each test sets its ports
 * before StartApplication. Dispose clears the engine, the singletons and BaseApplication.Instance,
 * so no store or application carries into the next test.
 */
using System;
using System.Collections.Generic;
using JALMELIO.Observation;
using JALMELIO.Prerequisite;
using JALMELIO.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The framework's rules as the game uses them: store batches and key observers, prerequisites evaluated, pooled items reused.</summary>
    [Collection("Engine")]
    public class FrameworkTests : IDisposable
    {
        public FrameworkTests()
        {
            // Each test starts with no objects left from an earlier one.
            Engine.Reset();
        }

        public void Dispose()
        {
            // The scene goes first, while the stores its objects reach on the way out still exist.
            Engine.Reset();
            // Drops the store instances, so the next test's Singleton<T>.Instance builds fresh
            // ones instead of seeing this test's data.
            SingletonUtility.ClearSingletons();
            BaseApplication.Instance = null;
        }

        /// <summary>The application object as the Splash scene brings it, with the settings that ship with the game.</summary>
        private static KrakenApplication StartApplication()
        {
            KrakenConfig config = Resources.Load<KrakenConfig>("Config/KrakenConfig");
            // The tests rely on Resources.Load handing back the same asset each time, so ports a
            // test wrote into RemoteClientConfiguration before this call survive the reassignment.
            config.serverConfiguration = Resources.Load<RemoteClientConfiguration>("Config/RemoteClientConfiguration");
            GameObject appObject = new GameObject("KrakenApplication");
            // Inactive until config is assigned, so the application's enable-time code already
            // sees the settings.
            appObject.SetActive(false);
            KrakenApplication application = appObject.AddComponent<KrakenApplication>();
            application.config = config;
            appObject.SetActive(true);
            return application;
        }

        /// <summary>A port on this machine that nothing listens on.</summary>
        private static int ClosedPort()
        {
            // Port 0 lets the operating system pick a free port; stopping the listener releases
            // it, so a later connection to it finds nothing listening.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The Splash scene's login screen: the login controller with the views it drives.</summary>
        private static LoginController NewLoginScreen()
        {
            GameObject strings = new GameObject("StringContainerController");
            LoginStringContainer loginStrings = ScriptableObject.CreateInstance<LoginStringContainer>();
            loginStrings.assetBundleDownloadMessages = new LoginStringContainer.AssetBundleDownloadMessage[0];
            strings.AddComponent<StringContainerController>().loginStringContainer = loginStrings;

            GameObject screen = new GameObject("LoginController");
            // The screen is returned inactive with all its view references filled in; the tests
            // activate it themselves once the application is running, and only then does the login
            // start.
            screen.SetActive(false);
            LoginController login = screen.AddComponent<LoginController>();
            login.downloadContainer = new GameObject("Download");
            login.downloadText = new GameObject("DownloadText").AddComponent<TMPro.TextMeshProUGUI>();
            login.downloadProgressText = new GameObject("DownloadProgressText").AddComponent<TMPro.TextMeshProUGUI>();
            login.downloadProgressBar = new GameObject("DownloadProgressBar").AddComponent<UnityEngine.UI.ProgressBar>();
            login.progressBarContainer = new GameObject("ProgressBar");
            login.progressSpinnerContainer = new GameObject("Spinner");
            login.errorContainer = new GameObject("Error");
            login.downloadError = new GameObject("DownloadError").AddComponent<TMPro.TextMeshProUGUI>();
            login.clearCacheButton = new GameObject("ClearCache").AddComponent<ButtonStyleController>();
            login.notificationModal = new GameObject("Notice").AddComponent<NotificationModalController>();
            GameObject tips = new GameObject("Tips");
            // Built inactive for the same reason as the screen: both references are assigned
            // before the tips controller is enabled.
            tips.SetActive(false);
            login.loadingTipsController = tips.AddComponent<LoadingTipsController>();
            login.loadingTipsController.tipsContainer = new GameObject("TipsContainer");
            login.loadingTipsController.speechBubbleController = new GameObject("TipBubble").AddComponent<SpeechBubbleController>();
            tips.SetActive(true);
            login.downloadQuitMetricsController = new GameObject("DownloadQuitMetrics").AddComponent<Metrics.DownloadQuitMetricsController>();
            return login;
        }

        [Fact]
        public void FailedLoginsAreRetriedWithGrowingDelaysUpToTheCap()
        {
            KrakenConfig config = Resources.Load<KrakenConfig>("Config/KrakenConfig");
            RemoteClientConfiguration server = Resources.Load<RemoteClientConfiguration>("Config/RemoteClientConfiguration");
            // Every login goes to a closed port and fails, which drives the retry loop the test
            // measures.
            server.appServerInsecurePort = ClosedPort();
            config.serverConfiguration = server;
            StartApplication();

            List<float> attempts = new List<float>();
            int failures = 0;
            // Attempts are timed with Time.time, which is game time, so the gaps between entries
            // are the retry delays the client waited in frames, not the network time.
            Application.LogCallback onLog = (message, stackTrace, type) =>
            {
                if (message.Contains("Logging in..."))
                {
                    attempts.Add(Time.time);
                }
                else if (message.StartsWith("Error when logging in"))
                {
                    failures++;
                }
            };
            Application.logMessageReceived += onLog;
            try
            {
                // Activating the login screen starts the first attempt.
                NewLoginScreen().gameObject.SetActive(true);
                // Real-time cap, in case the retries never reach 8 attempts.
                DateTime end = DateTime.UtcNow.AddSeconds(30);
                while (attempts.Count < 8 && DateTime.UtcNow < end)
                {
                    // Game time stands still while an attempt waits for its (real) answer.
                    bool waiting = attempts.Count > failures;
                    // While waiting, a 0 s tick lets the frame run without moving game time;
                    // otherwise time advances by 0.25 s, so a delay can overshoot by up to one
                    // step.
                    Engine.Tick(waiting ? 0f : 0.25f);
                    if (waiting)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
            }
            finally
            {
                // The log event is static, so the handler is removed even when the loop throws,
                // keeping it out of later tests.
                Application.logMessageReceived -= onLog;
            }

            Assert.Equal(8, attempts.Count);
            // Each delay doubles from 2 s and is capped at 60 s: after 32 the next would be 64, so
            // it becomes 60 and stays there. Eight attempts give these seven gaps.
            float[] expected = { 2f, 4f, 8f, 16f, 32f, 60f, 60f };
            for (int i = 0; i < expected.Length; i++)
            {
                // The range allows 0.01 s below and 0.3 s above, covering the 0.25 s frame step by
                // which a delay can be overshot.
                Assert.InRange(attempts[i + 1] - attempts[i], expected[i] - 0.01f, expected[i] + 0.3f);
            }
        }

        /// <summary>The Splash scene's screen controller, with no prefabs of its own.</summary>
        private static void NewSplashScreen()
        {
            GameObject screenObject = new GameObject("KrakenSplashScreenController");
            screenObject.SetActive(false);
            KrakenSplashScreenController screen = screenObject.AddComponent<KrakenSplashScreenController>();
            screen.controlPrefabs = new AbstractViewController[0];
            screen.menuPrefabs = new AbstractMenuController[0];
            screen.hudPrefabs = new AbstractViewController[0];
            screen.dialogPrefabs = new AbstractDialogController[0];
            screen.modalPrefabs = new AbstractModalController[0];
            screen.overlayPrefabs = new AbstractViewController[0];
            screen.popupPrefabs = new AbstractPopupController[0];
            screenObject.SetActive(true);
        }

        /// <summary>Runs frames until the condition holds (answers come from other threads), at most the given real seconds.</summary>
        private static bool RunUntil(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Engine.Tick();
                System.Threading.Thread.Sleep(2);
            }
            // The condition is checked once more after the loop, so a condition that turns true on
            // the last tick before the deadline still counts.
            return condition();
        }

        [Fact]
        public void NewDeviceGetsAnAccountKeepsItsTokenAndDownloadsTheListedBundles()
        {
            // Started on port 0; the test reads the chosen port back from server.Port for every
            // setting.
            GameServerStandIn.GameServer server = new GameServerStandIn.GameServer();
            // A no-op logger keeps the server's lines out of the test output.
            server.Log = line => { };
            server.Start(0);
            try
            {
                // With no stored refresh token the device counts as new, so the login has to
                // create an account.
                PlayerPrefs.DeleteKey("standin_refresh_token");
                KrakenConfig config = Resources.Load<KrakenConfig>("Config/KrakenConfig");
                RemoteClientConfiguration settings = Resources.Load<RemoteClientConfiguration>("Config/RemoteClientConfiguration");
                settings.appServerInsecurePort = server.Port;
                settings.subscriptionServerPort = server.Port;
                // Assets are fetched from the same server's port.
                settings.assetServerFormat = "http://{0}:" + server.Port + "/{1}";
                config.serverConfiguration = settings;
                StartApplication();
                // An empty cache forces every listed bundle to be downloaded rather than found
                // from an earlier test.
                AssetStore.Instance.ClearCache();
                NewSplashScreen();
                NewLoginScreen().gameObject.SetActive(true);

                // Allows up to 20 real seconds for the login and the downloads to finish.
                Assert.True(RunUntil(() => AssetStore.Instance.done, 20));
                Assert.Equal(AssetDownloadStatus.Status.Done, AssetStore.Instance.status.status);
                Assert.True(Singleton<BaseAuthStore>.Instance.isLoggedIn);
                // The refresh token is kept under the server configuration's prefix.
                string refreshToken = PlayerPrefs.GetString("standin_refresh_token", null);
                Assert.False(string.IsNullOrEmpty(refreshToken));
                int userId = UserStore.Instance.gameUser.userId;
                // The bundles the server lists (but the delayed one) are on the device.
                Assert.NotNull(AssetStore.Instance.GetAsset<Sprite>(this, "[Troop]_Archer_Icon"));
                Assert.True(AssetStore.Instance.ShouldAssetExist("[MapTerrain]_Grass"));
                Assert.False(AssetStore.Instance.delayedDone);

                // The next login of the device signs the same user in with the kept token.
                LoginPacket again = null;
                // A second login without resetting anything, answered on a later frame through the
                // success callback; the error callback is ignored.
                SharedAuthManager.Login<LoginPacket>(packet => again = packet, (data, message) => { });
                Assert.True(RunUntil(() => again != null));
                Assert.Equal(userId, again.user.userId);
                // The token stored by the first login is left unchanged by the second.
                Assert.Equal(refreshToken, PlayerPrefs.GetString("standin_refresh_token", null));
            }
            finally
            {
                // The server is stopped even when an assertion fails, so its port and threads do
                // not outlive the test.
                server.Stop();
            }
        }

        [Fact]
        public void BundleDownloadThatFailsEndsOnTheLoginErrorScreen()
        {
            GameServerStandIn.GameServer server = new GameServerStandIn.GameServer();
            server.Log = line => { };
            server.Start(0);
            try
            {
                KrakenConfig config = Resources.Load<KrakenConfig>("Config/KrakenConfig");
                RemoteClientConfiguration settings = Resources.Load<RemoteClientConfiguration>("Config/RemoteClientConfiguration");
                settings.appServerInsecurePort = server.Port;
                settings.subscriptionServerPort = server.Port;
                // The asset server does not answer.
                settings.assetServerFormat = "http://{0}:" + ClosedPort() + "/{1}";
                config.serverConfiguration = settings;
                StartApplication();
                AssetStore.Instance.ClearCache();
                NewSplashScreen();
                LoginController login = NewLoginScreen();
                login.gameObject.SetActive(true);

                // done turns true for a failed download as well, which is why the status is
                // checked separately.
                Assert.True(RunUntil(() => AssetStore.Instance.done, 20));
                // One more frame lets the login screen react to the failure before its views are
                // checked.
                Engine.Tick();
                Assert.True(login.errorContainer.activeSelf);
                Assert.Equal(AssetDownloadStatus.Status.DOWNLOAD_ERROR, AssetStore.Instance.status.status);
                Assert.Contains("Download of", login.downloadError.text);
                // The download view is hidden once the error view is shown.
                Assert.False(login.downloadContainer.activeSelf);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void BankUpdateReachesObserversOncePerServerMessage()
        {
            KrakenApplication application = StartApplication();
            BankStore bank = Singleton<BankStore>.Instance;
            int notifications = 0;
            List<int> points = new List<int>();
            // One observer for any change to the dictionary, and one for the POINTS key only,
            // which gets the old and new value.
            bank.bankAccountAmounts.Observe(() => notifications++);
            bank.bankAccountAmounts.ObserveKey((int)BankAccountType.POINTS, (oldValue, newValue) => points.Add(newValue));

            // One pushed message changes both accounts; the store hears all its hooks in one transaction.
            application.remoteClient.ParseSubscriptionResponse("{\"type\": 0, \"payload\": {\"bank_account\": {\"balance\": 120, \"points\": 35}}}");
            // The parsed message reaches the observers on a later frame, so frames run until the
            // first notification.
            Assert.True(RunUntil(() => notifications > 0));
            // An extra frame makes sure a second, late notification would be counted before the
            // check.
            Engine.Tick();

            Assert.Equal(1, notifications);
            // Only the POINTS change reaches the key observer; the balance change of 120 does not
            // appear here.
            Assert.Equal(new List<int> { 35 }, points);
            Assert.Equal(120, bank.bankAccountAmounts[(int)BankAccountType.BALANCE]);
        }

        [Fact]
        public void LandStateBatchNotifiesOnceAndKeyObserversSeeEachChange()
        {
            StartApplication();
            LandStore land = Singleton<LandStore>.Instance;
            int notifications = 0;
            List<string> changes = new List<string>();
            land.userLandStates.Observe(() => notifications++);
            // Watches land 3 only and records each change as "old>new", with "none" standing for a
            // missing state, so land 4's changes never show up here.
            land.userLandStates.ObserveKey(3, (oldState, newState) =>
                changes.Add((oldState == null ? "none" : oldState.buildingLevel.ToString()) + ">" + (newState == null ? "none" : newState.buildingLevel.ToString())));

            // One server delta with two lands: the store's transaction sends one notification.
            land.ProcessLandStateUpdates(new Dictionary<int, UserLandState>
            {
                { 3, new UserLandState { landId = 3, buildingLevel = 1 } },
                { 4, new UserLandState { landId = 4, buildingLevel = 2 } },
            });
            Assert.Equal(1, notifications);
            // Land 3 did not exist before, so its first change reads "none>1".
            Assert.Equal(new List<string> { "none>1" }, changes);

            // A null in the delta removes the land.
            land.ProcessLandStateUpdates(new Dictionary<int, UserLandState> { { 3, null } });
            // The removal counts as a second notification and as the change "1>none".
            Assert.Equal(2, notifications);
            Assert.Equal(new List<string> { "none>1", "1>none" }, changes);
            Assert.False(land.userLandStates.ContainsKey(3));
            Assert.True(land.userLandStates.ContainsKey(4));

            // A delta that changes nothing notifies nobody.
            land.ProcessLandStateUpdates(new Dictionary<int, UserLandState>());
            // Still 2: the empty delta sent no notification.
            Assert.Equal(2, notifications);
        }

        [Fact]
        public void ResearchPrerequisitesFromTheTechTreeAreMetOnlyWhenTheirSetsAre()
        {
            StartApplication();
            // All of: research 5 at level 2, and any one of research 6 or 7 at level 1.
            string json = "{\"requirements\": {\"type\": 100, \"prerequisites\": [" +
                "{\"type\": 3, \"prerequisite_id\": 5, \"operand\": 2}, " +
                "{\"type\": 101, \"prerequisites\": [{\"type\": 3, \"prerequisite_id\": 6, \"operand\": 1}, {\"type\": 3, \"prerequisite_id\": 7, \"operand\": 1}]}]}}";
            PrerequisiteSet prerequisites = JsonConvert.DeserializeObject<PrerequisiteSet>(json, JsonSerializationUtility.SerializerSettings);
            // The store's dictionary of researched levels, which AreMet reads; writing into it
            // changes the outcome of the next call.
            ObservableDictionary<int, UserRequirement> researched = Singleton<RequirementStore>.Instance.userRequirements;

            // Nothing researched yet, so both parts fail.
            Assert.False(prerequisites.AreMet(false));
            researched[5] = new UserRequirement { requirementId = 5, level = 2 };
            // Research 5 is at level 2, but neither 6 nor 7 is researched, so the "any one of"
            // part still fails.
            Assert.False(prerequisites.AreMet(false));
            researched[7] = new UserRequirement { requirementId = 7, level = 1 };
            // Research 7 at level 1 satisfies the "any one of" part, so both parts now hold.
            Assert.True(prerequisites.AreMet(false));
            researched[5] = new UserRequirement { requirementId = 5, level = 1 };
            // Lowering research 5 to level 1 misses its operand of 2, so the whole set fails
            // again.
            Assert.False(prerequisites.AreMet(false));

            // A set with a condition this client does not know is never met.
            PrerequisiteSet unknown = JsonConvert.DeserializeObject<PrerequisiteSet>("{\"weather\": {\"type\": 3, \"prerequisite_id\": 1, \"operand\": 1}}", JsonSerializationUtility.SerializerSettings);
            Assert.False(unknown.AreMet(false));
        }

        /// <summary>The collection view's item pool, set up as CollectionView sets it up.</summary>
        private static ObjectPool NewCollectionItemPool()
        {
            // The template item is kept inactive, so it never runs itself; the pool hands out
            // copies and activates them.
            GameObject poolObject = new GameObject("CollectionItemPool");
            poolObject.SetActive(false);
            ObjectPool pool = poolObject.AddComponent<ObjectPool>();
            pool.pooledObject = new GameObject("CollectionItem");
            pool.pooledObject.AddComponent<RectTransform>();
            pool.pooledObject.AddComponent<CollectionViewItem>().reparentOnReturn = false;
            pool.pooledObject.SetActive(false);
            pool.grows = true;
            poolObject.SetActive(true);
            return pool;
        }

        [Fact]
        public void CollectionItemGivenBackIsSwitchedOffAndHandedOutAgain()
        {
            ObjectPool pool = NewCollectionItemPool();

            CollectionViewItem first = pool.GetObject<CollectionViewItem>();
            CollectionViewItem second = pool.GetObject<CollectionViewItem>();
            // Nothing has been given back yet, so the second request gets a different item.
            Assert.NotSame(first, second);
            Assert.True(first.gameObject.activeSelf);

            // Destroy on a pooled item returns true and hands the item back to the pool instead of
            // destroying it: it is switched off and its index reset to -1.
            Assert.True(first.Destroy());
            Assert.False(first.gameObject.activeSelf);
            Assert.Equal(-1, first.index);

            // The item given back is the one handed out next.
            Assert.Same(first, pool.GetObject<CollectionViewItem>());
            Assert.True(first.gameObject.activeSelf);

            // Reset switches off every item the pool handed out, so either of the two can be
            // handed out again.
            pool.Reset();
            Assert.False(first.gameObject.activeSelf);
            Assert.False(second.gameObject.activeSelf);
            CollectionViewItem again = pool.GetObject<CollectionViewItem>();
            Assert.True(again == first || again == second);
        }

        [Fact]
        public void DisplayOverrideConditionComparesTheValueWithItsOperand()
        {
            PrerequisiteDisplayOverrideItem item = JsonConvert.DeserializeObject<PrerequisiteDisplayOverrideItem>(
                "{\"title\": \"Town hall\", \"prerequisite_id\": 7, \"operand\": 5, \"prereq_type\": \"GREATER_EQUAL\"}",
                JsonSerializationUtility.SerializerSettings);
            // The display override turned into a plain condition on prerequisite 7 against operand
            // 5.
            BasicPrerequisite condition = item.asBasic();

            int key = 0;
            int value = 0;
            // The player's value 4 is below the operand 5, so the check fails; the ref arguments
            // receive the prerequisite id 7 and the operand 5.
            Assert.False(condition.Eval(new Dictionary<int, int> { { 7, 4 } }, ref key, ref value));
            Assert.Equal(7, key);
            Assert.Equal(5, value);
            // Value 5 meets GREATER_EQUAL against 5.
            Assert.True(condition.Eval(new Dictionary<int, int> { { 7, 5 } }, ref key, ref value));
            // A value the player does not have counts as 0.
            Assert.False(condition.Eval(new Dictionary<int, int>(), ref key, ref value));

            // Without a comparison the override accepts any value.
            BasicPrerequisite any = JsonConvert.DeserializeObject<PrerequisiteDisplayOverrideItem>(
                "{\"prerequisite_id\": 7, \"operand\": 5}", JsonSerializationUtility.SerializerSettings).asBasic();
            // With no prereq_type the condition holds even with no value at all.
            Assert.True(any.Eval(new Dictionary<int, int>(), ref key, ref value));
        }
    }
}
