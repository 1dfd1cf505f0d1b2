/*
 * Builds the fixed set of feature modules in one order and installs each into the network handler
 * registry. It then forwards the network session start and end events, and every Tick call, to the
 * modules in that same order. Installation stops at the first module whose Install throws: the
 * registry is disabled and the cause is rethrown wrapped, so Initialize never reaches the
 * session-event subscriptions. Callers reach individual modules through typed static properties
 * that are set as each module is added. Calling Initialize a second time would append a second set
 * of modules and a second pair of event subscriptions.
 */
using Multibonk.Net;
using Multibonk.Modules.CombatVisuals;
using Multibonk.Modules.Control;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Modules.Diagnostics;
using Multibonk.Modules.Enemies;
using Multibonk.Modules.FinalFight;
using Multibonk.Modules.Interactables;
using Multibonk.Modules.MapSync;
using Multibonk.Modules.Pickups;
using Multibonk.Modules.Players;
using Multibonk.Modules.PlayerState;
using Multibonk.Modules.Purchases;
using Multibonk.Modules.RewardChoices;
using Multibonk.Modules.RunState;
using Multibonk.Modules.Session;
using Multibonk.Modules.SharedRewards;
using Multibonk.Modules.TimeSync;
using System.Collections.Generic;

namespace Multibonk.Modules;

/// <summary>
/// One feature unit. A module owns its handlers, hooks and per-session state;
/// the host owns order, lifecycle and fail-stop installation.
/// </summary>
public interface IModule
{
    /// <summary>
    /// Registers this module's packet handlers; InstallAll calls it once per module, in list order.
    /// </summary>
    void Install(PacketRegistry registry);
    /// <summary>
    /// Runs for every module, in install order, when the network layer raises OnSessionStarted.
    /// </summary>
    void OnSessionStart(bool isHost);
    void OnSessionEnd();
    /// <summary>
    /// Default no-op, so modules with no per-frame work need not implement it; ModuleHost.Tick
    /// calls it on every module.
    /// </summary>
    void Tick() { }
}

internal static class ModuleInstallation
{
    /// <summary>
    /// Installs in enumeration order; after the first failure, no later module gets installed.
    /// </summary>
    internal static void InstallAll(IEnumerable<IModule> modules, PacketRegistry registry)
    {
        foreach (var module in modules)
        {
            try { module.Install(registry); }
            catch (System.Exception exception)
            {
                // Handlers are registered per packet. Never leave a partial
                // installation able to mutate the read loop after this throws.
                registry.Disable();
                // Names the failing module type and keeps the original exception as the inner
                // exception.
                throw new System.InvalidOperationException(
                    $"ModuleHost: {module.GetType().Name}.Install failed; mod composition aborted.",
                    exception);
            }
        }
    }
}

/// <summary>
/// Holds the modules under the names their callers use, in install order, and forwards the
/// session lifecycle and the frame tick to each.
/// </summary>
public static class ModuleHost
{
    /// <summary>
    /// Install order, which is also the order of session callbacks and ticks.
    /// </summary>
    private static readonly List<IModule> Modules = new List<IModule>();

    public static SessionModule Session { get; private set; }
    public static PlayerSyncModule PlayerSync { get; private set; }
    public static RunStateSyncModule RunState { get; private set; }
    public static EnemySyncModule EnemySync { get; private set; }
    public static InteractableSyncModule InteractableSync { get; private set; }
    public static PlayerStateSyncModule PlayerState { get; private set; }
    public static PickupSyncModule PickupSync { get; private set; }
    public static PurchaseModule Purchases { get; private set; }
    public static FinalFightSyncModule FinalFight { get; private set; }
    public static TimeSyncModule TimeSync { get; private set; }
    public static MapSyncModule MapSync { get; private set; }
    public static RewardChoiceSyncModule RewardChoices { get; private set; }
    public static CombatVisualSyncModule CombatVisuals { get; private set; }
    internal static DedicatedHostModule DedicatedHost { get; private set; }

    internal static void Initialize()
    {
        // The session comes first: the modules after it subscribe to its events when they install.
        Session = Add(new SessionModule());
        PlayerSync = Add(new PlayerSyncModule());
        RunState = Add(new RunStateSyncModule());
        EnemySync = Add(new EnemySyncModule());
        InteractableSync = Add(new InteractableSyncModule());
        PlayerState = Add(new PlayerStateSyncModule());
        PickupSync = Add(new PickupSyncModule());
        Purchases = Add(new PurchaseModule());
        FinalFight = Add(new FinalFightSyncModule());
        TimeSync = Add(new TimeSyncModule());
        MapSync = Add(new MapSyncModule());
        RewardChoices = Add(new RewardChoiceSyncModule());
        CombatVisuals = Add(new CombatVisualSyncModule());
        // These three modules get no property, so this host reaches them only through the list.
        Add(new SharedRewardSyncModule());
        Add(new StateDigestModule());
        Add(new GameControlModule());
        DedicatedHost = Add(new DedicatedHostModule());
        // Runs only after every module has been constructed and listed, so order in the list is
        // the install order.
        ModuleInstallation.InstallAll(Modules, Net.Net.Handlers);
        // Subscribed only after a successful InstallAll, so a failed composition never receives
        // session events.
        Net.Net.OnSessionStarted += isHost => { foreach (var module in Modules) module.OnSessionStart(isHost); };
        Net.Net.OnSessionEnded += () => { foreach (var module in Modules) module.OnSessionEnd(); };
        Log.Info($"ModuleHost: {Modules.Count} modules installed.");
    }

    /// <summary>
    /// Returns the same instance with its concrete type, so each property can be assigned in the
    /// same statement.
    /// </summary>
    private static T Add<T>(T module) where T : IModule
    {
        Modules.Add(module);
        return module;
    }

    internal static void Tick()
    {
        // There is no per-module catch, so an exception from one Tick skips the remaining modules
        // for this call and propagates to the caller.
        foreach (var module in Modules) module.Tick();
    }
}
