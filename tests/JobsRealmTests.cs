using System;
using System.Collections.Generic;
using System.Linq;
using GameServerStandIn;
using JALMELIO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static GameSession;

/// <summary>
/// The realm jobs through the game's own stores, services and managers against the
/// server stand-in: browsing the map, sending and managing marches, shields and teleports, pins.
/// </summary>
[Collection("Engine")]
public class JobsRealmTests
{
    private const int SPEARMAN = 5001;

    /// <summary>Another player, whose city stands at (x, y).</summary>
    private static Account Rival(GameSession session, int x, int y)
    {
        Account rival;
        lock (session.Server.State)
        {
            rival = session.Server.State.CreateAccount("Rival");
            Jobs.RealmOf(rival)["x"] = x;
            Jobs.RealmOf(rival)["y"] = y;
        }
        return rival;
    }

    private static Site CitySite(int userId)
    {
        return RealmStore.Instance.sites.GetValueOrDefault(RealmObject.GetObjectKey((int)SiteType.USER_CITY, userId));
    }

    /// <summary>Another player's city at (x, y), browsed to until the realm shows it.</summary>
    private static Site RivalCityInView(GameSession session, int x, int y, out Account rival)
    {
        Account created = Rival(session, x, y);
        Browse(x, y);
        Assert.True(GameSession.RunUntil(() => CitySite(created.UserId) != null, 10));
        rival = created;
        return CitySite(created.UserId);
    }

    /// <summary>The map around (x, y), as the player goes to the realm and scrolls there: the realm view polls it as its camera moves.</summary>
    private static void Browse(int x, int y)
    {
        ToTheRealm();
        NavigationController.Instance.realmCameraController.CenterAt(x, y);
        Assert.True(GameSession.RunUntil(() => !RealmStore.Instance.Paused, 10));
    }

    /// <summary>Runs a remote call of the game and waits for its answer; the failure's message, or null on success.</summary>
    private static string Call(Action<Action, Action<string>> call)
    {
        bool done = false;
        string failure = null;
        call(() => done = true, message => { failure = message ?? string.Empty; done = true; });
        Assert.True(GameSession.RunUntil(() => done, 20), "no answer");
        return failure;
    }

    private static RemoteFailureCallback<JObject> Failed(Action<string> failed)
    {
        return (data, message) => failed(message);
    }

    /// <summary>Time passes until the game's own poll at a march's end brings the change (a near target: seconds).</summary>
    private static void Until(Func<bool> condition, GameSession session)
    {
        Assert.True(GameSession.RunUntil(condition, 30), session.Trace);
    }

    private static Account Me(GameSession session)
    {
        return session.Server.State.Accounts.First(a => a.UserId == UserStore.Instance.gameUser.userId);
    }

    private static ulong CityTroops(int troopId)
    {
        return Singleton<TroopStore>.Instance.cityTroops.GetValueOrDefault(troopId);
    }

    [Fact]
    public void BrowsingTheRealmShowsTheCitiesAroundWithTheirOwners()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Assert.NotNull(own);
        Assert.True(own.OwnedByMe);
        Account rival = Rival(session, 200, 200);
        Assert.Null(CitySite(rival.UserId));

        Browse(200, 200);
        Assert.True(GameSession.RunUntil(() => CitySite(rival.UserId) != null, 10));
        Site site = CitySite(rival.UserId);
        Assert.Equal("Rival", site.displayName);
        Assert.Equal(new RealmCoordinate(200, 200), site.Coordinate);
        Assert.False(site.OwnedByMe);
        Assert.Same(site, RealmStore.Instance.GetSiteAt(200, 200));

        // The realm view finds it walking the map's tiles: on the isle, in the badlands.
        Assert.Contains(site, RealmStore.Instance.GetSitesInRange(new RealmRange { Left = 197, Right = 203, Bottom = 197, Top = 203 }));
        Assert.Equal("Badlands", WorldService.GetBiomeName(site.x, site.y));
    }

    [Fact]
    public void AnAttackMarchTakesTroopsOutFightsAtTheCityAndBringsTheSurvivorsAndLootHome()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 2, own.y, out Account rival);
        ulong before = CityTroops(SPEARMAN);
        lock (session.Server.State)
        {
            // A weakly held city: the attack wins.
            rival.City["user_troops"]["0"]["1"]["amount"] = new JObject { [SPEARMAN.ToString()] = 20 };
        }
        long rivalGold = rival.City["resources"]["1"].Value<long>("amount");

        // The site's attack button is actionable (the map lets the march go), then the march dialog's attack button sends it.
        Assert.True(WorldService.CanMarch(target.x, target.y, MarchType.USER_OFFENSIVE_STATIC));
        UserMarchPacket packet = null;
        Assert.Null(Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 100 }, { 5002, 0 } }, 0, null, p => { packet = p; ok(); }, Failed(failed))));
        March march = packet.RequestMarch;
        Assert.NotNull(march);
        Assert.Equal(MarchType.USER_OFFENSIVE_STATIC, march.marchType);
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.ContainsKey(march.key), 5));
        Assert.Equal(before - 100, CityTroops(SPEARMAN));
        Assert.Equal("Rival", march.targetName);
        Assert.True(march.recallable);
        float gold = Singleton<ResourceStore>.Instance.serverResources[1].amount;

        // At the city: the defenders fall, the march turns home with loot.
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(march.key)?.returning == true, session);
        Assert.True(rival.City["user_troops"]["0"]["1"]["amount"].Value<ulong?>(SPEARMAN.ToString()).GetValueOrDefault() < 20);
        Assert.True(rival.City["resources"]["1"].Value<long>("amount") < rivalGold);
        March back = RealmStore.Instance.userMarches[march.key];
        Assert.Contains(back.components, c => c.componentType == RealmComponentType.RESOURCE);

        // Both sides get the battle report; the attacker opens it from the report inbox.
        Assert.NotNull(rival.City["combats"][march.objectId.ToString()]);
        Assert.True(GameSession.RunUntil(() => Singleton<NoticeStore>.Instance.notices.Values.Any(n => n.type == NoticeType.COMBAT), 10));
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnReportsButtonClick();
        CombatDialogController inbox = Shown<CombatDialogController>();
        Assert.True(GameSession.RunUntil(() => Singleton<CombatStore>.Instance.combatResults.GetValueOrDefault(march.objectId)?.completed == true, 10));
        ((CombatDialogItemController)inbox.tableView.GetCellAtRow(0)).OnViewButtonClicked();
        BattleReportDialogController battle = Shown<BattleReportDialogController>();
        Assert.True(session.Errors.Length == 0, session.Trace);
        Combat report = Singleton<CombatStore>.Instance.combatResults[march.objectId];
        Assert.True(report.attackerSuccess);
        Assert.Equal("Rival", report.defenderName);
        // It shows each side's power (our 100 spearmen's attack, the rival's 20's defence) and troops, and the gold we took.
        ulong fallen = 20UL - rival.City["user_troops"]["0"]["1"]["amount"].Value<ulong?>(SPEARMAN.ToString()).GetValueOrDefault();
        Assert.Equal(new[] { "1,000", "240" }, new[] { battle.userSide.powerText.text, battle.enemySide.powerText.text });
        Assert.Equal(100L, report.processedData.attacker.all.troopTotalCount);
        Assert.Equal(fallen.ToString(), battle.enemySide.totalTroopKilledLayout.count.text.TrimStart('-'));
        Assert.Equal((20 - fallen).ToString(), battle.enemySide.totalTroopSurvivedLayout.count.text);
        Assert.Equal(report.processedData.attacker.all.troopSurvivedCount.ToString(), battle.userSide.totalTroopSurvivedLayout.count.text);
        Assert.True(battle.resourceLootContainer.activeSelf);
        // Its participants' tab, tapped, shows their table in the overview's place, and its overview's tab the overview again.
        Tap(battle.participantTab);
        Assert.True(battle.participantTableView.gameObject.activeSelf && !battle.overviewScrollRect.gameObject.activeSelf);
        Tap(battle.overviewTab);
        Assert.True(battle.overviewScrollRect.gameObject.activeSelf && !battle.participantTableView.gameObject.activeSelf);
        Assert.Equal(rivalGold - rival.City["resources"]["1"].Value<long>("amount"), report.processedData.userResources[ResourceType.GOLD]);
        // The fallen defenders count on the kills leaderboard.
        LeaderboardPacket kills = null;
        LeaderboardManager.GetUserTroopkillLeaderboard(p => kills = p);
        Assert.True(GameSession.RunUntil(() => kills != null, 10));
        Assert.Equal(20UL - rival.City["user_troops"]["0"]["1"]["amount"].Value<ulong?>(SPEARMAN.ToString()).GetValueOrDefault(), kills.userTroopkillLeaderboardUserInfo.score);

        // Home: the survivors rejoin the city, the march is gone.
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(march.key), session);
        Assert.InRange(CityTroops(SPEARMAN), before - 100 + 1, before);
        Assert.True(Singleton<ResourceStore>.Instance.serverResources[1].amount > gold);
    }

    [Fact]
    public void AnAttackOnThePlayersCityIsSeenAsItSetsOut()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account rival = Rival(session, own.x + 12, own.y);
        Assert.True(GameSession.RunUntil(() => session.ServerLog.Any(l => l.Contains("SUBSCRIBE /game/subscribe/segment/")), 20));

        var form = new Dictionary<string, List<string>>
        {
            { "target_type", new List<string> { "100" } }, { "target_id", new List<string> { own.objectId.ToString() } },
            { "target_x", new List<string> { own.x.ToString() } }, { "target_y", new List<string> { own.y.ToString() } },
            { "heroes", new List<string> { "[]" } }, { "troops", new List<string> { "{\"5001\":50}" } }, { "departure_delay", new List<string> { "0" } },
        };
        Reply sent = session.Server.Dispatch(new Request("game/world/send_user_offensive_march", form, rival));
        Assert.Equal(200, sent.Status);
        var key = RealmObject.GetObjectKey((int)MarchType.USER_OFFENSIVE_STATIC, sent.Body.Value<int>("request_march_id"));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.ContainsKey(key), 10));
        March hostile = RealmStore.Instance.marches[key];
        Assert.False(hostile.OwnedByMe);
        Assert.Equal(own.objectId, hostile.destinationSiteObjectId);

        // The rival speeds it up: the player's game follows it to its new arrival and sees it turn there, before the old one.
        int slow = hostile.destinationTime;
        JObject fast = Send(session, rival, "game/points/buy_march_speedup/", ("march_type", (int)hostile.marchType), ("march_id", hostile.objectId));
        int arrival = fast["world_state"]["marches"][(int)hostile.marchType + "," + hostile.objectId].Value<int>("destination_time");
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches[key].destinationTime == arrival, 10));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.GetValueOrDefault(key)?.returning != false, 30), session.Trace);
        Assert.InRange(ServerState.Now, arrival, slow - 1);

        // A second attack the rival recalls: the player's game sees it turn home at once.
        sent = session.Server.Dispatch(new Request("game/world/send_user_offensive_march", form, rival));
        key = RealmObject.GetObjectKey((int)MarchType.USER_OFFENSIVE_STATIC, sent.Body.Value<int>("request_march_id"));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.ContainsKey(key), 10));
        Send(session, rival, "game/world/recall_user_march", ("march_type", (int)MarchType.USER_OFFENSIVE_STATIC), ("march_id", sent.Body.Value<int>("request_march_id")));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.marches.GetValueOrDefault(key)?.returning != false, 5), session.Trace);
    }

    [Fact]
    public void AnAttackOnThePlayersCitySeenInTheRealmHasItsTargetMarkedOverThePlayersCity()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        RivalCityInView(session, own.x + 4, own.y, out Account rival);

        // The rival's attack on the player's city: the realm view draws its line with the target marked over the
        // player's city, not over the rival's city it sets out from.
        JObject sent = Send(session, rival, "game/world/send_user_offensive_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", own.objectId),
            ("target_x", own.x), ("target_y", own.y), ("heroes", "[]"), ("troops", "{\"5001\":50}"), ("departure_delay", 0));
        RealmKey key = RealmObject.GetObjectKey((int)MarchType.USER_OFFENSIVE_STATIC, sent.Value<int>("request_march_id"));
        RealmIndicatorsController indicators = UnityEngine.Object.FindObjectOfType<RealmIndicatorsController>();
        MarchLineController line = null;
        Until(() => RealmStore.Instance.marches.ContainsKey(key)
            && (line = indicators.MarchLineControllerPool.GetComponentsInChildren<MarchLineController>().FirstOrDefault(l => l.targetRenderer.enabled)) != null, session);
        Vector2 city = RealmLayoutTileController.GetTilePosition(own.x, own.y);
        Assert.Equal(city.x, line.targetTransform.localPosition.x, 3);
        Assert.Equal(city.y + 0.85f, line.targetTransform.localPosition.y, 3);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AMarchTheServerRefusesLeavesTheCityAsItWas()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account rival = Rival(session, own.x + 1, own.y + 1);
        Browse(own.x, own.y);
        Assert.True(GameSession.RunUntil(() => CitySite(rival.UserId) != null, 10));
        Site target = CitySite(rival.UserId);
        ulong before = CityTroops(SPEARMAN);

        // More troops than the city has.
        string refused = Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, before + 1 } }, 0, null, p => ok(), Failed(failed)));
        Assert.Contains("Not enough troops", refused);

        // A shielded city cannot be attacked.
        lock (session.Server.State)
        {
            Jobs.RealmOf(rival)["shield_expiry_time"] = ServerState.Now + 3600;
        }
        refused = Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 10 } }, 0, null, p => ok(), Failed(failed)));
        Assert.Contains("shield", refused);

        // Reinforcing is for clan mates only.
        refused = Call((ok, failed) => WorldManager.SendUserDefensiveMarch(target.objectType, target.objectId, target.x, target.y,
            new Dictionary<int, ulong> { { SPEARMAN, 10 } }, p => ok(), Failed(failed)));
        Assert.Contains("clan mates", refused);

        Assert.Equal(before, CityTroops(SPEARMAN));
        Assert.Empty(RealmStore.Instance.userMarches);
        Assert.Empty((JObject)Me(session).Realm["marches"]);
    }

    [Fact]
    public void AClanMateIsReinforcedWithinItsCitysRoomUntilTheReinforcementIsSentBackAndCannotBeAttacked()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account mate = Rival(session, own.x + 2, own.y + 2);
        var form = new Dictionary<string, List<string>>
        {
            { "name", new List<string> { "Krakens" } }, { "tag", new List<string> { "KRK" } }, { "description", new List<string> { "we sail" } },
            { "auto_accept_join", new List<string> { "True" } }, { "allow_join", new List<string> { "True" } }, { "use_points", new List<string> { "True" } },
        };
        int groupId = session.Server.Dispatch(new Request("game/group/create_group/", form, mate)).Body["group_info"].Value<int>("group_id");
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20));
        Browse(own.x + 2, own.y + 2);
        Assert.True(GameSession.RunUntil(() => CitySite(mate.UserId)?.OwnedByMyClan == true, 10));
        Site target = CitySite(mate.UserId);
        ulong before = CityTroops(SPEARMAN);

        Assert.Contains("clan mate", Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 10 } }, 0, null, p => ok(), Failed(failed))));

        // The mate's city holds what its town hall grants. The defend button of the mate's city menu opens
        // the march dialog, whose defend button sends what it filled, within that room, with no warning;
        // on arrival the troops stay at the mate's city.
        Assert.Equal(1000UL, target.GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_CAP));
        KrakenScreenController.Instance.ShowRealmMenu(target, true);
        MenuButtons().OnDefendButtonClicked();
        SetupMarchDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<SetupMarchDialogController>()) != null, 5));
        dialog.OnDefendPressed();
        March reinforcement = null;
        Assert.True(GameSession.RunUntil(() => (reinforcement = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.marchType == MarchType.USER_DEFENSIVE)) != null, 10));
        Assert.DoesNotContain("too many troops", UnityEngine.Object.FindObjectOfType<AlertModalController>()?.message.text ?? string.Empty);
        ulong sent = reinforcement.GetAccumulatedComponentSize(RealmComponentType.TROOP);
        Assert.True(sent > 0);
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(reinforcement.key)?.inSite == true, session);
        Assert.Equal(sent, CitySite(mate.UserId).GetAccumulatedComponentSize(RealmComponentType.SITE_REINFORCEMENT_SIZE));

        // The mate sends it back; it comes home with every troop.
        Assert.Equal(200, session.Server.Dispatch(new Request("game/world/return_other_user_march", new Dictionary<string, List<string>>
        {
            { "march_type", new List<string> { ((int)reinforcement.marchType).ToString() } }, { "march_id", new List<string> { reinforcement.objectId.ToString() } },
        }, mate)).Status);
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(reinforcement.key)?.returning == true, session);
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(reinforcement.key), session);
        Assert.Equal(before, CityTroops(SPEARMAN));
    }

    [Fact]
    public void ARallyWaitsForItsChosenDurationBeforeMarching()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 2, own.y, out Account rival);
        var troops = new Dictionary<int, ulong> { { SPEARMAN, 10 } };

        Assert.Contains("rally duration", Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            troops, 0, 123, p => ok(), Failed(failed))));
        int duration = Singleton<ConfigStore>.Instance.GameConfig.val.rallyDurations.First();
        UserMarchPacket packet = null;
        Assert.Null(Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            troops, 0, duration, p => { packet = p; ok(); }, Failed(failed))));
        March rally = packet.RequestMarch;
        Assert.True(rally.isRallyInitiator);
        Assert.True(rally.delayed);
        Assert.Equal(duration, rally.DepartureDelay);
        Assert.False(rally.startedMarching);

        // At its end it sets out, fights at the city and comes home by itself.
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(rally.key)?.returning == true, session);
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(rally.key), session);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void MarchesAreRecalledAndSpedUpForJewels()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 20, own.y, out Account rival);
        ulong before = CityTroops(SPEARMAN);
        int jewels = Singleton<BankStore>.Instance.bankAccountAmounts[2];
        JObject pricing = (JObject)session.Server.State.Config["pricing"];

        UserMarchPacket packet = null;
        Assert.Null(Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 30 } }, 0, null, p => { packet = p; ok(); }, Failed(failed))));
        March march = packet.RequestMarch;
        Assert.True(march.speedable);

        // Speeding up: the rest of the way goes faster, the march is marked, the jewels are taken.
        var button = new GameObject("MarchButton");
        WorldService.SpeedupUserMarchCall(button, march);
        Confirm();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches[march.key].isSpeededUp, 10));
        March fast = RealmStore.Instance.userMarches[march.key];
        Assert.True(fast.isSpeededUp);
        Assert.True(fast.destinationTime < march.destinationTime);
        Assert.Equal(jewels - pricing.Value<int>("march_speedup_point_cost"), Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.NotNull(Call((ok, failed) => PointsManager.BuyMarchSpeedup(march.objectType, march.objectId, p => ok(), Failed(failed), true)));

        // Recalling turns it home from where it is, for the recall price.
        WorldService.RecallUserMarchCall(button, fast);
        Confirm();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches[march.key].returning, 10));
        Assert.False(RealmStore.Instance.userMarches[march.key].recallable);
        Assert.Equal(jewels - pricing.Value<int>("march_speedup_point_cost") - pricing.Value<int>("recall_point_cost"), Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        Assert.NotNull(Call((ok, failed) => WorldManager.RecallUserMarch((int)march.marchType, march.objectId, data => ok(), Failed(failed))));

        Until(() => !RealmStore.Instance.userMarches.ContainsKey(march.key), session);
        Assert.Equal(before, CityTroops(SPEARMAN));
    }

    /// <summary>Presses the button of the cost confirmation the game shows, as the player does.</summary>
    private static void Confirm()
    {
        CostConfirmationModalController modal = null;
        Assert.True(GameSession.RunUntil(() => (modal = UnityEngine.Object.FindObjectOfType<CostConfirmationModalController>()) != null && modal.gameObject.activeInHierarchy, 5), "no confirmation shown");
        modal.OnButtonClicked();
    }

    [Fact]
    public void AScoutCostsGoldByTheCitysLevelGoesToTheCityAndTurnsBack()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account rival = Rival(session, own.x + 2, own.y);
        lock (session.Server.State)
        {
            rival.City["user_lands"]["1"]["building_level"] = 3;
        }
        Browse(own.x + 2, own.y);
        Assert.True(GameSession.RunUntil(() => CitySite(rival.UserId) != null, 10));
        Site target = CitySite(rival.UserId);
        long gold = Me(session).City["resources"]["1"].Value<long>("amount");

        // A city a level above the scout's costs the next step of the scouting price, as the client reckons it.
        Assert.Equal(3, target.level);
        Assert.Equal(Singleton<ConfigStore>.Instance.GameConfig.val.pricing.scoutRes1Costs[1], Singleton<ConfigStore>.Instance.GetScoutCost(target));

        // The rival's city menu's scout button, its cost shown beside it, sends the scouts.
        KrakenScreenController.Instance.ShowRealmMenu(target, true);
        Assert.True(MenuButtons().scoutCostContainer.activeSelf);
        MenuButtons().OnScoutButtonClicked();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.Values.Any(m => m.marchType == MarchType.USER_SCOUTING), 10));
        March scout = RealmStore.Instance.userMarches.Values.Single();
        Assert.Equal(target.objectId, scout.destinationSiteObjectId);
        Assert.Equal(gold - Singleton<ConfigStore>.Instance.GetScoutCost(target), Me(session).City["resources"]["1"].Value<long>("amount"));

        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(scout.key)?.returning == true, session);

        // The scouts' report, opened from the report inbox: what stands in the rival's city.
        Assert.True(GameSession.RunUntil(() => Singleton<NoticeStore>.Instance.notices.Values.Any(n => n.type == NoticeType.SCOUT), 10));
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnReportsButtonClick();
        CombatDialogController inbox = Shown<CombatDialogController>();
        Assert.True(GameSession.RunUntil(() => Singleton<CombatStore>.Instance.scoutResults.ContainsKey(scout.objectId), 10));
        ((CombatDialogItemController)inbox.tableView.GetCellAtRow(0)).OnViewButtonClicked();
        ScoutReportDialogController report = Shown<ScoutReportDialogController>();
        ScoutResult seen = Singleton<CombatStore>.Instance.scoutResults[scout.objectId];
        Assert.Equal("Rival", seen.targetName);
        Assert.Equal(120, seen.troops.Single(t => t.troopId == SPEARMAN).amount);
        Assert.Equal(rival.City["resources"]["1"].Value<long>("amount"), seen.res1);
        Assert.Equal("Rival", report.usernameText.text);
        // The banner's power is the rival's power, not its troops' summed attack.
        Assert.NotEqual(seen.attack, seen.power);
        Assert.Equal(KrakenUtility.FormatDecimal(seen.power, KrakenUtility.NameOfNumber.NONE, false), report.powerText.text);
        Assert.Equal(seen.troops.Count, report.GetComponentsInChildren<ScoutReportDialogTroopItemController>().Length);
        // Each troop's row shows a troop's attack, defence and load.
        ScoutReportDialogTroopItemController spearmen = report.GetComponentsInChildren<ScoutReportDialogTroopItemController>().Single(row => row.nameCountText.text.StartsWith("Spearman"));
        Assert.Equal(new[] { "10", "12", "8" }, new[] { spearmen.attackText.text, spearmen.defenceText.text, spearmen.loadText.text });
        // Closed with its back button, its rows go back to their pools.
        report.OnBackButtonClicked();
        Assert.True(GameSession.RunUntil(() => !report.gameObject.activeInHierarchy, 5));
        Assert.DoesNotContain(report.GetComponentsInChildren<ScoutReportDialogTroopItemController>(true), row => row.gameObject.activeSelf);
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(scout.key), session);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    [Fact]
    public void ResourcesSentToAClanMateArriveThereLessTheTaxAndTheCartsComeBackEmpty()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account mate = Rival(session, own.x + 3, own.y);
        int groupId = Send(session, mate, "game/group/create_group/", ("name", "Seven"), ("tag", "SVN"), ("description", "we send"),
            ("auto_accept_join", "True"), ("allow_join", "True"), ("use_points", "True"))["group_info"].Value<int>("group_id");
        Browse(own.x + 3, own.y);
        Assert.True(GameSession.RunUntil(() => CitySite(mate.UserId) != null, 10));
        Site target = CitySite(mate.UserId);
        Account me = Me(session);
        long food = me.City["resources"]["2"].Value<long>("amount");

        // Not in one clan: refused, nothing taken.
        Assert.Contains("clan mates", Call((ok, failed) => WorldManager.SendUserResourceMarch(target.objectId, target.x, target.y, 0, 500, 0, 0, p => ok(), Failed(failed))));
        Assert.Equal(food, me.City["resources"]["2"].Value<long>("amount"));

        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20));
        Assert.True(GameSession.RunUntil(() => CitySite(mate.UserId)?.OwnedByMyClan == true, 10));
        target = CitySite(mate.UserId);
        // More than the city holds: refused.
        Assert.Contains("Not enough", Call((ok, failed) => WorldManager.SendUserResourceMarch(target.objectId, target.x, target.y, 0, food * 2, 0, 0, p => ok(), Failed(failed))));

        // The starting city's Logistics research lets it send resources, for a tax. The mate's city
        // menu's gifting button opens the send resources dialog: the carts take what was picked; the
        // mate gets it less the tax.
        Assert.True(AttributeStore.Instance.Query(AttributeType.RESOURCE_SENDING_CAP) >= 500);
        long tax = (long)(500 * (AttributeStore.Instance.Query(AttributeType.RESOURCE_SENDING_TAX) / 100.0));
        Assert.True(tax > 0);
        KrakenScreenController.Instance.ShowRealmMenu(target, true);
        RealmContextControlSiteButtonItemController buttons = KrakenScreenController.Instance.realmContextControl.contextMenuItems.OfType<RealmContextControlSiteButtonItemController>().Single();
        Assert.True(buttons.giftingButton.gameObject.activeSelf && buttons.giftingButton.Actionable);
        buttons.OnGiftingButtonClicked();
        SendResourcesDialogController dialog = Shown<SendResourcesDialogController>();
        // To the mate, a row a resource, each with its tax; the food row's 500 counts against the carts' cap.
        Assert.Contains("Rival", dialog.recipientText.text);
        Assert.Equal(dialog.GetNumberOfRowsForTableView(dialog.tableView), dialog.tableView.GetComponentsInChildren<SendResourcesDialogItemController>().Count(row => row.taxText.text.StartsWith("Tax")));
        dialog.SetResourceCount(ResourceType.FOOD, 500);
        Assert.StartsWith("500 / ", dialog.carryCapText.text);
        // The food less what production brought it by when it was last counted (it goes on as the carts go).
        double Net(Account a) => a.City["resources"]["2"].Value<double>("amount") - a.City["resources"]["2"].Value<double>("rate") * a.City.Value<int>("resources_updated_at");
        double net, mateNet;
        lock (session.Server.State)
        {
            net = Net(me);
            mateNet = Net(mate);
        }
        dialog.OnSendButtonClicked();
        March carts = null;
        Assert.True(GameSession.RunUntil(() => (carts = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.marchType == MarchType.USER_RESOURCE)) != null, 10));
        Assert.Equal(500UL, carts.GetAccumulatedComponentSize(RealmComponentType.RESOURCE));
        Assert.Equal(net - 500, Net(me), 1.0);

        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(carts.key)?.returning == true, session);
        Assert.Equal(mateNet + 500 - tax, Net(mate), 1.0);
        Assert.Equal(0UL, RealmStore.Instance.userMarches[carts.key].GetAccumulatedComponentSize(RealmComponentType.RESOURCE));
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(carts.key), session);
        Assert.Empty(session.LoggedExceptions);
    }

    private const int EMBERWING = 1;
    private const int ROAST_BOAR = 1010000001;
    private const int EMBER_CLAW = 1030000001;

    /// <summary>
    /// A new player in the city with the Emberwing's egg (the first feat's) and, with the hoard, what
    /// the store's Dragon Hoard brings: twenty shards more, roast boars, three Ember Claws and a Stone of Study.
    /// </summary>
    private static GameSession WithEgg(bool hoard = false)
    {
        var session = new GameSession();
        session.BootToCity();
        GameSession.CollectTheFirstFeat();
        if (hoard)
        {
            GameSession.BuyTheDragonHoard();
        }
        return session;
    }

    private static UserHero Dragon()
    {
        return Singleton<HeroStore>.Instance.userHeroes.GetValueOrDefault(EMBERWING);
    }

    [Fact]
    public void ADragonIsHatchedFedToHigherLevelsAndRankedUp()
    {
        using var session = WithEgg(hoard: true);
        Assert.False(Dragon().active);
        var spire = new GameObject("DragonSpire");

        // As the dragon spire's hatch button does.
        bool hatched = false;
        HeroService.HeroHireStart(spire, EMBERWING, () => hatched = true);
        Assert.True(GameSession.RunUntil(() => hatched && Dragon().active, 10));
        Assert.Equal(new[] { 1, 1, 1 }, new[] { Dragon().heroRank, Dragon().heroTier, Dragon().level });
        Assert.Contains(EMBERWING, Singleton<HeroStore>.Instance.ownedHeroTypes);

        // Its tier gives its troops 1% attack a level; its rank's ability trains the city's troops 10% faster, as the client reckons it and as the server times it.
        Assert.Equal(1, Dragon().GetAttributes()["troop_attack_bonus"]);
        Assert.Equal(55, AttributeStore.Instance.Query(AttributeType.TRAINING_TIMER, 60));
        TroopService.TrainTroops(spire, Singleton<TechTreeStore>.Instance.techTree.troops[SPEARMAN], 10);
        Assert.True(GameSession.RunUntil(() => Singleton<TroopStore>.Instance.troopTrainings.ContainsKey(SPEARMAN), 10));
        Assert.Equal(55, Singleton<TroopStore>.Instance.troopTrainings[SPEARMAN].completionDate - Singleton<TroopStore>.Instance.troopTrainings[SPEARMAN].startDate);

        // Feeding three boars (150 experience) takes it past level 2 (100).
        var boar = (DragonFoodCounterUnit)Singleton<TechTreeStore>.Instance.techTree.items[ROAST_BOAR];
        bool fed = false;
        HeroService.FeedHero(spire, EMBERWING, new Dictionary<DragonFoodCounterUnit, int> { { boar, 3 } }, () => fed = true);
        Assert.True(GameSession.RunUntil(() => fed && Dragon().level == 2, 10));
        Assert.Equal(150, Dragon().experience);
        Assert.Equal(2, Singleton<ItemStore>.Instance.userItems[ROAST_BOAR].count);

        // More food than is held is refused by the server too; the dragon stays as it was.
        Assert.NotNull(Call((ok, failed) => HeroManager.FeedHero(EMBERWING, new Dictionary<int, int> { { ROAST_BOAR, 3 } }, data => ok(), Failed(failed))));
        Assert.Equal(150, Dragon().experience);

        // Ranking up: the timer runs, then the dragon is rank 2.
        Assert.True(Dragon().CanRankUp());
        Assert.Null(Call((ok, failed) => HeroManager.RankHero(EMBERWING, 2, true, data => ok(), Failed(failed))));
        Assert.True(Singleton<HeroStore>.Instance.IsProgressTimerRunning());
        Assert.Contains("already powering up", Call((ok, failed) => HeroManager.TierHero(EMBERWING, 2, true, data => ok(), Failed(failed))));
        lock (session.Server.State)
        {
            Me(session).City["hero_rank_timer"]["completion_date"] = ServerState.Now;
        }
        Assert.Null(Call((ok, failed) => HeroManager.GetHeroGamestate(EMBERWING, data => ok(), Failed(failed))));
        Assert.Equal(2, Dragon().heroRank);
        Assert.False(Singleton<HeroStore>.Instance.IsProgressTimerRunning());
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void RelicsFillTheTiersSlotsAtTheirLevelsAndThenTheDragonTiersUp()
    {
        using var session = WithEgg(hoard: true);
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Assert.True(GameSession.RunUntil(() => Dragon()?.active == true, 5));
        var spire = new GameObject("DragonSpire");
        Assert.Null(Call((ok, failed) => HeroManager.FeedHero(EMBERWING, new Dictionary<int, int> { { ROAST_BOAR, 3 } }, data => ok(), Failed(failed))));
        Assert.Equal(2, Dragon().level);

        // As the relic modal equips: the first slot wants level 2, the second level 3.
        bool equipped = false;
        HeroService.EquipRelicInSlot(spire, EMBERWING, 1, () => equipped = true);
        Assert.True(GameSession.RunUntil(() => equipped && Dragon().IsRelicSlotFilled(1), 10));
        Assert.Equal(2, Singleton<ItemStore>.Instance.userItems[EMBER_CLAW].count);
        Assert.False(Dragon().CanTierUp());
        Assert.Contains("level 3", Call((ok, failed) => HeroManager.EquipHero(EMBERWING, 2, EMBER_CLAW + 1, data => ok(), Failed(failed))));

        // The second slot's Ember Scale is crafted by its recipe from the two claws left.
        var scale = (RelicCounterUnit)Singleton<TechTreeStore>.Instance.techTree.items[EMBER_CLAW + 1];
        bool crafted = false;
        HeroService.CraftRelic(spire, scale.id, scale.CraftMap.Values.Single(), 1, () => crafted = true);
        Assert.True(GameSession.RunUntil(() => crafted, 10));
        Assert.Equal(0, Singleton<ItemStore>.Instance.userItems[EMBER_CLAW].count);

        Assert.Null(Call((ok, failed) => HeroManager.FeedHero(EMBERWING, new Dictionary<int, int> { { ROAST_BOAR, 2 } }, data => ok(), Failed(failed))));
        Assert.Null(Call((ok, failed) => HeroManager.EquipHero(EMBERWING, 2, EMBER_CLAW + 1, data => ok(), Failed(failed))));
        Assert.True(Dragon().CanTierUp());

        // The tier-up takes its resources and jewels, runs, and leaves a tier 2 dragon with empty slots.
        int jewels = Singleton<BankStore>.Instance.bankAccountAmounts[2];
        Assert.Null(Call((ok, failed) => HeroManager.TierHero(EMBERWING, 2, true, data => ok(), Failed(failed))));
        Assert.Equal(jewels - 10, Singleton<BankStore>.Instance.bankAccountAmounts[2]);
        lock (session.Server.State)
        {
            Me(session).City["hero_tier_timer"]["completion_date"] = ServerState.Now;
        }
        Assert.Null(Call((ok, failed) => HeroManager.GetHeroGamestate(EMBERWING, data => ok(), Failed(failed))));
        Assert.Equal(2, Dragon().heroTier);
        Assert.Equal(0, Dragon().relicsFilled);
        Assert.Equal(3, Dragon().level);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AnEggWithTooFewShardsIsNotHatched()
    {
        using var session = new GameSession();
        session.BootToCity();
        // The road adventure, its hour gone by, brings five shards: an egg too few to hatch.
        DurationQuestStore adventures = Singleton<DurationQuestStore>.Instance;
        DurationQuest road = null;
        Assert.True(GameSession.RunUntil(() => (road = adventures.QuestInfo?.cityQuests?.FirstOrDefault(q => q.questId == 302)) != null, 10));
        DurationQuestService.StartQuest(new GameObject("Adventures"), road);
        Assert.True(GameSession.RunUntil(() => adventures.FindQuest(QuestType.CITY_TIMER_QUEST, road.id).Started, 10));
        lock (session.Server.State)
        {
            Me(session).City["duration_quests"]["city_quests"].First(q => q.Value<int>("quest_id") == 302)["completion_date"] = ServerState.Now;
        }
        DurationQuestService.CollectQuest(new GameObject("Adventures"), adventures.FindQuest(QuestType.CITY_TIMER_QUEST, road.id), null);
        Assert.True(GameSession.RunUntil(() => Dragon()?.shards == 5, 10));

        string failure = null;
        HeroService.HeroHireStart(new GameObject("DragonSpire"), EMBERWING, null, (data, message) => failure = message);
        Assert.Contains("shards", failure);
        Assert.NotNull(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Assert.False(Dragon().active);
        Assert.False(Me(session).City["user_heroes"][EMBERWING.ToString()].Value<bool>("active"));
    }

    [Fact]
    public void TheCityIsDefendedByTheChosenDragonsAndItsStrengthCounted()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Assert.True(GameSession.RunUntil(() => Dragon().active, 5));

        // As the city defence dialog saves its choice and shows the strength.
        Assert.Null(Call((ok, failed) => CityManager.AssignDefence(new List<int> { EMBERWING }, data => ok(), Failed(failed))));
        Assert.True(Dragon().defending);
        int me = UserStore.Instance.gameUser.userId;
        var troops = new Dictionary<int, Dictionary<int, ulong>> { { me, Singleton<TroopStore>.Instance.cityTroops.BackingDictionary() } };
        CombatStats without = null, with = null;
        Assert.Null(Call((ok, failed) => CombatManager.GetTotalAttack(troops, new Dictionary<int, List<int>> { { me, new List<int>() } }, 100, 2, 1, stats => { without = stats; ok(); }, Failed(failed))));
        Assert.Null(Call((ok, failed) => CombatManager.GetTotalAttack(troops, new Dictionary<int, List<int>> { { me, new List<int> { EMBERWING } } }, 100, 2, 1, stats => { with = stats; ok(); }, Failed(failed))));
        Assert.True(without.totalAttack > 0);
        Assert.True(with.totalAttack > without.totalAttack);

        Assert.Null(Call((ok, failed) => CityManager.AssignDefence(new List<int>(), data => ok(), Failed(failed))));
        Assert.False(Dragon().defending);
        Assert.Contains("do not own", Call((ok, failed) => CityManager.AssignDefence(new List<int> { 99 }, data => ok(), Failed(failed))));
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void DragonstonesAreSetIntoSlotsCraftedToTheNextLevelAndDispelled()
    {
        using var session = new GameSession();
        session.BootToCity();
        var equipment = Singleton<EquipmentStore>.Instance;
        var spire = new GameObject("DragonSpire");

        // The Dragon Hoard's Stone of Study, and the Stone of Building of the new player's chest, unlocked
        // for jewels and collected.
        GameSession.BuyTheDragonHoard();
        ChestService.UnlockingStart(spire, 1);
        Assert.True(GameSession.RunUntil(() => Singleton<ChestStore>.Instance.unlockings.ContainsKey(1), 10));
        Assert.Null(Call((ok, failed) => PointsManager.BuyUnlockingSpeedup(1, data => ok(), Failed(failed))));
        Assert.True(GameSession.RunUntil(() => Singleton<ChestStore>.Instance.lockedChests[1].state == UserRewardContainer.State.COLLECTABLE, 10));
        ChestService.CollectChest(spire, 1);
        Assert.True(GameSession.RunUntil(() => equipment.userEquipment.Count == 2, 10));

        // As the equipment selection dialog sets a stone into the research slot, and takes it out.
        EquipmentService.EquipmentEquip(spire, 1, ExperienceUnitType.DRAGONSTONE, ExperienceUnitSlot.RESEARCH);
        Assert.True(GameSession.RunUntil(() => equipment.equippedEquipment.GetValueOrDefault(ExperienceUnitSlot.RESEARCH)?.id == 1, 10));
        Assert.Contains("does not fit", Call((ok, failed) => EquipmentManager.EquipEquipment(2, ExperienceUnitType.DRAGONSTONE, ExperienceUnitSlot.RESEARCH, null, data => ok(), Failed(failed))));
        EquipmentService.EquipmentUnequip(spire, 1, ExperienceUnitType.DRAGONSTONE, ExperienceUnitSlot.RESEARCH);
        Assert.True(GameSession.RunUntil(() => equipment.equippedEquipment.GetValueOrDefault(ExperienceUnitSlot.RESEARCH) == null, 10));

        // The Stone of Building set: the farm's upgrade takes less time, as the client reckons it and as the server times it.
        float before = BuildingConstructability.Get(2, 1002, 2).constructionTime;
        EquipmentService.EquipmentEquip(spire, 2, ExperienceUnitType.DRAGONSTONE, ExperienceUnitSlot.BUILDING);
        Assert.True(GameSession.RunUntil(() => equipment.equippedEquipment.GetValueOrDefault(ExperienceUnitSlot.BUILDING)?.id == 2, 10));
        float after = BuildingConstructability.Get(2, 1002, 2).constructionTime;
        Assert.True(after < before);
        LandService.ConstructionUpgrade(spire, 2);
        Assert.True(GameSession.RunUntil(() => LandStore.Instance.lands[2].construction != null, 10));
        Assert.Equal(after, LandStore.Instance.lands[2].construction.completionDate - LandStore.Instance.lands[2].construction.startDate);

        // Crafting to level 2: the level's resources are taken, the craft runs, then the stone is level 2.
        long gold = Me(session).City["resources"]["1"].Value<long>("amount");
        Assert.Contains("more experience", Call((ok, failed) => EquipmentManager.CraftEquipment(2, 2, false, data => ok(), Failed(failed))));
        EquipmentService.CraftingStart(spire, 1, 2);
        Assert.True(GameSession.RunUntil(() => equipment.crafts.Count == 1, 10));
        Assert.Equal(gold - 500, Me(session).City["resources"]["1"].Value<long>("amount"));
        Assert.Contains("currently being crafted", Call((ok, failed) => EquipmentManager.CraftEquipment(2, 2, false, data => ok(), Failed(failed))));
        Assert.Null(Call((ok, failed) => PointsManager.BuyCraftingSpeedup(1, data => ok(), Failed(failed))));
        Assert.True(GameSession.RunUntil(() => equipment.crafts.Count == 0 && equipment.userEquipment[1].level == 2, 10));
        Assert.Equal(0, equipment.userEquipment[1].experience);

        // Dispelling the other stone gives back what it is worth: its level's 10 experience and its own 10, times 200 gold.
        bool dispelled = false;
        EquipmentService.EquipmentDispel(spire, 2, ExperienceUnitType.DRAGONSTONE, ExperienceUnitSlot.BUILDING, () => dispelled = true);
        Assert.True(GameSession.RunUntil(() => dispelled && !equipment.userEquipment.ContainsKey(2), 10));
        Assert.Equal(gold - 500 + (10 + 10) * 200, Me(session).City["resources"]["1"].Value<long>("amount"));
    }

    [Fact]
    public void AMonsterOnTheMapIsSlainByAnAttackLedByADragonWhoGainsItsExperience()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        // The hatched dragon's reveal, tapped away.
        DragonRevealModalController reveal = Shown<DragonRevealModalController>();
        Assert.True(GameSession.RunUntil(() => { reveal.OnModalClicked(); return !reveal.gameObject.activeInHierarchy; }, 10));
        Site own = RealmStore.Instance.UserCitySite;
        Browse(own.x, own.y);
        Site monster = null;
        Assert.True(GameSession.RunUntil(() => (monster = RealmStore.Instance.sites.Values.FirstOrDefault(s => s.siteType == SiteType.WORLD_PVE && s.level == 1)) != null, 10));
        Assert.Equal("Sea Wolves", monster.pve.name);
        SmallPvePacket pve = null;
        Assert.Null(Call((ok, failed) => NonessentialManager.GetWorldPveInstance(monster.objectId, p => { pve = p; ok(); }, Failed(failed))));
        Assert.Equal(monster.pve.hitpoints, pve.pveInstance.hitpoints);

        // In the realm, the monster, tapped, opens its preview, whose attack button opens the march dialog; its attack
        // (the dragon auto-filled, every spearman and archer chosen) sends the march.
        NavigationController.Instance.realmCameraController.CenterAt(monster.x, monster.y);
        SiteController tapped = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.siteControllers.TryGetValue(monster.key, out tapped), 10));
        Assert.True(tapped.OnClick());
        Shown<PvePreviewDialogController>().OnAttackButtonClicked();
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        foreach (int troop in new[] { SPEARMAN, 5002 })
        {
            dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[troop], CityTroops(troop));
        }
        dialog.OnAttackPressed();
        March march = null;
        Assert.True(GameSession.RunUntil(() => (march = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.destinationSiteObjectId == monster.objectId)) != null, 10), session.Trace);
        Assert.Equal("Sea Wolves", march.targetName);
        Assert.Contains(march.components, c => c.componentType == RealmComponentType.DRAGON && c.componentId == EMBERWING);
        Assert.True(GameSession.RunUntil(() => CityTroops(SPEARMAN) == 0, 5), session.Trace);

        Until(() => !RealmStore.Instance.sites.ContainsKey(monster.key), session);
        // The battle's toast (after the slayer's chest's) tells its report is ready; tapped, it opens the report.
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Battle Complete", 30), toast.toastTitle.text + session.Trace);
        Assert.Equal("Your battle report is ready.", toast.toastSubtitle.text);
        toast.OnToastClick();
        // It shows the monster's hitpoints the march took: all of them.
        BattleReportDialogController battle = Shown<BattleReportDialogController>();
        Assert.True(GameSession.RunUntil(() => battle.hpText.text == "HP: 0.00%" && battle.damageText.text == "100.00% Damage Dealt!", 10), battle.hpText.text + " " + battle.damageText.text);
        // And the dragon that led the march.
        BattleReportDialogDragonItemController led = Assert.Single(battle.GetComponentsInChildren<BattleReportDialogDragonItemController>());
        Assert.Equal(HeroService.GetHeroTier(EMBERWING, Dragon().heroTier).name, led.name.text);
        Assert.True(RealmStore.Instance.userMarches[march.key].returning);
        Assert.Null(Call((ok, failed) => HeroManager.GetHeroGamestate(EMBERWING, data => ok(), Failed(failed))));
        Assert.Equal(40, Dragon().experience);
        Assert.Contains("gone", Call((ok, failed) => NonessentialManager.GetWorldPveInstance(monster.objectId, p => ok(), Failed(failed))));
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(march.key), session);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void PinsAreCreatedUpToTheSlotsAndDeleted()
    {
        using var session = new GameSession();
        session.BootToCity();
        Assert.Empty(RealmStore.Instance.bookmarks);

        // In the realm a rival's city, tapped, opens the context menu whose header's pin button opens the
        // pin dialog with the city's name; the player names the pin, and the header then offers to remove it.
        ToTheRealm();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 20, own.y, out Account rival);
        RealmContextControlController menu = TappedMenu(target);
        RealmPinSiteButtonController pinButtons = menu.contextMenuItems.OfType<RealmContextControlHeaderController>().Single().pinController;
        Assert.True(pinButtons.addPinButton.gameObject.activeSelf);
        pinButtons.OnAddPinClicked();
        CreatePinDialogController dialog = Shown<CreatePinDialogController>();
        Assert.Equal("Rival", dialog.input.text);
        dialog.input.text = "Gold mine";
        dialog.OnPinClicked();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.bookmarks.Count == 1, 10));
        Bookmark pin = RealmStore.Instance.bookmarks.Values.Single();
        Assert.Equal("Gold mine", pin.name);
        Assert.Equal((int)Bookmark.Type.OPPONENT, pin.bookmarkType);
        Assert.Equal(new[] { target.x, target.y }, new[] { pin.x, pin.y });
        Assert.True(GameSession.RunUntil(() => pinButtons.removePinButton.gameObject.activeSelf && !pinButtons.addPinButton.gameObject.activeSelf, 5));

        int slots = session.Server.State.Config.Value<int>("max_bookmark_slots");
        for (int i = 1; i < slots; i++)
        {
            Assert.Null(Call((ok, failed) => WorldManager.CreateBookmark(i, 1, "Pin " + i, Bookmark.Type.PVE, p => ok(), Failed(failed))));
        }
        Assert.Contains("slots", Call((ok, failed) => WorldManager.CreateBookmark(100, 1, "One more", Bookmark.Type.PVE, p => ok(), Failed(failed))));
        Assert.Equal(slots, RealmStore.Instance.bookmarks.Count);

        // In the realm the pin bar's button opens the pin list, by name: the first row's view button jumps to its pin,
        // whose coordinate the bar then shows; in its trash mode the second row's delete button removes its pin.
        KrakenScreenController.Instance.pinBar.OnPinsButtonClicked();
        ((PinDialogItemController)Shown<PinDialogController>().tableView.GetCellAtRow(0)).OnViewButtonClicked();
        PinBarController bar = KrakenScreenController.Instance.pinBar;
        Assert.True(GameSession.RunUntil(() => bar.xText.text == target.x.ToString() && bar.yText.text == target.y.ToString(), 10), bar.xText.text + "," + bar.yText.text + session.Trace);
        // Its search button opens the coordinate dialog at the view's centre, whose search jumps to the coordinate typed.
        bar.OnSearchButtonClicked();
        CoordinateDialogController search = Shown<CoordinateDialogController>();
        Assert.Equal(target.x.ToString(), ((UnityEngine.UI.Text)search.xInput.placeholder).text);
        search.xInput.text = "40";
        search.yInput.text = "50";
        search.OnSearchButtonClicked();
        Assert.True(GameSession.RunUntil(() => bar.xText.text == "40" && bar.yText.text == "50", 10), bar.xText.text + "," + bar.yText.text + session.Trace);
        bar.OnPinsButtonClicked();
        PinDialogController list = Shown<PinDialogController>();
        // Only the pins' rows show: the row they are copied from is not one.
        Assert.DoesNotContain(list.GetComponentsInChildren<PinDialogItemController>(), row => row.nameText.text == "");
        list.trashToggle.isOn = true;
        list.OnTrashButtonClicked(true);
        ((PinDialogItemController)list.tableView.GetCellAtRow(1)).OnDeleteButtonClicked();
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.bookmarks.Count == slots - 1, 10));
        Assert.DoesNotContain(RealmStore.Instance.bookmarks.Values, b => b.name == "Pin 1");
        Assert.Equal(slots - 1, ((JObject)Me(session).City["bookmarks"]).Count);
        Assert.True(session.Errors.Length == 0, session.Trace);
    }

    /// <summary>The game's alert, once it shows a message with the given text.</summary>
    private static bool Alerted(string text)
    {
        AlertModalController alert = null;
        return GameSession.RunUntil(() => (alert = UnityEngine.Object.FindObjectOfType<AlertModalController>()) != null && alert.gameObject.activeInHierarchy && alert.message.text.Contains(text), 10);
    }

    /// <summary>Presses continue on the game's confirmation that asks the given question.</summary>
    private static void Agree(string text)
    {
        ConfirmationModalController modal = null;
        Assert.True(GameSession.RunUntil(() => (modal = UnityEngine.Object.FindObjectOfType<ConfirmationModalController>()) != null && modal.gameObject.activeInHierarchy && modal.description.text.Contains(text), 5), "no confirmation: " + text);
        modal.OnContinueButtonClicked();
    }

    /// <summary>The realm's context menu, opened as the map, scrolled to the site, has the site tapped.</summary>
    private static RealmContextControlController TappedMenu(Site target)
    {
        NavigationController.Instance.realmCameraController.CenterAt(target.x, target.y);
        SiteController city = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.siteControllers.TryGetValue(target.key, out city), 10));
        Assert.True(city.OnClick());
        RealmContextControlController menu = KrakenScreenController.Instance.realmContextControl;
        Assert.True(GameSession.RunUntil(() => menu.gameObject.activeInHierarchy && target.key.Equals(menu.site?.key), 10));
        return menu;
    }

    /// <summary>The buttons of the realm's context menu.</summary>
    private static RealmContextControlSiteButtonItemController MenuButtons()
    {
        return KrakenScreenController.Instance.realmContextControl.contextMenuItems.OfType<RealmContextControlSiteButtonItemController>().Single();
    }

    /// <summary>The item row of the inventory tab the link opens (the city menu's shield or teleport button).</summary>
    private static InventoryItemController ItemRow<TTab>(Action link) where TTab : AbstractInventoryController
    {
        link();
        InventoryItemController row = null;
        Assert.True(GameSession.RunUntil(() => (row = UnityEngine.Object.FindObjectOfType<TTab>()?.GetComponentInChildren<InventoryItemController>()) != null, 5), typeof(TTab).Name);
        return row;
    }

    [Fact]
    public void AShieldProtectsTheCityAndATeleportMovesIt()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account me = Me(session);
        var button = new GameObject("InventoryItem");

        // Without a teleport item the teleport is refused; the story quest's first part then brings a shield and a teleport.
        Assert.True(WorldService.CanTeleport(own.x + 5, own.y));
        WorldService.TeleportCall(button, own.x + 5, own.y);
        Assert.True(Alerted("no teleport"));
        UnityEngine.Object.FindObjectOfType<AlertModalController>().OnContinueButtonClicked();
        GameSession.CollectTheStoryQuestsFirstPart();

        // The shield, used from the shield inventory the own city's menu opens; another one asks first, and there is none left.
        Assert.False(WorldService.IsUserShielded);
        Assert.True(WorldService.CanShield(own.x, own.y));
        // Its header tells the city is open to attack, then how long the shield lasts.
        KrakenScreenController.Instance.ShowRealmMenu(own, true);
        InventoryItemController shield = ItemRow<ShieldInventoryController>(MenuButtons().OnShieldButtonClicked);
        ShieldInventoryHeaderController header = Shown<ShieldInventoryController>().headerController;
        Assert.Equal("Your city is vulnerable!", header.label.text);
        shield.Use();
        Assert.True(GameSession.RunUntil(() => WorldService.IsUserShielded, 10));
        Assert.True(GameSession.RunUntil(() => header.label.text == "Expires in" && header.shieldTimerDriver.gameObject.activeSelf, 5), header.label.text);
        Assert.Equal(0, Singleton<ItemStore>.Instance.userItems[1906000001].count);
        WorldService.ApplyShieldCall(button, 1906000001);
        Agree("replace the existing one");
        Assert.True(Alerted("no such shield"));

        // The teleport, used from the teleport inventory the place's menu opens on the map (the shield's loss
        // confirmed): a casting march; when it lands the city stands at the new place, unshielded.
        ToTheRealm();
        NavigationController.Instance.realmCameraController.CenterAt(own.x + 5, own.y);
        RealmLayoutTileController place = null;
        Assert.True(GameSession.RunUntil(() => (place = UnityEngine.Object.FindObjectOfType<RealmLayoutController>().GetTileController(own.x + 5, own.y)) != null, 10));
        Assert.True(place.OnClick());
        Assert.True(GameSession.RunUntil(() => KrakenScreenController.Instance.realmContextControl.tile == place && MenuButtons().teleportButton.Actionable, 10));
        ItemRow<TeleportInventoryController>(MenuButtons().OnTeleportButtonClicked).Use();
        Agree("shield on your city will be removed");
        Assert.True(GameSession.RunUntil(() => WorldService.IsUserTeleporting, 5));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.UserCitySite.x == own.x + 5, 15));
        Assert.False(WorldService.IsUserShielded);
        Assert.False(WorldService.IsUserTeleporting);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheMapDecidesWhereACityMayTeleportShieldAndMarch()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account me = Me(session);
        GameSession.CollectTheStoryQuestsFirstPart();

        // The sea: no teleport there (the teleport button stays unactionable, and the server refuses too).
        Assert.False(WorldService.CanTeleport(195, own.y));
        Assert.Contains("sea", Call((ok, failed) => WorldManager.SendUserCastingMarch(195, own.y, 1901000001, 1, p => ok(), Failed(failed))));
        // A resource node's tile: no teleport there either.
        Site node = NodeInView(own);
        Assert.Contains("resource node", Call((ok, failed) => WorldManager.SendUserCastingMarch(node.x, node.y, 1901000001, 1, p => ok(), Failed(failed))));
        Assert.Equal(1, me.City["user_items"]["1901000001"].Value<int>("count"));

        // The isle across it: teleports and scouts reach it, attacks do not (the attack button stays unactionable, and the server refuses too).
        Assert.True(WorldService.CanTeleport(210, own.y));
        Assert.True(WorldService.CanMarch(210, own.y, MarchType.USER_SCOUTING));
        Assert.False(WorldService.CanMarch(210, own.y, MarchType.USER_OFFENSIVE_STATIC));
        Site isled = RivalCityInView(session, 210, own.y, out Account islander);
        Assert.Contains("cross the sea", Call((ok, failed) => WorldManager.SendUserOffensiveMarch(isled.objectType, isled.objectId, isled.x, isled.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 10 } }, 0, null, p => ok(), Failed(failed))));

        // In the badlands shields do not work: the city teleported there, the shield inventory only tells so, nothing is sent.
        Assert.True(WorldService.CanTeleport(own.x, 200));
        Assert.Null(Call((ok, failed) => WorldManager.SendUserCastingMarch(own.x, 200, 1901000001, 1, p => ok(), Failed(failed))));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.UserCitySite.y == 200, 15));
        Assert.False(WorldService.CanShield(own.x, 200));
        WorldService.ApplyShieldCall(new GameObject("InventoryItem"), 1906000001);
        Assert.True(Alerted("Shields do not work"));
        Assert.Equal(1, me.City["user_items"]["1906000001"].Value<int>("count"));
        Assert.False(WorldService.IsUserShielded);
    }

    /// <summary>The resource node (of that resource, if given) nearest the player's city, browsed to until the realm shows it.</summary>
    private static Site NodeInView(Site own, int? resource = null)
    {
        Browse(own.x, own.y);
        Site node = null;
        Assert.True(GameSession.RunUntil(() => (node = RealmStore.Instance.sites.Values.Where(s => s.siteType == SiteType.RESOURCE_NODE && (resource == null || s.resourceNode.rewardId == resource))
            .OrderBy(s => (s.x - own.x) * (s.x - own.x) + (s.y - own.y) * (s.y - own.y)).FirstOrDefault()) != null, 10));
        return node;
    }

    /// <summary>Another player's request, as that player's game sends it.</summary>
    private static JObject Send(GameSession session, Account player, string path, params (string key, object value)[] fields)
    {
        Reply reply = session.Server.Dispatch(new Request(path, fields.ToDictionary(f => f.key, f => new List<string> { f.value.ToString() }), player));
        Assert.Equal(200, reply.Status);
        return reply.Body;
    }

    [Fact]
    public void AGatheringMarchGathersWhatItsTroopsCarryAtANodeAndBringsItHome()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Site own = RealmStore.Instance.UserCitySite;
        Site node = NodeInView(own, (int)ResourceType.FOOD);
        ResourceNode kind = node.resourceNode;
        Assert.Equal((ulong)kind.amount, node.size);
        Assert.True(AttributeStore.Instance.Query(AttributeType.GATHERING_LEVEL, 0f, AttributeContext.NONE) >= kind.level);
        Assert.True(WorldService.CanMarch(node.x, node.y, MarchType.USER_GATHERING));
        ResourceNodeInstancePacket instance = null;
        Assert.Null(Call((ok, failed) => NonessentialManager.GetResourceNodeInstance(node.objectId, p => { instance = p; ok(); }, Failed(failed))));
        Assert.Equal(kind.amount, instance.resourceNodeInstance.amount);
        ulong troops = CityTroops(SPEARMAN);
        float stored = Singleton<ResourceStore>.Instance.serverResources[kind.rewardId].amount;

        // The node, tapped, shows its preview, whose gather button opens the march dialog (its dragon tab, tapped, shows
        // the dragons in the troops' place, and its troop tab the troops again); its gather button sends the dragon
        // (auto-filled) and 5 spearmen, who carry 40.
        KrakenScreenController.Instance.ShowRealmMenu(node, true);
        RewardNodePreviewDialogController preview = Shown<RewardNodePreviewDialogController>();
        Assert.Single(preview.GetComponentsInChildren<RewardItemController>());
        preview.OnGatherButtonClicked();
        SetupMarchDialogController dialog = Shown<SetupMarchDialogController>();
        Tap(dialog.dragonTab);
        Assert.True(dialog.dragonContainer.activeSelf && !dialog.troopContainer.activeSelf);
        Tap(dialog.troopTab);
        Assert.True(dialog.troopContainer.activeSelf && !dialog.dragonContainer.activeSelf);
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[SPEARMAN], 5);
        dialog.UpdateSelectedTroop(TechTreeStore.Instance.techTree.troops[5002], 0);
        dialog.OnGatherPressed();
        March march = null;
        Assert.True(GameSession.RunUntil(() => (march = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.marchType == MarchType.USER_GATHERING)) != null, 10), session.Trace);
        Assert.Equal(MarchType.USER_GATHERING, march.marchType);
        Assert.Equal(node.key, march.DestinationSiteKey);
        Assert.Equal(kind.name, march.targetName);
        Assert.Equal(troops - 5, CityTroops(SPEARMAN));
        Resource food = Singleton<ResourceStore>.Instance.serverResources[kind.rewardId];
        int sent = ServerState.Now;

        // At the node (the game polls the march as it gets there) it stays, gathering at the node's rate until it holds 40 less.
        Activity gathering = null;
        Assert.True(GameSession.RunUntil(() => (gathering = RealmStore.Instance.GetOngoingGatheringActivity(node.key, true)) != null, 30), session.Trace);
        Assert.True(gathering.OwnedByMe);
        Assert.True(RealmStore.Instance.userMarches[march.key].inActivity);
        Assert.Equal((ulong)kind.amount - 40, gathering.size);
        Assert.Equal((int)Math.Ceiling(40 * 60.0 / kind.gatheringRatePerMin), gathering.endTime - gathering.startTime);

        // Done (the game polls the gathering at its end): the march turns home loaded, the node holds less, the
        // gathering report tells of it.
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.userMarches.GetValueOrDefault(march.key)?.returning == true, 30), session.Trace);
        // The report's notice is pushed on the notices channel as the gathering is settled, and its toast shown.
        Assert.True(GameSession.RunUntil(() => Singleton<NoticeStore>.Instance.notices.Values.Any(n => n.type == NoticeType.GATHERING), 10));
        KrakenToastOverlayController toast = KrakenScreenController.Instance.toastOverlay;
        Assert.True(GameSession.RunUntil(() => toast.toastWrapper.activeSelf && toast.toastTitle.text == "Gathering Complete", 30), toast.toastTitle.text + session.Trace);
        Assert.Equal(40UL, RealmStore.Instance.userMarches[march.key].GetAccumulatedComponentSize(RealmComponentType.RESOURCE));
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.sites.GetValueOrDefault(node.key)?.size == (ulong)kind.amount - 40, 10));
        Assert.Null(RealmStore.Instance.GetOngoingGatheringActivity(node.key, true));
        // Home, as the game polls the march at its end: the load adds to the food the send left, and what was produced since
        // (by the server's clock: the frames here run ahead of it).
        Assert.True(GameSession.RunUntil(() => !RealmStore.Instance.userMarches.ContainsKey(march.key), 30), session.Trace);
        Assert.InRange(Singleton<ResourceStore>.Instance.serverResources[kind.rewardId].amount - food.amount - food.rate * (ServerState.Now - sent), 40 - 3 * food.rate, 40 + 3 * food.rate);
        // Its report, opened from the report inbox, shows the dragon that led it.
        Notice notice = Singleton<NoticeStore>.Instance.notices.Values.Single(n => n.type == NoticeType.GATHERING);
        KrakenScreenController.Instance.bottomHud.actionMenuController.OnReportsButtonClick();
        CombatDialogController inbox = Shown<CombatDialogController>();
        Assert.True(GameSession.RunUntil(() => Singleton<CombatStore>.Instance.gatheringResults.GetValueOrDefault(notice.gatheringInstanceId)?.completed == true, 10));
        ((CombatDialogItemController)inbox.tableView.GetCellAtRow(0)).OnViewButtonClicked();
        GatheringReportDialogController shown = Shown<GatheringReportDialogController>();
        Assert.Single(shown.GetComponentsInChildren<BattleReportDialogDragonItemController>());
        Assert.Contains(">40</color>", shown.gatheredCountText.text);
        ResourceGathering report = Singleton<CombatStore>.Instance.gatheringResults[notice.gatheringInstanceId];
        Assert.True(report.completed && report.IsSuccess);
        Assert.Equal(40, report.amountGathered);
        Assert.Equal(kind.id, report.resNodeId);
        Assert.Contains(EMBERWING, report.heroes.Keys);

        // Home: the troops rejoin the city, the load goes to the stores.
        Assert.False(RealmStore.Instance.userMarches.ContainsKey(march.key));
        Assert.Equal(troops, CityTroops(SPEARMAN));
        Assert.True(Singleton<ResourceStore>.Instance.serverResources[kind.rewardId].amount >= stored + 40);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AClanMatesRallyIsJoinedAndTheJoinedTroopsFightWithItAndComeHome()
    {
        using var session = new GameSession();
        session.BootToCity();
        Site own = RealmStore.Instance.UserCitySite;
        Account mate = Rival(session, own.x + 2, own.y);
        int groupId = Send(session, mate, "game/group/create_group/", ("name", "Rallies"), ("tag", "RLY"), ("description", "we rally"),
            ("auto_accept_join", "True"), ("allow_join", "True"), ("use_points", "True"))["group_info"].Value<int>("group_id");
        Account rival = Rival(session, own.x + 4, own.y);
        lock (session.Server.State)
        {
            rival.City["user_troops"]["0"]["1"]["amount"] = new JObject { [SPEARMAN.ToString()] = 100 };
        }

        // The mate's rally on the rival's city waits for joiners, for the shortest rally duration.
        int rallyId = Send(session, mate, "game/world/send_user_offensive_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", session.Server.State.CitySiteId(rival)),
            ("target_x", own.x + 4), ("target_y", own.y), ("heroes", "[]"), ("troops", "{\"5001\":100}"), ("departure_delay", 0),
            ("rally_duration", Singleton<ConfigStore>.Instance.GameConfig.val.rallyDurations.First()))
            .Value<int>("request_march_id");

        // Joining the mate's clan, the game's clan rally poll shows it, open to join.
        GroupManager.RequestJoin(groupId, null, null);
        Assert.True(GameSession.RunUntil(() => GroupStore.Instance.isInGroup, 20));
        Activity rally = null;
        Assert.True(GameSession.RunUntil(() => (rally = RealmStore.Instance.activities.GetValueOrDefault(RealmObject.GetObjectKey((int)ActivityType.OFFENSIVE_REINFORCE, rallyId))) != null, 10));
        Assert.True(rally.AllowJoin);
        Assert.True(rally.OwnedByMyClan);
        Assert.True(WorldService.CanMarch(rally.x, rally.y, MarchType.USER_RALLY_JOIN));
        Assert.True(RealmStore.Instance.activities[RealmObject.GetObjectKey((int)ActivityType.COMBAT, rallyId)].IsRallyCombatActivity);
        Assert.Null(Call((ok, failed) => NonessentialManager.GetCombat(rallyId, data => ok(), Failed(failed))));
        Assert.True(Singleton<CombatStore>.Instance.combatResults[rallyId].IsRallyCombat);
        Assert.False(Singleton<CombatStore>.Instance.combatResults[rallyId].completed);

        // As the rally dialog's join button sends the troops.
        ulong troops = CityTroops(SPEARMAN);
        UserMarchPacket packet = null;
        Assert.Null(Call((ok, failed) => WorldManager.SendUserRallyJoinMarch(rally.siteObjectType, rally.siteObjectId, rally.x, rally.y,
            new Dictionary<int, ulong> { { SPEARMAN, 100 } }, rally.objectId, p => { packet = p; ok(); }, Failed(failed))));
        March join = packet.RequestMarch;
        Assert.Equal(MarchType.USER_RALLY_JOIN, join.marchType);
        Assert.Equal(rallyId, join.targetActivityId);
        Assert.False(join.isInitiator);
        Assert.False(join.recallable);
        Assert.Equal(troops - 100, CityTroops(SPEARMAN));

        // At the mate's city the troops wait in the rally.
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(join.key)?.inActivity == true, session);
        Assert.True(GameSession.RunUntil(() => RealmStore.Instance.activities.GetValueOrDefault(rally.key)?.size == 100, 10));
        Assert.Contains(RealmStore.Instance.GetMarchesWithTargetActivity(rally.key), m => m.key.Equals(join.key));

        // The rally sets out at its end and wins with both players' troops; the joined march turns home.
        Until(() => RealmStore.Instance.userMarches.GetValueOrDefault(join.key)?.returning == true, session);
        Assert.True(rival.City["user_troops"]["0"]["1"]["amount"].Value<ulong>(SPEARMAN.ToString()) < 100);
        Assert.Null(Call((ok, failed) => CombatManager.GetCombat(rallyId, data => ok(), Failed(failed))));
        Combat report = Singleton<CombatStore>.Instance.combatResults[rallyId];
        Assert.True(report.attackerSuccess && report.completed && report.IsRallyCombat);
        Assert.Equal(mate.UserId, report.attackerId);
        Assert.Equal(100, report.attackerReinforceSize);

        // Home with the survivors.
        Until(() => !RealmStore.Instance.userMarches.ContainsKey(join.key), session);
        Assert.InRange(CityTroops(SPEARMAN), troops - 100 + 1, troops - 1);
    }

    [Fact]
    public void AGatheringOrRallyJoinTheServerRefusesKeepsTheTroopsInTheCity()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Site own = RealmStore.Instance.UserCitySite;
        Site node = NodeInView(own);
        ulong troops = CityTroops(SPEARMAN);
        var some = new Dictionary<int, ulong> { { SPEARMAN, 20 } };

        // Gatherers need a dragon to lead them, and a node where it stands.
        Assert.Contains("dragon", Call((ok, failed) => WorldManager.SendUserGatheringMarch(node.objectType, node.objectId, node.x, node.y, new List<int>(), some, null, p => ok(), Failed(failed))));
        Assert.Contains("gone", Call((ok, failed) => WorldManager.SendUserGatheringMarch(node.objectType, node.objectId, node.x + 1, node.y, new List<int> { EMBERWING }, some, null, p => ok(), Failed(failed))));

        // A node held by a gathering march takes no other.
        Assert.Null(Call((ok, failed) => WorldManager.SendUserGatheringMarch(node.objectType, node.objectId, node.x, node.y, new List<int> { EMBERWING }, some, null, p => ok(), Failed(failed))));
        Assert.Contains("already gathering", Call((ok, failed) => WorldManager.SendUserGatheringMarch(node.objectType, node.objectId, node.x, node.y, new List<int> { EMBERWING }, some, null, p => ok(), Failed(failed))));
        Assert.Equal(troops - 20, CityTroops(SPEARMAN));

        // Only clan mates join a rally.
        Account stranger = Rival(session, own.x + 2, own.y + 2);
        Account rival = Rival(session, own.x + 4, own.y + 2);
        int rallyId = Send(session, stranger, "game/world/send_user_offensive_march", ("target_type", (int)SiteType.USER_CITY), ("target_id", session.Server.State.CitySiteId(rival)),
            ("target_x", own.x + 4), ("target_y", own.y + 2), ("heroes", "[]"), ("troops", "{\"5001\":50}"), ("departure_delay", 0), ("rally_duration", 300))
            .Value<int>("request_march_id");
        Assert.Contains("clan mates", Call((ok, failed) => WorldManager.SendUserRallyJoinMarch((int)SiteType.USER_CITY, session.Server.State.CitySiteId(stranger), own.x + 2, own.y + 2,
            some, rallyId, p => ok(), Failed(failed))));
        Assert.Equal(troops - 20, CityTroops(SPEARMAN));
        Assert.Single((JObject)Me(session).Realm["marches"]);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void MarchesSentWhileInTheRealmWalkThereWithTheirLinesAndAGatheringShowsAtItsNode()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        ToTheRealm();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 2, own.y, out Account rival);

        // An attack: the realm view walks its troops from the city towards the target and draws its line.
        UserMarchPacket packet = null;
        Assert.Null(Call((ok, failed) => WorldManager.SendUserOffensiveMarch(target.objectType, target.objectId, target.x, target.y, new List<int>(),
            new Dictionary<int, ulong> { { SPEARMAN, 100 } }, 0, null, p => { packet = p; ok(); }, Failed(failed))));
        March attack = packet.RequestMarch;
        MarchController walking = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.marchControllers.TryGetValue(attack.key, out walking), 10));
        Assert.True(walking.gameObject.activeInHierarchy);
        Assert.NotEmpty(walking.characters);
        RealmIndicatorsController indicators = UnityEngine.Object.FindObjectOfType<RealmIndicatorsController>();
        Assert.True(GameSession.RunUntil(() => indicators.MarchLineControllerPool.GetComponentsInChildren<MarchLineController>()
            .Any(l => l.lineRenderer.enabled && l.groupTransform.parent == RealmController.Instance.objectsContainer.transform), 10));

        // A gathering led by the dragon: once there, its gathering shows at the node.
        Site node = NodeInView(own);
        Assert.Null(Call((ok, failed) => WorldManager.SendUserGatheringMarch(node.objectType, node.objectId, node.x, node.y, new List<int> { EMBERWING },
            new Dictionary<int, ulong> { { SPEARMAN, 10 } }, null, p => { packet = p; ok(); }, Failed(failed))));
        March gathering = packet.RequestMarch;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.marchControllers.TryGetValue(gathering.key, out walking), 10));
        Assert.Single(walking.dragons);
        ActivityController activity = null;
        Until(() => (activity = RealmController.Instance.activityControllers.Values.FirstOrDefault(a => node.key.Equals(a.activity.siteKey))) != null, session);
        Assert.True(activity.gameObject.activeInHierarchy);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void AnAttackSentFromACitysMenuInTheRealmIsRecalledFromItsOwnMenuAndLeavesTheMapAtHome()
    {
        using var session = new GameSession();
        session.BootToCity();
        ToTheRealm();
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 20, own.y, out Account rival);

        // The map scrolled there, the rival's city, tapped, opens the realm's context menu; its
        // attack button opens the march dialog, whose attack (auto-filled) sends the march.
        RealmContextControlController menu = TappedMenu(target);
        menu.contextMenuItems.OfType<RealmContextControlSiteButtonItemController>().Single().OnAttackButtonClicked();
        SetupMarchDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<SetupMarchDialogController>()) != null, 5));
        dialog.OnAttackPressed();
        March march = null;
        Assert.True(GameSession.RunUntil(() => (march = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.destinationSiteObjectId == target.objectId)) != null, 10));
        Assert.Equal(0UL, CityTroops(SPEARMAN));
        // With more than one march slot the camera stays; the map scrolled back, the march walks from the city.
        NavigationController.Instance.realmCameraController.CenterAt(own.x, own.y);
        MarchController walking = null;
        Assert.True(GameSession.RunUntil(() => RealmController.Instance.marchControllers.TryGetValue(march.key, out walking), 10));

        // Tapped, the march opens the menu for itself, its time left counting down, whose recall button turns it home on the map.
        Assert.True(walking.OnClick());
        Assert.True(GameSession.RunUntil(() => menu.gameObject.activeInHierarchy && march.key.Equals(menu.march?.key), 10));
        AbstractTimerTracker tracker = TimerTrackingController.Instance.GetTracker(TimerTrackingController.marchToTimer[march.marchType], march.objectId);
        ProgressBarStyleController bar = menu.contextMenuItems.OfType<RealmContextControlMarchDetailItemController>().Single().timer.GetComponent<ProgressBarStyleController>();
        string shown = bar.internalValueText.text;
        Assert.True(GameSession.RunUntil(() => bar.internalValueText.text != shown
            && bar.internalValueText.text == KrakenUtility.FormatTimeSpan(TimeSpan.FromSeconds(tracker.GetTimeRemaining())), 5), shown);
        RealmContextControlMarchButtonItemController buttons = menu.contextMenuItems.OfType<RealmContextControlMarchButtonItemController>().Single();
        Assert.True(buttons.gameObject.activeSelf);
        buttons.OnRecallButtonClicked();
        Confirm();
        Assert.True(GameSession.RunUntil(() => walking.march != null && walking.march.returning, 10));
        Assert.True(walking.gameObject.activeInHierarchy);

        // Home: the march leaves the store and its walkers the map.
        Until(() => !RealmController.Instance.marchControllers.ContainsKey(march.key), session);
        Assert.Empty(session.LoggedExceptions);
    }

    [Fact]
    public void TheMarchDialogsAutoFillTakesTheUnlockedTroopsUpToTheCapAndTheDragon()
    {
        using var session = WithEgg();
        Assert.Null(Call((ok, failed) => HeroManager.HireHero(EMBERWING, data => ok(), Failed(failed))));
        Site own = RealmStore.Instance.UserCitySite;
        Site target = RivalCityInView(session, own.x + 2, own.y, out Account rival);
        // The barracks unlock spearmen and archers; riders wait for the drill research.
        Assert.True(TroopStore.IsTroopUnlocked(SPEARMAN));
        Assert.False(TroopStore.IsTroopUnlocked(5003));

        ulong spearmen = CityTroops(SPEARMAN), archers = CityTroops(5002);
        Assert.True(spearmen + archers < (ulong)AttributeStore.Instance.GetValueForAttributeKey(AttributeKey.MARCH_TROOP_CAP_ADDITION));

        // Auto-fill is on (the player's default): the attack button sends what it picked, every
        // unlocked troop up to the march's cap, and the dragon in the march's one dragon slot.
        KrakenScreenController.Instance.ShowDialog<SetupMarchDialogController>(SetupMarchDialogController.Mode.SITE, target, MarchType.USER_OFFENSIVE_STATIC);
        SetupMarchDialogController dialog = null;
        Assert.True(GameSession.RunUntil(() => (dialog = UnityEngine.Object.FindObjectOfType<SetupMarchDialogController>()) != null, 5));
        dialog.OnAttackPressed();

        March march = null;
        Assert.True(GameSession.RunUntil(() => (march = RealmStore.Instance.userMarches.Values.FirstOrDefault(m => m.destinationSiteObjectId == target.objectId)) != null, 10));
        var troops = march.components.Where(c => c.componentType == RealmComponentType.TROOP).ToDictionary(c => c.componentId, c => c.size);
        Assert.Equal(new Dictionary<int, ulong> { { SPEARMAN, spearmen }, { 5002, archers } }, troops);
        Assert.Contains(march.components, c => c.componentType == RealmComponentType.DRAGON && c.componentId == EMBERWING);
        Assert.Empty(session.LoggedExceptions);
    }
}
