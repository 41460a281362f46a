using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Mods;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Travel;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Domain.World;
using InvasionMod.Infrastructure.Config;
using InvasionMod.Infrastructure.Audit;
using InvasionMod.Infrastructure.Discovery;
using InvasionMod.Infrastructure.Fx;
using InvasionMod.Infrastructure.Mods;
using InvasionMod.Infrastructure.Net;
using InvasionMod.Infrastructure.Persistence;
using InvasionMod.Infrastructure.Services;
using InvasionMod.Infrastructure.Telemetry;
using InvasionMod.Infrastructure.Travel;
using InvasionMod.Infrastructure.Ui;
using InvasionMod.Infrastructure.Valheim;
using InvasionMod.Infrastructure.World;

namespace InvasionMod.Composition;

/// <summary>
/// The mod's single composition root. Every service is built here and only
/// here — handlers reach their collaborators through the public properties,
/// never through a locator.
///
/// Built once. World-dependent data is rebuilt later, whenever a world loads,
/// through `OnWorldLoaded`.
/// </summary>
public static class ModServices
{
    /// <summary>
    /// Set before any service is built, so an exception partway through still leaves this true and
    /// later calls return without retrying.
    /// </summary>
    private static bool _built;

    // One instance feeds the tier resolution everywhere, so its cache can be
    // invalidated in one place when a world loads.
    private static TierResolver _resolver = null!;

    public static ModSettings Settings { get; private set; } = null!;
    public static IModLogger Log { get; private set; } = null!;
    public static IClock Clock { get; private set; } = null!;
    public static IWorldProgressSource WorldProgress { get; private set; } = null!;
    public static CharacterTierSource InvasionTier { get; private set; } = null!;
    public static ValheimWorldProgressSource WorldProgressAdapter { get; private set; } = null!;
    public static IWorldLobbyPublisher LobbyPublisher { get; private set; } = null!;
    public static IInventoryGateway Inventory { get; private set; } = null!;
    public static IStash Stash { get; private set; } = null!;
    public static IEquipmentSource Equipment { get; private set; } = null!;
    public static IModSet Mods { get; private set; } = null!;
    public static INetworkGateway Network { get; private set; } = null!;
    public static ISessionContext Session { get; private set; } = null!;
    public static IProgressionNotifier Notifier { get; private set; } = null!;
    public static VisitSession Visit { get; private set; } = null!;
    public static InvasionStatusProvider StatusProvider { get; private set; } = null!;
    public static ReceiveWorldGate GateReceiver { get; private set; } = null!;
    public static EnforceProgressionGate Filter { get; private set; } = null!;
    public static CapVisitorStats StatCaps { get; private set; } = null!;
    public static ReportGateCompliance Compliance { get; private set; } = null!;
    public static VerifyVisitors VisitorCheck { get; private set; } = null!;
    public static ValheimPeerDirectory Peers { get; private set; } = null!;
    public static ExpelVisitors Expeller { get; private set; } = null!;
    public static AuditVisitorEquipment VisitorAudit { get; private set; } = null!;
    public static RunHostAudit HostAudit { get; private set; } = null!;
    public static RestoreStashedItems StashRestore { get; private set; } = null!;
    public static ToggleWorldOpen WorldOpen { get; private set; } = null!;
    public static GuardCreativeWorld CreativeGuard { get; private set; } = null!;
    public static ToggleManualPvp ManualPvp { get; private set; } = null!;
    public static KeepInvasionPvp InvasionPvp { get; private set; } = null!;
    public static KeepInvasionVisible InvasionVisibility { get; private set; } = null!;
    public static GrantKillReward KillReward { get; private set; } = null!;
    public static WelcomeInvader WelcomeInvader { get; private set; } = null!;
    public static PlaceInvaderSpawn InvaderSpawn { get; private set; } = null!;
    public static IPlayerGateway LocalPlayer { get; private set; } = null!;
    public static TravelToWorld Travel { get; private set; } = null!;
    public static DetectHostLost HostLost { get; private set; } = null!;
    public static ReturnHome ReturnHome { get; private set; } = null!;
    public static ValheimHomeWorldGateway HomeWorld { get; private set; } = null!;
    public static EndInvasionOnHostDeath HostDeath { get; private set; } = null!;
    public static AnnounceDeaths Deaths { get; private set; } = null!;
    public static InvaderTag InvaderTag { get; private set; } = null!;
    public static PasswordBroker Passwords { get; private set; } = null!;
    public static SearchPanel SearchPanel { get; private set; } = null!;
    public static TravelOverlay Overlay { get; private set; } = null!;
    public static ExitCurtain Curtain { get; private set; } = null!;
    public static MenuBadge Badge { get; private set; } = null!;
    public static SearchOpenWorlds Search { get; private set; } = null!;
    public static JoinListedWorld JoinWorld { get; private set; } = null!;
    public static InvadeRandomWorld RandomInvasion { get; private set; } = null!;
    public static SearchIndicator SearchIndicator { get; private set; } = null!;
    public static RecordBossDefeat BossDefeat { get; private set; } = null!;
    public static ReportWorldProgress ProgressReport { get; private set; } = null!;
    public static ShipTelemetry Telemetry { get; private set; } = null!;
    public static InvasionBanner BannerView { get; private set; } = null!;
    public static CovenantProgress Covenants { get; private set; } = null!;
    public static CovenantTag CovenantTag { get; private set; } = null!;
    public static InvaderAura Aura { get; private set; } = null!;
    public static CovenantAura CovenantAura { get; private set; } = null!;
    // PactWindow and InvadedWorld are internal classes, so their properties are internal too.
    internal static PactWindow PactWindow { get; private set; } = null!;
    internal static InvadedWorld Invaded { get; private set; } = null!;

    public static ItemKey Key { get; private set; } = null!;
    public static ITierResolver TierResolver { get; private set; } = null!;
    public static TierTable TierTable { get; private set; } = null!;
    public static ObjectDbRecipeIndex Recipes { get; private set; } = null!;

    /// <summary>Builds the whole graph once; later calls do nothing.</summary>
    public static void Build(string modVersion, ModSettings settings)
    {
        // A second call keeps the first graph, even if it passes different settings or a different
        // version.
        if (_built)
        {
            return;
        }

        _built = true;

        // Null settings fail here, before any service exists, so the graph is never half built.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Telemetry ships with the plain logger; every other service logs through the wrapper,
        // so its errors are shipped too.
        IModLogger baseLog = new JotunnModLogger();
        Telemetry = new ShipTelemetry(
            TelemetryTarget.ApiKey, TelemetryTarget.ProjectId, modVersion,
            new UnityTelemetryTransport(baseLog), new FileTelemetryIdentity(baseLog), baseLog,
            () => UnityEngine.Time.realtimeSinceStartup, () => DateTime.UtcNow,
            () => Settings.TelemetryEnabled, TelemetryTarget.Secrets(), Guid.NewGuid().ToString("N"));
        Log = new TelemetryModLogger(baseLog, Telemetry);
        new UnityErrorRelay(Telemetry).Attach();
        Clock = new GameClock();

        // Tier resolution: table + resolver, wired to the ObjectDB recipe index.
        // The recipe index is a world-data cache, so it rebuilds on a loaded world.
        Key = new ItemKey();
        // The table, resolver and recipe index share one ItemKey, so every item is keyed the same
        // way.
        TierTable = TierTable.CreateDefault(Key);
        Recipes = new ObjectDbRecipeIndex();
        _resolver = new TierResolver(TierTable, Key, Recipes);
        TierResolver = _resolver;

        ProgressionGate gate = new(TierResolver);
        WorldDefeats defeats = new(Log);
        WorldTierCalculator calculator = new(BossTable.CreateDefault());
        WorldProgressAdapter = new ValheimWorldProgressSource(calculator, defeats);
        WorldProgress = WorldProgressAdapter;

        InvasionTier = new CharacterTierSource(new ValheimKnownItems(), gate);

        BannerView = new InvasionBanner();
        Notifier = new HudNotifier(BannerView);
        LocalPlayer = new ValheimPlayerGateway();
        Passwords = new PasswordBroker();
        Visit = new VisitSession();
        // The lambda reads Travel and ReturnHome lazily. Both are still null at this point and are
        // only assigned further down, so nothing may call it during Build.
        Session = new ValheimSessionContext(
            () => Travel.Pending || ReturnHome.Pending);
        Inventory = new ValheimInventoryGateway(Log);
        Stash = new FileStash(Log);
        Equipment = new LocalEquipmentSource();

        Network = new InvasionModNet();

        // The one shared mod-set inspection — the checks and the fingerprint
        // are read from the same source.
        Mods = new BepInExModSet(Log);

        CreativeGuard = new GuardCreativeWorld(
            new ValheimWorldModifiers(), Session, Log);

        // One publish carries the world arguments this mod controls: the tier,
        // the world password and the mod set.
        LobbyPublisher = new SteamLobbyPublisher(
            Visit, Session, InvasionTier, modVersion,
            () => Settings.WorldPassword,
            () => Mods.Fingerprint,
            () => CreativeGuard.Execute(),
            Log);
        StatusProvider = new InvasionStatusProvider(Visit, Session, Clock);
        Covenants = new CovenantProgress(
            Visit, Session, StatusProvider, new ValheimCovenantStore(),
            () => DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Log, Telemetry);

        // Admission and inventory cleaning, both checked against one gate.
        Filter = new EnforceProgressionGate(
            Inventory, Stash, gate, Visit, Session, Notifier, Log, Clock);

        StatCaps = new CapVisitorStats(Visit, Session, gate, Notifier, Log);

        Compliance = new ReportGateCompliance(
            Visit, Session, Inventory, gate, Filter, Network,
            modVersion, () => Mods.Fingerprint, Log);

        // The verification handshake and the mod-set gate, both host side.
        Peers = new ValheimPeerDirectory();
        Expeller = new ExpelVisitors(Network, Peers, Log, Clock, Telemetry);

        // Visitors are compared against the policy's clean fingerprint, not this host's own mod
        // set.
        VisitorCheck = new VerifyVisitors(
            Session, InvasionTier, Peers, Expeller, Notifier, Log, Clock,
            modVersion, () => ModSetPolicy.CleanFingerprint,
            peer => Visit.IsInvaderPeer(peer) || InvaderTag.IsInvaderPeer(peer));

        VisitorAudit = new AuditVisitorEquipment(Equipment, Expeller, gate, Notifier, Log);

        // The host audit reports, and only covers visitors that are settled
        // and not already leaving.
        HostAudit = new RunHostAudit(
            VisitorAudit, Session, InvasionTier,
            _ => AuditAction.Notify,
            peer => VisitorCheck.IsSettled(peer) && !Expeller.IsLeaving(peer),
            Clock);

        StashRestore = new RestoreStashedItems(
            Inventory, Stash, new ValheimGraveGateway(Log), Log);

        GateReceiver = new ReceiveWorldGate(Visit, Session, Filter, Log);

        // The skill margin and the mod-set block reason are read on each call, so settings changes
        // apply without a rebuild.
        WorldOpen = new ToggleWorldOpen(
            Visit, Session, InvasionTier, LobbyPublisher, Network,
            new ValheimHostSkillSource(() => Settings.SkillMargin), CreativeGuard,
            () => ModSetPolicy.BlockReason(Mods.ForeignNames), Telemetry);

        WelcomeInvader = new WelcomeInvader(
            Visit, Session, WorldOpen, Network, LocalPlayer, Notifier, Expeller, Log);
        InvasionPvp = new KeepInvasionPvp(Visit, StatusProvider, LocalPlayer, Log);
        InvasionVisibility = new KeepInvasionVisible(StatusProvider, LocalPlayer, Log);
        // Randomness is injected as a delegate returning a value in [0, 1], which keeps the reward
        // roll replaceable.
        KillReward = new GrantKillReward(
            Visit, StatusProvider, Inventory, Stash,
            () => UnityEngine.Random.value, Log);
        // Travel.Pending is read lazily, like the session lambda, because Travel is assigned later
        // in Build.
        InvaderSpawn = new PlaceInvaderSpawn(
            Session, Network, new ValheimLocalPosition(),
            new GeneratedTerrainProbe(), new LoadedTerrainProbe(), Log, Clock,
            () => Travel.Pending);
        ManualPvp = new ToggleManualPvp(
            Visit, Session, StatusProvider, Network, LocalPlayer, Notifier);

        // Boss defeats as world data; the progress source folds them into the
        // tier, and the progress report sends it on.
        BossDefeat = new RecordBossDefeat(
            calculator, defeats, WorldProgressAdapter, Log);
        ProgressReport = new ReportWorldProgress(calculator, defeats, WorldProgress, Log);

        // Everything below is the travel-between-worlds feature — the menu
        // browser, the invasion chaining, and the overlays their screens sit
        // behind.
        SearchPanel = new SearchPanel(Log, WorldOpen, Covenants,
            () => Settings.AdminWorldList,
            () => RandomInvasion.Execute(),
            () => Search.Search(),
            JoinFromList);
        Overlay = new TravelOverlay();
        Curtain = new ExitCurtain();
        // A null version gives a badge reading just "InvasionMod".
        Badge = new MenuBadge(modVersion is null ? "InvasionMod" : "InvasionMod " + modVersion);

        ValheimMenuGateway menus = new();
        ValheimTravelGateway travelGateway = new();
        Travel = new TravelToWorld(
            Visit, Network, travelGateway, menus, new TravelView(Overlay, SearchPanel),
            Notifier, Log, Clock, () => InvasionTier.ReadTier(), Telemetry, () => Covenants.Badge.Code);
        HostLost = new DetectHostLost(
            Session, LocalPlayer, new ValheimConnectionMonitor(), menus, Notifier, Log, Clock);
        HomeWorld = new ValheimHomeWorldGateway(Log);
        // The tag keeps the invader's streak, so it is built before ReturnHome counts it.
        InvaderTag = new InvaderTag(Visit);
        ReturnHome = new ReturnHome(
            Visit, Session, menus, HomeWorld, Notifier, Log, Clock,
            new GrantInvasionReward(Visit, Stash, () => UnityEngine.Random.value, Log),
            new InvaderStreak(InvaderTag), Covenants);
        HostDeath = new EndInvasionOnHostDeath(
            Visit, Session, Network, Notifier, Log, Telemetry);
        Deaths = new AnnounceDeaths(Session, Network, Notifier, Log, Clock);

        // Player-side discovery and join.
        SteamLobbyDirectory directory = new(
            Log, ex => SearchPanel.ShowStatus("The search failed."),
            () => Settings.SearchRegion);
        Search = new SearchOpenWorlds(
            directory,
            SearchPanel, modVersion, () => Mods.Fingerprint, () => WorldOpen.CurrentTier, Log, Clock,
            () => travelGateway.LocalUserId);
        // Results are fetched at join time, so an index refers to the latest search, not the one
        // in place at build time.
        JoinWorld = new JoinListedWorld(
            () => Search.Results, Passwords,
            Travel, SearchPanel, Log);
        // The block reason is read when an invasion is attempted, not fixed here.
        RandomInvasion = new InvadeRandomWorld(
            Search, JoinWorld, SearchPanel, () => UnityEngine.Random.value, Log, Clock,
            () => StatusProvider.BlockReason);

        SearchIndicator = new SearchIndicator();

        // Pacts and the looks of an invasion: name plates, auras, the pact window, the red sky.
        CovenantTag = new CovenantTag(Covenants);
        Aura = new InvaderAura();
        CovenantAura = new CovenantAura();
        PactWindow = new PactWindow(Log, Covenants, new PactStones(), Notifier.NotifyPlayer);
        Invaded = new InvadedWorld();

        Log.Info("Servicios del mod armados.");
    }

    /// <summary>
    /// Joins a listing from its results index, unless the current status
    /// blocks joining.
    /// </summary>
    private static void JoinFromList(int index)
    {
        // Checked at click time, so a status change after the list was shown still blocks the
        // join.
        string? blocked = StatusProvider.BlockReason;
        if (blocked is not null)
        {
            SearchPanel.ShowStatus(blocked);
            return;
        }

        JoinWorld.Execute(index);
    }

    /// <summary>
    /// Rebuilds the world-data caches for a newly loaded world and audits the
    /// tier table against its recipes.
    /// </summary>
    public static void OnWorldLoaded()
    {
        // Before Build every service is still null, so a load event that arrives early is ignored.
        if (!_built)
        {
            return;
        }

        // Order matters. The recipe index is rebuilt first, and the resolver cache is then cleared
        // so it re-derives tiers from the new recipes. The world progress and character tier
        // caches follow, since they depend on resolved tiers.
        Recipes.Invalidate();
        Recipes.EnsureBuilt();
        _resolver.Invalidate();
        WorldProgressAdapter.Invalidate();
        InvasionTier.Invalidate();

        // Runs after the rebuild, so the audit sees this world's recipes.
        new TierTableAuditor(Key, TierTable, Recipes, Log).Run();
    }

    /// <summary>
    /// Returns the session-scoped caches to their connection-start state.
    /// Called on leaving a world.
    /// </summary>
    public static void OnWorldLeft()
    {
        // A leave event before Build has nothing to reset.
        if (!_built)
        {
            return;
        }

        // Only session state is cleared. Tier and recipe caches stay until the next world loads.
        Visit.Reset();
        StatCaps.Reset();
        Compliance.Reset();
        VisitorCheck.Reset();
        VisitorAudit.ResetReports();
        Expeller.Reset();
        InvaderSpawn.Reset();
        RandomInvasion.Reset();
        Deaths.Clear();
    }
}
