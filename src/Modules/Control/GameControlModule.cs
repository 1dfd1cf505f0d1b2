/*
 * Runs a line-based JSON command server on the loopback interface so an external test driver can
 * read game state and drive the game. Install binds the first free port in a small range and
 * starts a background accept thread, which serves one client at a time. Each request line is
 * picked apart by hand-written extractors into an id, a command name and an args object. The
 * command is queued onto the Unity main thread through MainThread.Enqueue while the socket thread
 * waits, so game objects are only touched from the main thread. Dispatch sends each command to a
 * method that returns raw JSON text, and HandleClient wraps that text in an envelope carrying ok
 * plus result or error. Many test actions require BotMovementControl.Enabled, and several that
 * change the world are refused on a client that is in a session but is not the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Threading;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Game.Spawning.New;
using Il2CppAssets.Scripts.Game.Spawning.New.Timelines;
using Il2CppAssets.Scripts.Inventory__Items__Pickups;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.GoldAndMoney;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Items;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Pickups;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Interactables;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Stats;
using Il2CppAssets.Scripts.Managers;
using Il2CppAssets.Scripts.Menu.Shop;
using Il2CppAssets.Scripts.Saves___Serialization.Progression.Stats;
using Il2CppAssets.Scripts.Utility;
using Il2CppAssets.Scripts.UI.InGame.FullMap;
using Il2CppAssets.Scripts.UI.InGame.Levelup;
using MelonLoader;
using Multibonk.Modules;
using Multibonk.Modules.CombatVisuals;
using Multibonk.Modules.DedicatedHost;
using Multibonk.Modules.Enemies;
using Multibonk.Modules.Players;
using Multibonk.Modules.PlayerState;
using Multibonk.Modules.Session;
using Multibonk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;
using Player = Il2CppAssets.Scripts.Actors.Player;

namespace Multibonk.Modules.Control;

/// <summary>
/// Test scaffolding. Localhost-only TCP JSON control channel exposing the running game for
/// automated testing. 127.0.0.1 only (never the LAN). One JSON command per line,
/// a JSON response per line.
/// </summary>
public sealed class GameControlModule : IModule
{
    /// <summary>
    /// First port tried; Install scans this port and the seven after it, so 25580 through 25587.
    /// </summary>
    public const int BasePort = 25580;
    /// <summary>
    /// The port that was actually bound, readable by other code; it keeps BasePort when no port
    /// could be bound, and only Install writes it.
    /// </summary>
    public static int Port { get; private set; } = BasePort;
    /// <summary>
    /// How long the socket thread waits for a queued command to finish on the main thread before
    /// replying with a timeout error.
    /// </summary>
    private const int MainThreadTimeoutMs = 15000;

    /// <summary>
    /// Bound listener, set only after Start has succeeded on one of the candidate ports.
    /// </summary>
    private TcpListener? _listener;
    private Thread? _acceptThread;
    /// <summary>
    /// Read by the background accept and read loops; volatile so they see the value written by the
    /// thread that called Install. It also decides whether accept and handler errors get logged.
    /// </summary>
    private volatile bool _running;

    public void Install(PacketRegistry registry)
    {
        // A second call after a successful bind returns at once, so there is only ever one
        // listener and one accept thread.
        if (_running) return;
        // Example: if two other game instances already hold 25580 and 25581, the third attempt
        // binds 25582 and Port becomes 25582.
        for (var p = BasePort; p < BasePort + 8; p++)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, p);
                listener.Start();
                _listener = listener;
                // Port and _running are set only after Start succeeds, so a failed attempt leaves
                // both unchanged for the next try.
                Port = p;
                _running = true;
                // A background thread does not keep the process alive when the game exits, so a
                // blocked AcceptTcpClient cannot hang shutdown.
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "MultibonkControl" };
                _acceptThread.Start();
                Log.Info($"[Control] Command socket listening on 127.0.0.1:{p} (test scaffolding).");
                return;
            }
            catch (SocketException)
            {
            }
            catch (Exception e)
            {
                // A SocketException, such as a port already in use, is swallowed by the block
                // above and the loop moves on to the next port. Any other error ends the scan
                // right away and no listener is left running.
                Log.Warn($"[Control] Could not start command socket on {p}: {e.Message}");
                return;
            }
        }
        // Reached only when all eight ports threw SocketException.
        Log.Warn($"[Control] No free command-socket port in {BasePort}..{BasePort + 7}.");
    }

    public void OnSessionStart(bool isHost) { }

    /// <summary>
    /// Ending a session stops any scripted bot movement, so it does not carry over into whatever
    /// runs next.
    /// </summary>
    public void OnSessionEnd() => BotMovementControl.Stop();

    /// <summary>
    /// Runs every frame but only acts while bot control is enabled. Each setting is written only
    /// when it differs, so steady frames do no work.
    /// </summary>
    public void Tick()
    {
        if (!BotMovementControl.Enabled) return;
        // Unity ignores targetFrameRate while vSyncCount is nonzero, so vSync is switched off
        // first for the 30 fps cap to take effect.
        if (QualitySettings.vSyncCount != 0) QualitySettings.vSyncCount = 0;
        if (Application.targetFrameRate != 30) Application.targetFrameRate = 30;
    }

    /// <summary>
    /// Clients are handled one after another on this thread, so a second connection waits in the
    /// listen backlog until the current client disconnects.
    /// </summary>
    private void AcceptLoop()
    {
        while (_running)
        {
            TcpClient? client = null;
            try
            {
                // Blocks until a client connects.
                client = _listener!.AcceptTcpClient();
            }
            catch (Exception e)
            {
                // Errors are logged only while the server is meant to be running, and the loop
                // retries the accept.
                if (_running) Log.Warn("[Control] Accept loop error: " + e.Message);
                continue;
            }

            try
            {
                // Turning off Nagle's algorithm sends each short one-line response at once instead
                // of holding it back to batch.
                client.NoDelay = true;
                // IO and socket exceptions, which occur when a client drops mid-conversation, are
                // swallowed without logging. Any other error is logged, and the socket is closed
                // either way.
                HandleClient(client);
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (Exception e)
            {
                if (_running) Log.Warn("[Control] Client handler error: " + e.Message);
            }
            finally
            {
                // Closing is attempted even after an error, and any exception from Close is
                // ignored so the accept loop keeps going.
                try { client?.Close(); } catch { }
            }
        }
    }

    /// <summary>
    /// Reads newline-terminated requests and writes exactly one newline-terminated response for
    /// each non-blank request, in order, until the client closes or the server stops.
    /// </summary>
    private void HandleClient(TcpClient client)
    {
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // UTF8Encoding(false) writes no byte-order mark at the start of the stream. AutoFlush
        // pushes each response out on WriteLine, and NewLine is fixed to "\n" whatever the
        // platform.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

        string? line;
        // ReadLine returns null when the peer closes its side, which ends the loop and lets the
        // using declarations dispose the reader, writer and stream.
        while (_running && (line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank or whitespace-only lines get no response at all.
            if (line.Length == 0) continue;

            // A missing id is echoed as an empty string. A missing cmd becomes "" and Dispatch
            // rejects it as unknown. A missing or non-object args becomes "{}", so argument
            // lookups find nothing and fall back to their defaults.
            var id = ExtractJsonString(line, "id") ?? "";
            var cmd = ExtractJsonString(line, "cmd") ?? "";
            var argsJson = ExtractJsonObject(line, "args") ?? "{}";

            string response;
            try
            {
                // Blocks this socket thread until the main thread has run the command or the
                // timeout has passed.
                var result = RunOnMainThread(cmd, argsJson);
                // The result is spliced in without escaping, so every command must return valid
                // JSON text. Example: the line {"id":"7","cmd":"ping"} produces
                // {"id":"7","ok":true,"result":{"pong":true}}.
                response = $"{{\"id\":{Quote(id)},\"ok\":true,\"result\":{result}}}";
            }
            catch (Exception e)
            {
                // Any failure, including a timeout or a bad argument, becomes ok:false with the
                // innermost exception's type name and message as a quoted string. The connection
                // stays open for the next request.
                response = $"{{\"id\":{Quote(id)},\"ok\":false,\"error\":{Quote(Unwrap(e))}}}";
            }

            writer.WriteLine(response);
        }
    }

    /// <summary>
    /// Hands the command to the main-thread queue and turns the outcome back into a return value or
    /// a thrown exception on the calling thread.
    /// </summary>
    private static string RunOnMainThread(string cmd, string argsJson)
    {
        // Captured by the queued lambda and written on the main thread. The Set/Wait pair on the
        // event makes those writes visible here before they are read.
        string? result = null;
        Exception? error = null;
        using var done = new ManualResetEventSlim(false);
        MainThread.Enqueue(() =>
        {
            try
            {
                result = Dispatch(cmd, argsJson);
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                // Set in finally so the waiting socket thread wakes whether Dispatch returned or
                // threw.
                done.Set();
            }
        });
        // When the command does not finish within 15000 ms, the caller gets a TimeoutException
        // naming the command.
        if (!done.Wait(MainThreadTimeoutMs))
            throw new TimeoutException($"command '{cmd}' did not complete on the main thread within {MainThreadTimeoutMs} ms");
        // Rethrows the main-thread exception on the socket thread, where HandleClient turns it
        // into an error response.
        if (error != null) throw error;
        // A command that returned null is reported as the JSON literal null.
        return result ?? "null";
    }

    /// <summary>
    /// Runs on the main thread. Each case returns JSON text, and anything it throws becomes an
    /// error response.
    /// </summary>
    private static string Dispatch(string cmd, string argsJson)
    {
        switch (cmd)
        {
            case "status": return Status();
            case "select_character": return SelectCharacter(ExtractJsonString(argsJson, "name"));
            // The tier is read as a float and truncated, so "tier":1.9 selects 1, and a missing
            // tier selects 0.
            case "select_tier": return SelectTier((int)ParseFloat(argsJson, "tier"));
            case "start_run": return StartRun(ExtractJsonString(argsJson, "character"));
            case "boss_fight_test": return BossFightTest();
            case "spawn_boss": return SpawnBoss();
            case "net_host":
                // The net_* commands only place a request with Mod and reply at once. Whether
                // hosting, joining or starting succeeded has to be checked afterwards through
                // status.
                Mod.RequestHost();
                return "{\"requested\":\"host\"}";
            case "net_join":
                // Joining defaults to the loopback address when args.host is absent or is not a
                // string.
                Mod.RequestJoin(ExtractJsonString(argsJson, "host") ?? "127.0.0.1");
                return "{\"requested\":\"join\"}";
            case "net_disconnect":
                Mod.RequestDisconnect();
                return "{\"requested\":\"disconnect\"}";
            case "net_start_game":
                Mod.RequestStartGame();
                return "{\"requested\":\"start_game\"}";
            // Interact targets the boss spawner when args.target is absent.
            case "interact": return Interact(ExtractJsonString(argsJson, "target") ?? "boss");
            case "test_action": return TestAction(ExtractJsonString(argsJson, "action"), argsJson);
            case "teleport": return Teleport(argsJson);
            case "heal": return Heal();
            case "end_run":
                // OnDied is called only when a GameManager exists, but the reply reports the
                // request either way.
                GameManager.Instance?.OnDied();
                return "{\"requested\":\"end_run\"}";
            // Missing x, z or duration values are passed as 0.
            case "move": return BotMovementControl.Move(ParseFloat(argsJson, "x"), ParseFloat(argsJson, "z"), ParseFloat(argsJson, "duration"));
            case "stop_move": return BotMovementControl.Stop();
            case "ping": return "{\"pong\":true}";
            // Unknown command names come back to the client as ok:false with an ArgumentException
            // message.
            default: throw new ArgumentException($"unknown cmd '{cmd}'");
        }
    }

    // ----- commands -----

    private static string Status()
    {
        // Builds one large JSON object by appending "key":value pairs, each followed by a comma,
        // then trims the last comma before closing. Every value must already be JSON text: strings
        // go through Quote, numbers through invariant-culture formatting, and objects through
        // JsonSerializer.
        var sb = new StringBuilder("{");
        string scene = "";
        // A failure reading the scene leaves the name as an empty string instead of failing the
        // whole status call.
        try { scene = SceneManager.GetActiveScene().name; } catch { }
        Append(sb, "scene", Quote(scene));
        bool inMenu = false;
        try { inMenu = MapController.IsMainMenu(); } catch { }
        Append(sb, "isMainMenu", inMenu ? "true" : "false");
        GameManager? gm = GameManager.Instance;
        Append(sb, "gameManager", gm != null ? "true" : "false");
        // When there is no GameManager these flags are false. SafeBool also turns any exception
        // from the getter into false.
        Append(sb, "isPlaying", gm != null && SafeBool(() => gm.IsPlaying()) ? "true" : "false");
        Append(sb, "isGameOver", gm != null && SafeBool(() => gm.isGameOver) ? "true" : "false");
        Append(sb, "enteredBossRoom", gm != null && SafeBool(() => gm.HasEnteredBossRoom()) ? "true" : "false");
        Append(sb, "isFinalBossStage", SafeBool(() => MapController.IsFinalBossStage()) ? "true" : "false");
        // SafeInt reports -1 when the stage index cannot be read.
        Append(sb, "stageIndex", SafeInt(() => MapController.GetStageIndex()).ToString(CultureInfo.InvariantCulture));
        Append(sb, "dedicated", DedicatedHostModule.IsAuthority ? "true" : "false");
        var localPlayer = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
        // Written as != false, so when the session has no entry for the local player this reports
        // true.
        Append(sb, "isParticipant", localPlayer?.IsParticipant != false ? "true" : "false");
        var participantCount = 0;
        foreach (var participant in ModuleHost.Session.Players())
            if (participant.IsParticipant) participantCount++;
        Append(sb, "participantCount", participantCount.ToString(CultureInfo.InvariantCulture));
        Append(sb, "localUuid", ModuleHost.Session.LocalUuid.ToString(CultureInfo.InvariantCulture));
        Append(sb, "inSession", Net.Net.InSession ? "true" : "false");
        Append(sb, "isHost", Net.Net.IsHost ? "true" : "false");
        Append(sb, "localGameplayReady", ModuleHost.Session.LocalGameplayReady ? "true" : "false");
        Append(sb, "paused", MyTime.paused ? "true" : "false");
        // These diagnostics objects are serialized with System.Text.Json defaults, which emit
        // their public properties.
        Append(sb, "botInput", JsonSerializer.Serialize(BotMovementControl.Diagnostics));
        Append(sb, "targetFrameRate", Application.targetFrameRate.ToString(CultureInfo.InvariantCulture));
        Append(sb, "nativeTimeline", JsonSerializer.Serialize(DescribeNativeTimeline()));
        Append(sb, "botNavigation", JsonSerializer.Serialize(BotMovementControl.ObserveNavigation()));
        Append(sb, "xpCorrectionNotifications", ModuleHost.PlayerState.XpCorrectionNotifications.ToString(CultureInfo.InvariantCulture));
        Append(sb, "goldAccounting", JsonSerializer.Serialize(ModuleHost.PlayerState.GoldAccounting));
        Append(sb, "finalFight", JsonSerializer.Serialize(ModuleHost.FinalFight.Describe()));
        Append(sb, "bossHealth", JsonSerializer.Serialize(ModuleHost.EnemySync.DescribeBossHealth()));
        Append(sb, "lastRemoteHit", JsonSerializer.Serialize(ModuleHost.EnemySync.LastRemoteHit));
        Append(sb, "lastRemoteHitMotion", JsonSerializer.Serialize(ModuleHost.EnemySync.DescribeRemoteHitMotion()));
        Append(sb, "nativeKillCredit", JsonSerializer.Serialize(DescribeNativeKillCredit()));
        Append(sb, "lastSharedDeathCredit", JsonSerializer.Serialize(ModuleHost.EnemySync.LastSharedDeathCredit));
        Append(sb, "sharedDamageCredit", JsonSerializer.Serialize(ModuleHost.EnemySync.SharedDamageDiagnostics));
        Append(sb, "weaponBindings", DescribeWeaponBindings());
        var victory = Object.FindObjectOfType<VictoryScreen>();
        // Counts as visible only when the screen exists and its content object is active in the
        // hierarchy.
        Append(sb, "victoryVisible", victory != null && victory.content != null && victory.content.activeInHierarchy ? "true" : "false");
        var death = Object.FindObjectOfType<DeathScreen>();
        // True when the stats window is active, or when the dead UI window is active and either
        // has no canvas group or is faded in above 0.9 alpha. For example, alpha 0.5 partway
        // through a fade reports false.
        Append(sb, "runSummaryVisible", death != null &&
            ((death.statsWindow != null && death.statsWindow.activeInHierarchy) ||
             (death.deadUiWindow != null && death.deadUiWindow.activeInHierarchy &&
              (death.canvasGroup == null || death.canvasGroup.alpha > 0.9f))) ? "true" : "false");
        // Non-finite values are skipped because System.Text.Json rejects NaN and Infinity by
        // default and would throw while serializing.
        var stats = new Dictionary<string, float>();
        if (Player.MyPlayer.Instance?.inventory?.playerStats?.stats is { } nativeStats)
        {
            // The native dictionary is walked with GetEnumerator and MoveNext, and each stat key
            // is written using its enum name.
            var e = nativeStats.GetEnumerator();
            while (e.MoveNext())
            {
                var kv = e.Current;
                if (float.IsFinite(kv.Value)) stats[kv.Key.ToString()] = kv.Value;
            }
        }
        Append(sb, "personalStats", JsonSerializer.Serialize(stats));
        // F writes at most two decimal places, so 12.345 becomes "12.35" and 3.0 becomes "3".
        Append(sb, "stageTimer", F(MyTime.stageTimer));
        Append(sb, "runTimer", F(MyTime.runTimer));
        var levelup = Object.FindObjectOfType<LevelupScreen>();
        // Reports the number of upgrade buttons only while the level-up window is active, and 0
        // otherwise.
        int upgradeChoices = levelup != null && levelup.window != null &&
                             levelup.window.activeInHierarchy &&
                             levelup.upgradePicker?.buttons != null
            ? levelup.upgradePicker.buttons.Length
            : 0;
        var chestWindow = Object.FindObjectOfType<ChestWindowUi>();
        var rewardWindowOpen = chestWindow != null && chestWindow.window != null &&
                               chestWindow.window.gameObject.activeInHierarchy;
        Append(sb, "rewardWindowOpen", rewardWindowOpen ? "true" : "false");
        // An item is ready only when the chest window is open and its item data has been filled
        // in, which is what take_reward requires.
        Append(sb, "rewardItemReady", rewardWindowOpen && chestWindow.itemData != null ? "true" : "false");
        Append(sb, "upgradeChoices", upgradeChoices.ToString(CultureInfo.InvariantCulture));
        Append(sb, "holdsLevelUp", ModuleHost.RunState.HoldsLevelUpPause ? "true" : "false");
        Append(sb, "layoutReady", ModuleHost.InteractableSync.LayoutReady ? "true" : "false");
        Append(sb, "hostLayoutCount", ModuleHost.InteractableSync.HostLayoutObjectCount.ToString(CultureInfo.InvariantCulture));
        Append(sb, "clientLayoutCount", ModuleHost.InteractableSync.ClientLayoutObjectCount.ToString(CultureInfo.InvariantCulture));
        Append(sb, "clientLayoutReceived", ModuleHost.InteractableSync.ClientLayoutReceivedCount.ToString(CultureInfo.InvariantCulture));
        Append(sb, "localDowned", PlayerStateSyncModule.LocalIsDowned ? "true" : "false");
        Append(sb, "transformEntriesSent", ModuleHost.EnemySync.LastTransformEntriesSent.ToString(CultureInfo.InvariantCulture));
        Append(sb, "transformPacketsSent", ModuleHost.EnemySync.LastTransformPacketsSent.ToString(CultureInfo.InvariantCulture));
        // -1 stands for "unavailable" for hp and maxHp, for example before a run has started or
        // when there is no GameManager.
        float hp = -1f;
        float maxHp = -1f;
        try
        {
            var inv = gm != null && Player.MyPlayer.Instance != null ? Player.MyPlayer.Instance.inventory : null;
            var health = inv != null ? inv.playerHealth : null;
            if (health != null)
            {
                hp = health.hp;
                maxHp = health.maxHp;
            }
        }
        catch { }
        Append(sb, "hp", F(hp));
        Append(sb, "maxHp", F(maxHp));
        var invFull = Player.MyPlayer.Instance?.inventory;
        // Each of these falls back to -1 when any link in the inventory chain is missing.
        Append(sb, "xp", (invFull?.playerXp?.xp ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "level", (invFull?.playerXp?.level ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "gold", F(invFull?.gold ?? -1f));
        Append(sb, "goldInt", (invFull?.goldInt ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "pendingXp", (invFull?.pendingXp ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "xpCarry", F(invFull?.playerXp?.leftOverXp ?? -1f));
        Append(sb, "itemCount", (invFull?.itemInventory?.items?.Count ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "purchaseFixture", DescribePurchaseFixture());
        var statsObj = new Dictionary<string, float>();
        // Fills a second stats map from the same source with the same rule that skips non-finite
        // values, and emits it under "stats".
        if (invFull?.playerStats?.stats != null) { var e = invFull.playerStats.stats.GetEnumerator(); while (e.MoveNext()) if (float.IsFinite(e.Current.Value)) statsObj[e.Current.Key.ToString()] = e.Current.Value; }
        var weaponsList = new List<string>();
        // Only the weapon keys are listed, as enum names.
        if (invFull?.weaponInventory?.weapons != null) { var e = invFull.weaponInventory.weapons.GetEnumerator(); while (e.MoveNext()) weaponsList.Add(e.Current.Key.ToString()); }
        Append(sb, "weapons", JsonSerializer.Serialize(weaponsList));
        Append(sb, "stats", JsonSerializer.Serialize(statsObj));
        Append(sb, "sharedProgressRevision", ModuleHost.PlayerState.SharedProgressRevision.ToString(CultureInfo.InvariantCulture));
        Append(sb, "mapSync", JsonSerializer.Serialize(ModuleHost.MapSync.GetDiagnostics()));
        Append(sb, "bossCurses", (gm?.bossCurses ?? -1).ToString(CultureInfo.InvariantCulture));
        Append(sb, "chestsPurchased", MoneyUtility.chestsPurchased.ToString(CultureInfo.InvariantCulture));
        Append(sb, "chestPriceIncrease", F(MoneyUtility.chestPriceIncrease));
        Append(sb, "shrines", DescribeShrines());
        // Every Pickup in the scene is listed, including ones already picked up (taken is true),
        // up to 200 entries.
        var pickups = new List<object>();
        foreach (var p in Object.FindObjectsOfType<Pickup>())
        {
            var pp = p.transform.position;
            pickups.Add(new { id = p.GetInstanceID(), kind = p.ePickup.ToString(), amount = p.GetValue(), taken = p.pickedUp, pos = new[] { pp.x, pp.y, pp.z } });
            if (pickups.Count >= 200) break;
        }
        Append(sb, "pickups", JsonSerializer.Serialize(pickups));
        // SafeStr yields an empty string if reading the selected character throws.
        Append(sb, "selectedCharacter", Quote(SafeStr(() => CharacterMenu.selectedCharacter.ToString())));
        var pos = Vector3.zero;
        bool havePos = false;
        try
        {
            // The position comes from the GameManager's player movement component. Without it,
            // playerPos is reported as null.
            var movement = gm != null ? gm.GetPlayerMovement() : null;
            if (movement != null) { pos = movement.transform.position; havePos = true; }
        }
        catch { }
        // Falls back to world forward (0,0,1) when no camera is tagged as main.
        var fwd = Camera.main != null ? Camera.main.transform.forward : Vector3.forward;
        Append(sb, "cameraForward", $"[{F(fwd.x)},{F(fwd.y)},{F(fwd.z)}]");
        Append(sb, "playerPos", havePos ? $"[{F(pos.x)},{F(pos.y)},{F(pos.z)}]" : "null");
        var ground = false; var gh = new RaycastHit();
        // Casts a ray straight down from 0.25 units above the player's position, for up to 8
        // units, against the GameManager's ground layer mask and ignoring triggers. For a player
        // standing exactly on flat ground, the hit distance is about 0.25.
        if (havePos && gm != null) ground = Physics.Raycast(pos + Vector3.up * 0.25f, Vector3.down, out gh, 8f, gm.whatIsGround, QueryTriggerInteraction.Ignore);
        // When nothing is hit, distance is -1 and normalY is 0.
        Append(sb, "playerGround", JsonSerializer.Serialize(new { grounded = ground, distance = ground ? gh.distance : -1f, normalY = ground ? gh.normal.y : 0f }));
        Append(sb, "hostEnemyCount", SafeInt(() => ModuleHost.EnemySync.HostTrackedEnemyCount).ToString(CultureInfo.InvariantCulture));
        Append(sb, "clientEnemyCount", SafeInt(() => ModuleHost.EnemySync.ClientLiveEnemyCount).ToString(CultureInfo.InvariantCulture));
        Append(sb, "replicatedEnemies", DescribeReplicatedEnemies());
        Append(sb, "hostEnemies", DescribeHostEnemies());
        Append(sb, "nativeEnemyWaves", DescribeEnemyWaves());
        Append(sb, "serverPlayerProxies", DescribeServerPlayerProxies());
        Append(sb, "bossSpawners", DescribeInteractables<InteractableBossSpawner>());
        Append(sb, "bossStates", JsonSerializer.Serialize(DescribeBossStates()));
        Append(sb, "finalBossSpawners", DescribeInteractables<InteractableBossSpawnerFinal>());
        Append(sb, "portals", DescribeInteractables<InteractablePortal>());
        Append(sb, "finalPortals", DescribeInteractables<InteractablePortalFinal>());
        Append(sb, "chests", DescribeInteractables<InteractableChest>());
        Append(sb, "openChests", DescribeInteractables<OpenChest>());
        Append(sb, "challenges", DescribeChallenges());
        Append(sb, "combatVisuals", JsonSerializer.Serialize(ModuleHost.CombatVisuals.GetDiagnostics()));
        // Every Append leaves a trailing comma, so the last one is removed here before the object
        // is closed.
        TrimComma(sb);
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Selects a character through the real character menu, so the menu, the static selection and
    /// the session all agree.
    /// </summary>
    private static string SelectCharacter(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("select_character needs args.name");
        // The parse is case-insensitive. Enum.TryParse also accepts numeric strings, so the
        // IsDefined check below is what rejects a number such as "999" that has no named
        // character.
        if (!System.Enum.TryParse(typeof(ECharacter), name, true, out var character))
            throw new ArgumentException("unknown character '" + name + "'");
        if (!System.Enum.IsDefined(typeof(ECharacter), character)) throw new ArgumentException("unknown character");
        // Characters can only be chosen on the main menu.
        if (!MapController.IsMainMenu())
            throw new InvalidOperationException("Select a character from the main menu before starting a run.");

        CharacterMenu? menu = null;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets. The scene check
        // picks the first menu that lives in a loaded scene rather than a prefab asset.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<CharacterMenu>())
            if (candidate.gameObject.scene.IsValid()) { menu = candidate; break; }
        if (menu == null) throw new InvalidOperationException("Open the character menu before selecting a character.");

        // TryInit is called before characterButtons is scanned for the button whose character data
        // matches the parsed enum value.
        menu.TryInit();
        MyButtonCharacter? button = null;
        foreach (var candidate in menu.characterButtons)
            if (candidate != null && candidate.characterData != null && candidate.characterData.eCharacter == (ECharacter)character)
            {
                button = candidate;
                break;
            }
        if (button == null) throw new InvalidOperationException("Character button not available: " + name);

        // Use the native selection and confirm path.
        menu.OnSelectCharacter(button);
        // The selection runs through the menu's own handlers, select first and then confirm. The
        // static selection and the session are then updated so other modules see the choice.
        menu.OnConfirmCharacter(button);
        CharacterMenu.selectedCharacter = (ECharacter)character;
        ModuleHost.Session.ObserveLocalCharacterSelection(button.characterData);
        return "{\"selectedCharacter\":" + Quote(((ECharacter)character).ToString()) + "}";
    }

    private static string SelectTier(int tier)
    {
        // Only tiers 0, 1 and 2 are accepted, and only on the main menu.
        if (!MapController.IsMainMenu() || tier < 0 || tier > 2) throw new ArgumentException("Select tier 0..2 from main menu");
        var main = Object.FindObjectOfType<MainMenu>();
        // Moves to map selection so that a MapSelectionUi exists to edit. When no MainMenu is
        // found, this step is skipped.
        main?.GoToMapSelection();
        var map = Object.FindObjectOfType<MapSelectionUi>();
        if (map == null || map.runConfig == null) throw new InvalidOperationException("No run configuration");
        // Only records the tier in the run configuration; starting the map is left to start_run.
        map.runConfig.mapTierIndex = tier;
        return "{\"tier\":" + tier + "}";
    }

    private static string StartRun(string character)
    {
        // When a character is given, SelectCharacter must succeed first, and it throws outside the
        // main menu, which aborts the start.
        if (!string.IsNullOrEmpty(character)) SelectCharacter(character);
        var map = Object.FindObjectOfType<MapSelectionUi>();
        // When map selection is not open yet, it is opened from the main menu and then looked up
        // again.
        if (map == null)
        {
            var main = Object.FindObjectOfType<MainMenu>();
            if (main == null) throw new InvalidOperationException("no MapSelectionUi and no MainMenu in scene - not on the menu?");
            main.GoToMapSelection();
            map = Object.FindObjectOfType<MapSelectionUi>();
            if (map == null) throw new InvalidOperationException("MapSelectionUi still not present after MainMenu.GoToMapSelection()");
        }
        // This check comes after the navigation above, so a refused start leaves the UI on map
        // selection.
        if (!ModuleHost.Session.LocalRunStartAllowed())
            throw new InvalidOperationException("Wait for the host to Start Game.");
        map.StartMap();
        // Reports the character held in the static selection when the map was started.
        return "{\"startedMap\":true,\"character\":" + Quote(SafeStr(() => CharacterMenu.selectedCharacter.ToString())) + "}";
    }

    private static string BossFightTest()
    {
        // Uses the map-selection screen's boss test when that screen is present, and otherwise the
        // MapController entry point. The reply's "via" field says which path ran.
        var map = Object.FindObjectOfType<MapSelectionUi>();
        if (map != null)
        {
            map.StartBossFightTest();
            return "{\"startedBossFightTest\":true,\"via\":\"MapSelectionUi\"}";
        }
        MapController.TestFinalBoss();
        return "{\"startedBossFightTest\":true,\"via\":\"MapController.TestFinalBoss\"}";
    }

    private static string SpawnBoss()
    {
        var em = EnemyManager.Instance;
        if (em == null) throw new InvalidOperationException("no EnemyManager");
        // Both managers are required, and a missing one becomes an error response.
        var sc = em.summonerController ?? throw new InvalidOperationException("no summonerController");
        var player = MyPlayer.Instance;
        // Spawns 12 units ahead of the local player, or at the world origin when there is no
        // player. Example: a player at (10,0,0) facing +z gives (10,0,12).
        var at = (player != null && player.transform != null)
            ? player.transform.position + player.transform.forward * 12f
            : Vector3.zero;
        var spawned = sc.SpawnStageBoss(at);
        var count = 0;
        // A failure reading the spawned count is ignored and reported as 0.
        try { count = spawned != null ? spawned.Count : 0; } catch { }
        return $"{{\"spawnStageBoss\":true,\"count\":{count},\"at\":[{F(at.x)},{F(at.y)},{F(at.z)}]}}";
    }

    private static string Heal()
    {
        try
        {
            // Sets hp straight to maxHp. Any failure, including a missing player, is rethrown with
            // a "heal failed:" prefix, for example "InvalidOperationException: heal failed: no
            // PlayerHealth".
            var inv = Player.MyPlayer.Instance != null ? Player.MyPlayer.Instance.inventory : null;
            var hp = inv != null ? inv.playerHealth : null;
            if (hp == null) throw new InvalidOperationException("no PlayerHealth");
            hp.hp = hp.maxHp;
            return "{\"healed\":true,\"hp\":" + F(hp.hp) + "}";
        }
        catch (Exception e)
        {
            throw new InvalidOperationException("heal failed: " + e.Message);
        }
    }

    private static string Teleport(string argsJson)
    {
        // Missing coordinates become 0, so an empty args object teleports the player to the world
        // origin.
        float tx = ParseFloat(argsJson, "x");
        float ty = ParseFloat(argsJson, "y");
        float tz = ParseFloat(argsJson, "z");
        var gm = GameManager.Instance;
        // The player is looked up only when a GameManager exists, so outside a run this reports
        // that there is no player to teleport.
        var player = gm != null ? MyPlayer.Instance : null;
        if (player == null) throw new InvalidOperationException("no MyPlayer to teleport");
        var dest = new Vector3(tx, ty, tz);
        try
        {
            // Tries the game's own teleport first. If it throws, the transform position is written
            // directly instead.
            player.TeleportPlayerImmediate(dest, Vector3.forward, Vector3.forward, 0f);
        }
        catch
        {
            player.transform.position = dest;
        }
        return $"{{\"teleportedTo\":[{F(tx)},{F(ty)},{F(tz)}]}}";
    }

    /// <summary>
    /// Reads a number after the first occurrence of the quoted key. Leading spaces and quote marks
    /// are skipped, so both 5 and "5" work. Digits, signs, dots and e/E are then collected and
    /// parsed with the invariant culture. A missing key or text that does not parse gives 0.
    /// Example: {"x": -3.5e1} reads "-3.5e1" and returns -35.
    /// </summary>
    private static float ParseFloat(string json, string key)
    {
        var keyPos = FindKey(json, key);
        if (keyPos < 0) return 0f;
        while (keyPos < json.Length && json[keyPos] != ':') keyPos++;
        keyPos++;
        while (keyPos < json.Length && (json[keyPos] == ' ' || json[keyPos] == '"')) keyPos++;
        var start = keyPos;
        while (keyPos < json.Length && (char.IsDigit(json[keyPos]) || json[keyPos] == '-' || json[keyPos] == '+' || json[keyPos] == '.' || json[keyPos] == 'e' || json[keyPos] == 'E')) keyPos++;
        return float.TryParse(json.Substring(start, keyPos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
    }

    /// <summary>
    /// Maps a target name to an interactable type and uses the one nearest the local player. The
    /// reply names the type and says whether its Interact call returned true.
    /// </summary>
    private static string Interact(string target)
    {
        string kind;
        bool ok;
        switch (target)
        {
            case "boss":        ok = InteractNearest<InteractableBossSpawner>(out kind); break;
            case "final_boss":  ok = InteractNearest<InteractableBossSpawnerFinal>(out kind); break;
            case "portal":      ok = InteractNearest<InteractablePortal>(out kind); break;
            case "final_portal":ok = InteractNearest<InteractablePortalFinal>(out kind); break;
            case "challenge":   ok = InteractNearest<InteractableShrineChallenge>(out kind); break;
            case "chest":       ok = InteractNearest<InteractableChest>(out kind); break;
            case "balance":     ok = InteractNearest<InteractableShrineBalance>(out kind); break;
            case "cursed":      ok = InteractNearest<InteractableShrineCursed>(out kind); break;
            case "greed":       ok = InteractNearest<InteractableShrineGreed>(out kind); break;
            case "magnet":      ok = InteractNearest<InteractableShrineMagnet>(out kind); break;
            case "moai":        ok = InteractNearest<InteractableShrineMoai>(out kind); break;
            default: throw new ArgumentException("unknown interact target '" + target + "'");
        }
        return $"{{\"interacted\":{(ok ? "true" : "false")},\"target\":{Quote(kind)}}}";
    }

    private static string TestAction(string? action, string argsJson)
    {
        // Every test action, including the read-only ones, needs a local player instance.
        if (Player.MyPlayer.Instance == null) throw new InvalidOperationException("No active local player");
        switch (action)
        {
            case "add_test_item":
            case "remove_test_item":
            case "inspect_test_item":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                // Item names are matched case-insensitively, and the IsDefined check rejects
                // numeric strings that have no named item.
                if (!Enum.TryParse<EItem>(ExtractJsonString(argsJson, "name"), true, out var itemId) || !Enum.IsDefined(typeof(EItem), itemId))
                    throw new ArgumentException("Unknown native item");
                // The inspect variant returns a reflection dump of the owned item instead of
                // changing the inventory.
                if (action == "inspect_test_item") return JsonSerializer.Serialize(InspectNativeItem(itemId));
                if (action == "add_test_item") Player.MyPlayer.Instance.inventory.itemInventory.AddItem(itemId);
                else Player.MyPlayer.Instance.inventory.itemInventory.RemoveItem(itemId, false);
                return "{\"applied\":true}";
            }
            case "save_test_progress":
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                SaveManager.Instance.SaveStats();
                return "{\"nativeStatsSaved\":true}";
            case "visual_targets":
            {
                // The mode defaults to "durable". Only "durable" and "kills" are accepted, and the
                // flag passed on is whether the mode is "kills".
                var mode = ExtractJsonString(argsJson, "mode") ?? "durable";
                if (mode != "durable" && mode != "kills") throw new ArgumentException("Unknown visual staging mode");
                var count = ModuleHost.EnemySync.PrepareVisualTargets(
                    new Vector3(
                        ParseFloat(argsJson, "x"),
                        ParseFloat(argsJson, "y"),
                        ParseFloat(argsJson, "z")),
                    new Vector3(ParseFloat(argsJson, "dx"), 0f, ParseFloat(argsJson, "dz")),
                    mode == "kills");
                return JsonSerializer.Serialize(count);
            }
            case "kill_enemies":
                // Allowed when not in a session or when hosting; a joined client gets an error.
                if (Net.Net.InSession && !Net.Net.IsHost) throw new InvalidOperationException("Authority only");
                var killed = 0;
                foreach (var enemy in Object.FindObjectsOfType<Enemy>())
                {
                    // Enemies that are null, or already dead or dying, are skipped so they are not
                    // killed twice or counted.
                    if (enemy == null || enemy.IsDeadOrDyingNextFrame()) continue;
                    // Preserve native kill/death consequences.
                    enemy.Kill("multibonk_test");
                    killed++;
                }
                return "{\"killed\":" + killed + "}";
            case "test_health":
            {
                // Raises both this player's max health and the static cap to 100,000,000 before
                // filling hp, so the new maximum is in place before hp is set.
                Player.MyPlayer.Instance.inventory.playerHealth.maxHp = 100000000;
                PlayerHealth.maxMaxHp = 100000000;
                Player.MyPlayer.Instance.inventory.playerHealth.hp = 100000000;
                return "{\"applied\":true}";
            }
            case "xp_ahead":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                // Changes the xp field directly by one point, unlike grant_xp, which goes through
                // AddXp.
                Player.MyPlayer.Instance.inventory.playerXp.xp += 1;
                return "{\"applied\":true}";
            }
            case "native_boss_hit":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                // hostId is read with JsonDocument, so a missing or non-integer hostId throws and
                // becomes an error response. The damage amount is read with ParseFloat and is 0
                // when absent.
                using var json = JsonDocument.Parse(argsJson);
                var report = ModuleHost.EnemySync.DamageBossForAcceptance(
                    json.RootElement.GetProperty("hostId").GetInt32(),
                    ParseFloat(argsJson, "amount"));
                return JsonSerializer.Serialize(report);
            }
            case "native_client_hit":
            case "native_hit":
            {
                RequireBotFixture();
                using var json = JsonDocument.Parse(argsJson);
                // hostId and execute are required. critical is optional and counts as false when
                // absent.
                var report = ModuleHost.EnemySync.ClientHitForAcceptance(
                    json.RootElement.GetProperty("hostId").GetInt32(),
                    json.RootElement.GetProperty("execute").GetBoolean(),
                    json.RootElement.TryGetProperty("critical", out var c) && c.GetBoolean());
                return JsonSerializer.Serialize(report);
            }
            case "mark_replica_dying":
            {
                RequireBotFixture();
                using var json = JsonDocument.Parse(argsJson);
                var report = ModuleHost.EnemySync.MarkReplicaDyingForAcceptance(
                    json.RootElement.GetProperty("hostId").GetInt32());
                return JsonSerializer.Serialize(report);
            }
            case "native_release_enemy":
            {
                RequireBotFixture();
                using var json = JsonDocument.Parse(argsJson);
                var hostId = json.RootElement.GetProperty("hostId").GetInt32();
                var report = ModuleHost.EnemySync.ReleaseForAcceptance(hostId);
                return JsonSerializer.Serialize(report);
            }
            case "spawn_merchant":
            {
                RequireBotFixture();
                // Picks a loaded merchant asset that is not part of any scene, clones it, moves it
                // to the given position and activates the clone.
                var prefab = Resources.FindObjectsOfTypeAll<InteractableShadyGuy>()
                    .FirstOrDefault(x => x != null && !x.gameObject.scene.IsValid());
                if (prefab == null) throw new InvalidOperationException("Native merchant prefab is not loaded");
                var copy = Object.Instantiate(prefab.gameObject);
                copy.transform.position = new Vector3(ParseFloat(argsJson, "x"), ParseFloat(argsJson, "y"), ParseFloat(argsJson, "z"));
                copy.SetActive(true);
                return "{\"applied\":true}";
            }
            case "spawn_microwave":
            {
                RequireBotFixture();
                var prefab = Resources.FindObjectsOfTypeAll<InteractableMicrowave>()
                    .FirstOrDefault(x => x != null && !x.gameObject.scene.IsValid());
                if (prefab == null) throw new InvalidOperationException("Native microwave prefab is not loaded");
                var copy = Object.Instantiate(prefab.gameObject);
                copy.transform.position = new Vector3(ParseFloat(argsJson, "x"), ParseFloat(argsJson, "y"), ParseFloat(argsJson, "z"));
                copy.SetActive(true);
                return "{\"applied\":true}";
            }
            case "open_merchant":
                RequireBotFixture();
                // The result is whatever the nearest merchant's Interact call returned, or false
                // when none exists.
                return "{\"nativeInteractResult\":" + (InteractNearest<InteractableShadyGuy>(out _) ? "true" : "false") + "}";
            case "open_microwave":
                RequireBotFixture();
                return "{\"nativeInteractResult\":" + (InteractNearest<InteractableMicrowave>(out _) ? "true" : "false") + "}";
            case "choose_priced_offer":
            {
                RequireBotFixture();
                // The index is truncated. repeat is clamped to the range 1 to 2, so a missing
                // repeat selects once and repeat 5 selects twice.
                var requestedIndex = (int)ParseFloat(argsJson, "index");
                // Offers come back sorted by instance ID, so the same index refers to the same
                // button while that set of offers stays open.
                var offers = ActivePricedOffers();
                if (requestedIndex < 0 || requestedIndex >= offers.Count)
                    throw new ArgumentException("No active priced item offer at index");
                var offer = offers[requestedIndex];
                var repeat = Math.Max(1, Math.Min(2, (int)ParseFloat(argsJson, "repeat")));
                for (var i = 0; i < repeat; i++) offer.SelectUpgrade();
                return "{\"applied\":true}";
            }
            case "purchase_banish_cooldown":
            {
                RequireBotFixture();
                var offers = ActivePricedOffers();
                // Banish mode is stopped on the picker that owns the first priced offer.
                if (offers.Count == 0 || offers[0].upgradePicker == null)
                    throw new InvalidOperationException("No native priced picker");
                offers[0].upgradePicker.StopBanishMode();
                return "{\"applied\":true}";
            }
            case "close_encounter":
            {
                RequireBotFixture();
                var encounter = Object.FindObjectOfType<EncounterWindows>();
                if (encounter == null || encounter.activeEncounterWindow == null)
                    throw new InvalidOperationException("No active native encounter");
                // The active window is closed first and the encounter is then marked finished.
                encounter.activeEncounterWindow.OnClose();
                encounter.RewardFinished();
                return "{\"applied\":true}";
            }
            case "grant_craft_ingredients":
            {
                RequireBotFixture();
                // Uses the microwave nearest the local player, measured by squared distance.
                var nearest = Object.FindObjectsOfType<InteractableMicrowave>()
                    .OrderBy(x => (x.transform.position - Player.MyPlayer.Instance.transform.position).sqrMagnitude)
                    .FirstOrDefault();
                if (nearest == null) throw new InvalidOperationException("No native microwave");
                var granted = 0;
                foreach (var item in DataManager.Instance.unsortedItems)
                {
                    // Takes pool items whose rarity matches the microwave's, in list order, until
                    // three have been granted, adding 3 of each. Items granted before the count
                    // check below stay in the inventory even when that check fails.
                    if (item == null || !item.inItemPool || item.rarity != nearest.rarity || granted >= 3) continue;
                    Player.MyPlayer.Instance.inventory.itemInventory.AddItem(item.eItem, 3);
                    granted++;
                }
                if (granted != 3) throw new InvalidOperationException("Native microwave has fewer than three loaded compatible items");
                return "{\"applied\":true}";
            }
            case "choose_craft_offer":
            {
                RequireBotFixture();
                var microwave = Object.FindObjectOfType<MicrowaveUi>();
                if (microwave == null || !microwave.gameObject.activeInHierarchy || microwave.itemPrefabs == null)
                    throw new InvalidOperationException("No active native microwave offer");
                MicrowaveItemButton chosen = null;
                var requestedIndex = (int)ParseFloat(argsJson, "index");
                var activeIndex = 0;
                // The index counts only active buttons that have item data. Example: with buttons
                // [inactive, A, B], index 1 picks B, because the post-increment compares 0 for A
                // and then 1 for B.
                foreach (var candidate in microwave.itemPrefabs)
                    if (candidate != null && candidate.gameObject.activeInHierarchy && candidate.itemData != null && activeIndex++ == requestedIndex)
                    {
                        chosen = candidate;
                        break;
                    }
                if (chosen == null) throw new ArgumentException("No active microwave offer at index");
                microwave.SelectUpgrade(chosen.itemData.eItem);
                return "{\"applied\":true}";
            }
            case "spawn_balance":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                var prefab = Resources.FindObjectsOfTypeAll<InteractableShrineBalance>()
                    .FirstOrDefault(x => x != null && !x.gameObject.scene.IsValid());
                if (prefab == null) throw new InvalidOperationException("Native balance prefab is not loaded");
                var copy = Object.Instantiate(prefab.gameObject);
                copy.transform.position = new Vector3(ParseFloat(argsJson, "x"), ParseFloat(argsJson, "y"), ParseFloat(argsJson, "z"));
                // The clone's done flag is cleared so that it can be used again.
                copy.GetComponent<InteractableShrineBalance>().done = false;
                copy.SetActive(true);
                return "{\"applied\":true}";
            }
            case "disable_weapons":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                // Turns off every weapon the player holds, without removing any of them.
                foreach (var toggle in Player.MyPlayer.Instance.inventory.weaponInventory.weapons)
                    Player.MyPlayer.Instance.inventory.weaponInventory.ToggleWeapon(toggle.Key, false);
                return "{\"applied\":true}";
            }
            case "weapon_loadout":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                // The placeholder values A_NONE and EMPTY are rejected along with undefined or
                // unparsable names.
                if (!Enum.TryParse<EWeapon>(ExtractJsonString(argsJson, "name"), true, out var weaponId) || !Enum.IsDefined(typeof(EWeapon), weaponId) || weaponId is EWeapon.A_NONE or EWeapon.EMPTY)
                    throw new ArgumentException("Unknown playable weapon");
                var weapon = DataManager.Instance.GetWeapon(weaponId);
                if (weapon == null) throw new InvalidOperationException("No native weapon data");
                var inventory = Player.MyPlayer.Instance.inventory.weaponInventory;
                // The removal event is raised for every current weapon before the inventory is
                // cleaned up and emptied. The flags are then reset and the single requested weapon
                // is added with no stat modifiers.
                foreach (var existing in inventory.weapons)
                    WeaponInventory.A_WeaponRemoved?.Invoke(existing.Value);
                inventory.Cleanup();
                inventory.weapons.Clear();
                inventory.isMaxed = false;
                inventory.hasAimableWeapon = false;
                inventory.AddWeapon(weapon, new Il2CppSystem.Collections.Generic.List<StatModifier>());
                return "{\"applied\":true}";
            }
            case "grant_visual_loadout":
            {
                // Unlike most actions, this one has no bot-fixture check. It adds a knife and two
                // items on top of the current loadout.
                Player.MyPlayer.Instance.inventory.weaponInventory.AddWeapon(
                    DataManager.Instance.GetWeapon(EWeapon.KNIFE),
                    new Il2CppSystem.Collections.Generic.List<StatModifier>());
                Player.MyPlayer.Instance.inventory.itemInventory.AddItem(EItem.DOUBLE_DARTS);
                Player.MyPlayer.Instance.inventory.itemInventory.AddItem(EItem.FREQUENCY_UP);
                return "{\"applied\":true}";
            }
            case "open_reward":
            {
                var chest = Object.FindObjectOfType<ChestWindowUi>();
                if (chest == null || chest.window == null || !chest.window.gameObject.activeInHierarchy)
                    throw new InvalidOperationException("No reward chest window");
                // open_reward presses the open button, which reveals the item; take_reward below
                // needs that item data before it will take it.
                chest.OpenButton();
                return "{\"applied\":true}";
            }
            case "take_reward":
            {
                var chest = Object.FindObjectOfType<ChestWindowUi>();
                if (chest == null || chest.itemData == null)
                    throw new InvalidOperationException("No revealed item");
                chest.TakeButton();
                return "{\"applied\":true}";
            }
            case "complete_stage_timer":
                if (Net.Net.InSession && !Net.Net.IsHost) throw new InvalidOperationException("Authority only");
                // Moves the stage timer to one second past the stage maximum and advances the run
                // timer by the same amount. Example: with a 600 s maximum and 450 s elapsed, the
                // run timer gains 151 and the stage timer becomes 601. If the stage timer is
                // already past 601, the run timer is left alone and the stage timer is set back to
                // 601.
                var durationSeconds = GameManager.Instance.GetStageTimeMax() + 1f;
                MyTime.runTimer += Math.Max(0f, durationSeconds - MyTime.stageTimer);
                MyTime.stageTimer = durationSeconds;
                return "{\"applied\":true}";
            case "load_final_stage":
                RequireBotFixture();
                MapController.LoadFinalStage();
                return "{\"applied\":true}";
            case "native_lethal":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                var health = Player.MyPlayer.Instance.inventory.playerHealth;
                health.DamagePlayerExternal(
                    health.maxHp + 1000,
                    0f,
                    Vector3.zero,
                    true,
                    "bot_native_damage");
                return "{\"applied\":true}";
            }
            case "native_player_hit":
                RequireBotFixture();
                Player.MyPlayer.Instance.inventory.playerHealth.DamagePlayerExternal(
                    1f,
                    0f,
                    Vector3.zero,
                    true,
                    "bot_native_nonlethal");
                return "{\"applied\":true}";
            case "down":
                // Calls the death handler directly instead of applying damage.
                Player.MyPlayer.Instance.inventory.playerHealth.PlayerDied();
                return "{\"applied\":true}";
            case "grant_xp":
                // grant_xp always adds 10 through the XP component, while inventory_xp adds the
                // truncated amount through the inventory's own AddXp.
                Player.MyPlayer.Instance.inventory.playerXp.AddXp(10);
                return "{\"applied\":true}";
            case "inventory_xp":
                Player.MyPlayer.Instance.inventory.AddXp((int)ParseFloat(argsJson, "amount"));
                return "{\"applied\":true}";
            case "gold":
                // The amount is truncated to an integer and may be negative.
                Player.MyPlayer.Instance.inventory.ChangeGold((int)ParseFloat(argsJson, "amount"));
                return "{\"applied\":true}";
            case "xp_bonus":
                // These overwrite the stat value with the given amount rather than adding to it.
                Player.MyPlayer.Instance.inventory.playerStats.stats[EStat.EXPERIENCE] = ParseFloat(argsJson, "amount");
                return "{\"applied\":true}";
            case "gold_bonus":
                Player.MyPlayer.Instance.inventory.playerStats.stats[EStat.MONEY] = ParseFloat(argsJson, "amount");
                return "{\"applied\":true}";
            case "open_map":
            case "close_map":
                // Every full-map UI in a loaded scene is shown for open_map and hidden for
                // close_map.
                foreach (var map in Resources.FindObjectsOfTypeAll<FullMapUi>())
                    if (map.gameObject.scene.IsValid()) map.gameObject.SetActive(action == "open_map");
                return "{\"applied\":true}";
            case "spawn_xp":
            case "spawn_gold":
                if (Net.Net.InSession && !Net.Net.IsHost) throw new InvalidOperationException("Authority only");
                var at = new Vector3(ParseFloat(argsJson, "x"), ParseFloat(argsJson, "y"), ParseFloat(argsJson, "z"));
                // The amount is at least 1. Gold goes through MoneyUtility and XP through the
                // pickup manager.
                var amount = Math.Max(1, (int)ParseFloat(argsJson, "amount"));
                if (action == "spawn_gold") MoneyUtility.SpawnMoney(amount, at);
                else PickupManager.Instance.SpawnPickup(EPickup.XP, at, amount, false);
                return "{\"applied\":true}";
            case "choose_offer":
            {
                var encounterUi = Object.FindObjectOfType<LevelupScreen>();
                if (encounterUi == null || encounterUi.window == null || !encounterUi.window.activeInHierarchy)
                    throw new InvalidOperationException("No open level-up offer");
                if (encounterUi.upgradePicker == null || encounterUi.upgradePicker.buttons == null || encounterUi.upgradePicker.buttons.Length == 0)
                    throw new InvalidOperationException("No upgrade button");
                // Always takes the first upgrade button.
                encounterUi.upgradePicker.buttons[0].SelectUpgrade();
                return "{\"applied\":true}";
            }
            case "choose_encounter":
            {
                if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
                var encounterUi = Object.FindObjectOfType<EncounterUi>();
                if (encounterUi == null || encounterUi.genericButtons == null)
                    throw new InvalidOperationException("No encounter offers");
                EncounterButton chosen = null;
                // Clicks the first encounter button that is active in the hierarchy.
                foreach (var candidate in encounterUi.genericButtons)
                    if (candidate != null && candidate.gameObject.activeInHierarchy)
                    {
                        chosen = candidate;
                        break;
                    }
                if (chosen == null) throw new InvalidOperationException("No active encounter button");
                chosen.OnClick();
                return "{\"applied\":true}";
            }
            case "pause":
                if (Net.Net.InSession && !Net.Net.IsHost) throw new InvalidOperationException("Authority only");
                MyTime.Pause();
                return "{\"applied\":true}";
            case "resume":
                if (Net.Net.InSession && !Net.Net.IsHost) throw new InvalidOperationException("Authority only");
                MyTime.Unpause();
                return "{\"applied\":true}";
            default:
                throw new ArgumentException("Unknown test action");
        }
    }

    /// <summary>
    /// Shared form of the bot-fixture check that several actions write out inline.
    /// </summary>
    private static void RequireBotFixture()
    {
        if (!BotMovementControl.Enabled) throw new InvalidOperationException("Bot fixture only");
    }

    /// <summary>
    /// Collects active item upgrade buttons that have a price above zero and item data, sorted by
    /// instance ID so their order is repeatable for index-based selection.
    /// </summary>
    private static List<UpgradeButton> ActivePricedOffers()
    {
        var offers = new List<UpgradeButton>();
        foreach (var candidate in Object.FindObjectsOfType<UpgradeButton>())
            if (candidate != null && candidate.gameObject.activeInHierarchy && candidate.isItem &&
                candidate.price > 0 && candidate.itemData != null)
                offers.Add(candidate);
        offers.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        return offers;
    }

    /// <summary>
    /// For each aura attack, pairs the weapon object the attack holds with the inventory's state
    /// for the same weapon key and reports both native pointers. current is true when they are the
    /// same native object. Returns an empty array unless bot control is on and local gameplay is
    /// ready.
    /// </summary>
    private static string DescribeWeaponBindings()
    {
        var entries = new List<object>();
        if (!BotMovementControl.Enabled || !ModuleHost.Session.LocalGameplayReady) return "[]";
        var inventory = Player.MyPlayer.Instance?.inventory?.weaponInventory;
        if (inventory == null) return "[]";
        foreach (var controller in Object.FindObjectsOfType<AuraAttacks>())
        {
            if (controller.auras == null) continue;
            var entry = controller.auras.GetEnumerator();
            while (entry.MoveNext())
            {
                var pair = entry.Current;
                var attack = pair.Value;
                if (attack == null || attack.weaponBase == null) continue;
                // When the inventory has no entry for the key, state stays null and stateHandle is
                // reported as 0.
                inventory.weapons.TryGetValue(pair.Key, out var state);
                entries.Add(new
                {
                    weapon = pair.Key.ToString(),
                    attackHandle = attack.weaponBase.Pointer.ToInt64(),
                    stateHandle = state != null ? state.Pointer.ToInt64() : 0L,
                    current = state != null && state.Pointer == attack.weaponBase.Pointer
                });
            }
        }
        return JsonSerializer.Serialize(entries);
    }

    /// <summary>
    /// Reports item amounts, open priced offers, open microwave craft offers and microwaves in the
    /// world. Each entry that fails adds a warning instead of failing the whole report, and the
    /// same object shape is returned even when unavailable.
    /// </summary>
    private static string DescribePurchaseFixture()
    {
        var chestPrices = new Dictionary<string, int>();
        var items = new List<object>();
        var crafts = new List<object>();
        var micros = new List<object>();
        var warnings = new List<string>();
        var itemInventory = Player.MyPlayer.Instance?.inventory?.itemInventory;
        var available = ModuleHost.Session.LocalGameplayReady &&
                        Player.MyPlayer.Instance?.inventory?.playerStats?.stats != null &&
                        itemInventory?.items != null;
        if (!available)
            return JsonSerializer.Serialize(new { available, chestPrices, priced = items, microwaveFragments = crafts,
                microwaves = micros, warnings });
        try
        {
            var inventoryItems = itemInventory.items.GetEnumerator();
            while (inventoryItems.MoveNext())
            {
                var pair = inventoryItems.Current;
                // The chestPrices map is filled with each owned item's amount, taken from
                // GetAmount.
                chestPrices[pair.Key.ToString()] = itemInventory.GetAmount(pair.Key);
            }
        }
        catch (Exception e)
        {
            warnings.Add("items: " + Unwrap(e));
        }
        foreach (var button in ActivePricedOffers())
        {
            try
            {
                items.Add(new
                {
                    id = button.GetInstanceID(),
                    item = button.itemData.eItem.ToString(),
                    price = button.price,
                    affordable = button.canAfford,
                    pickerOpenedAt = button.upgradePicker?.openedAtTime ?? -1f,
                    banishReadyAt = button.upgradePicker?.banishCooldownOverAtTime ?? -1f,
                    renderTime = Time.time,
                    unscaledTime = Time.unscaledTime
                });
            }
            catch (Exception e)
            {
                warnings.Add("priced offer: " + Unwrap(e));
            }
        }
        var microwave = Object.FindObjectOfType<MicrowaveUi>();
        if (microwave != null && microwave.gameObject.activeInHierarchy && microwave.itemPrefabs != null)
        {
            var craft = microwave.itemPrefabs.GetEnumerator();
            while (craft.MoveNext())
            {
                var button = craft.Current;
                // Only active craft buttons that have item data are listed.
                if (button == null || !button.gameObject.activeInHierarchy || button.itemData == null) continue;
                try { crafts.Add(new { item = button.itemData.eItem.ToString() }); }
                catch (Exception e) { warnings.Add("craft offer: " + Unwrap(e)); }
            }
        }
        foreach (var microwaveInteractable in Object.FindObjectsOfType<InteractableMicrowave>())
        {
            try
            {
                if (microwaveInteractable == null) continue;
                var pos = microwaveInteractable.transform.position;
                micros.Add(new
                {
                    pos = new[] { pos.x, pos.y, pos.z },
                    price = microwaveInteractable.GetPrice(),
                    rarity = microwaveInteractable.rarity.ToString(),
                    usesLeft = microwaveInteractable.usesLeft,
                    cooking = microwaveInteractable.isCooking,
                    hasItem = microwaveInteractable.hasItem,
                    newItem = microwaveInteractable.newItem.ToString()
                });
            }
            catch (Exception e)
            {
                warnings.Add("microwave: " + Unwrap(e));
            }
        }
        return JsonSerializer.Serialize(new { available, chestPrices, priced = items,
            microwaveFragments = crafts, microwaves = micros, warnings });
    }

    /// <summary>
    /// Lists chests and the five shrine kinds, each labelled with its kind string.
    /// </summary>
    private static string DescribeShrines()
    {
        var entries = new List<object>();
        CollectShrine<InteractableChest>("chest", entries);
        CollectShrine<InteractableShrineBalance>("balance", entries);
        CollectShrine<InteractableShrineCursed>("cursed", entries);
        CollectShrine<InteractableShrineGreed>("greed", entries);
        CollectShrine<InteractableShrineMagnet>("magnet", entries);
        CollectShrine<InteractableShrineMoai>("moai", entries);
        return JsonSerializer.Serialize(entries);
    }

    /// <summary>
    /// Reads "done" as a property and calls a parameterless GetPrice by name through managed
    /// reflection. When a type has no such member, or reading it throws, the value is reported as
    /// null.
    /// </summary>
    private static void CollectShrine<T>(string kind, List<object> entries) where T : Component
    {
        foreach (var shrine in Object.FindObjectsOfType<T>())
        {
            var pos = shrine.transform.position;
            object? done = null;
            object? price = null;
            try { done = typeof(T).GetProperty("done")?.GetValue(shrine); } catch { }
            try { price = typeof(T).GetMethod("GetPrice", Type.EmptyTypes)?.Invoke(shrine, null); } catch { }
            entries.Add(new { kind, pos = new[] { pos.x, pos.y, pos.z }, done, price });
        }
    }

    /// <summary>
    /// Reports at most 32 challenge shrines. Null entries are skipped before the counter is
    /// incremented, so they do not use up the limit.
    /// </summary>
    private static string DescribeChallenges()
    {
        var sb = new StringBuilder("[");
        var count = 0;
        foreach (var challenge in Object.FindObjectsOfType<InteractableShrineChallenge>())
        {
            if (challenge == null || count++ >= 32) continue;
            var pos = challenge.transform.position;
            sb.Append($"{{\"pos\":[{F(pos.x)},{F(pos.y)},{F(pos.z)}],\"done\":{(challenge.done ? "true" : "false")},\"reward\":{(challenge.hasGivenReward ? "true" : "false")},\"enemies\":{(challenge.enemies != null ? challenge.enemies.Count : 0)}}},");
        }
        TrimComma(sb);
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// Chooses the instance nearest the local player by squared distance and calls Interact on it.
    /// best starts as the first element, so when no element casts to Component or there is no local
    /// player, that first element is used.
    /// </summary>
    private static bool InteractNearest<T>(out string kind) where T : UnityEngine.Object
    {
        kind = typeof(T).Name;
        var items = Object.FindObjectsOfType<T>();
        if (items == null || items.Length == 0) return false;
        T best = items[0]; float bestDist = float.PositiveInfinity;
        foreach (var obj in items)
        {
            var c = obj.TryCast<Component>();
            if (c == null || MyPlayer.Instance == null) continue;
            float d = (c.transform.position - MyPlayer.Instance.transform.position).sqrMagnitude;
            if (d < bestDist) { bestDist = d; best = obj; }
        }
        var mb = best.TryCast<BaseInteractable>();
        // Returns false when the chosen object is not a BaseInteractable; otherwise returns
        // Interact's own result.
        if (mb == null) return false;
        return mb.Interact();
    }

    private static string DescribeServerPlayerProxies()
    {
        var sb = new StringBuilder("[");
        try
        {
            // An exception partway through stops listing and keeps the entries gathered so far.
            // TrimComma then still produces a valid array.
            foreach (var proxy in ModuleHost.PlayerSync.ServerPlayerProxies())
            {
                if (proxy.Transform == null) continue;
                var p = proxy.Transform.position;
                sb.Append($"{{\"uuid\":{proxy.Uuid},\"pos\":[{F(p.x)},{F(p.y)},{F(p.z)}]}},");
            }
        }
        catch { }
        TrimComma(sb);
        sb.Append(']');
        return sb.ToString();
    }

    private static string DescribeReplicatedEnemies()
    {
        var sb = new StringBuilder("[");
        try
        {
            // Lists the 64 replicas nearest the local player, or nearest the origin when there is
            // no player, sorted by squared distance.
            var origin = MyPlayer.Instance?.transform.position ?? Vector3.zero;
            var shown = 0;
            foreach (var entry in ModuleHost.EnemySync.ClientEnemySnapshot()
                .OrderBy(e => (e.Position - origin).sqrMagnitude).Take(64))
            {
                if (shown++ >= 64) break;
                var p = entry.Position;
                sb.Append($"{{\"id\":{entry.HostId},\"pos\":[{F(p.x)},{F(p.y)},{F(p.z)}],\"animationPaused\":{(entry.Paused ? "true" : "false")},\"animationTick\":{entry.MeshTick}}},");
            }
        }
        catch { }
        TrimComma(sb);
        sb.Append(']');
        return sb.ToString();
    }

    private static List<object> DescribeBossStates()
    {
        var list = new List<object>();
        foreach (var s in Object.FindObjectsOfType<InteractableBossSpawner>())
            if (s != null) list.Add(new
            {
                remaining = s.bossEnemies == null ? -1 : s.bossEnemies.Count,
                defeated = s.numBossesDefeated,
                canSpawnPortal = s.CanSpawnPortal(),
                portalObject = s.portal != null && s.portal.activeSelf
            });
        return list;
    }

    private static string DescribeEnemyWaves()
    {
        var list = new List<object>();
        foreach (var enemy in Object.FindObjectsOfType<Enemy>())
            if (enemy != null && list.Count < 30) list.Add(new { hash = enemy.GetHashCode(), wave = enemy.waveNumber, boss = enemy.IsBoss(), hp = enemy.hp });
        return JsonSerializer.Serialize(list);
    }

    private static string DescribeHostEnemies()
    {
        var sb = new StringBuilder("[");
        try
        {
            var origin = MyPlayer.Instance?.transform.position ?? Vector3.zero;
            var shown = 0;
            foreach (var enemy in ModuleHost.EnemySync.HostEnemySnapshot()
                .OrderBy(e => (e.Position - origin).sqrMagnitude).Take(64))
            {
                if (shown++ >= 64) break;
                sb.Append($"{{\"id\":{enemy.HostId},\"pos\":[{F(enemy.Position.x)},{F(enemy.Position.y)},{F(enemy.Position.z)}],\"target\":{Quote(enemy.Target)}}},");
            }
        }
        catch { }
        TrimComma(sb);
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Lists only world positions, for instances that cast to MonoBehaviour.
    /// </summary>
    private static string DescribeInteractables<T>() where T : UnityEngine.Object
    {
        var sb = new StringBuilder("[");
        try
        {
            foreach (var obj in Object.FindObjectsOfType<T>())
            {
                var c = obj.TryCast<UnityEngine.MonoBehaviour>();
                if (c == null) continue;
                var p = c.transform.position;
                sb.Append($"[{F(p.x)},{F(p.y)},{F(p.z)}],");
            }
        }
        catch { }
        TrimComma(sb);
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// These wrappers turn any exception into a fixed fallback: false, -1, or an empty string,
    /// which is also used for null.
    /// </summary>
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
    private static int SafeInt(Func<int> f) { try { return f(); } catch { return -1; } }
    private static string SafeStr(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
    /// <summary>
    /// Uses Il2Cpp reflection to dump the owned item's public, non-public, instance and static
    /// fields. Ints and enums are read as int, floats with round-trip formatting, and bools and
    /// strings as text. Enemy hash sets are reported by count. GameObject or Component fields yield
    /// a prefab name with "(Clone)" removed, along with its cosmetic key. The item must be owned,
    /// or the call throws.
    /// </summary>
    private static object InspectNativeItem(EItem itemId)
    {
        var item = Player.MyPlayer.Instance.inventory.itemInventory.GetItem(itemId);
        if (item == null) throw new InvalidOperationException("Native item is not owned");
        var type = item.GetIl2CppType();
        var interesting = new Dictionary<string, string>();
        var easterEggTargets = new List<object>();
        foreach (var field in type.GetFields(Il2CppSystem.Reflection.BindingFlags.Public |
                                             Il2CppSystem.Reflection.BindingFlags.NonPublic |
                                             Il2CppSystem.Reflection.BindingFlags.Instance |
                                             Il2CppSystem.Reflection.BindingFlags.Static))
        {
            var raw = field.GetValue(item);
            if (raw == null) continue;
            var fieldType = field.FieldType.FullName;
            // Enum fields are unboxed as int.
            if (fieldType == "System.Int32" || field.FieldType.IsEnum)
                interesting[field.Name] = raw.Unbox<int>().ToString(CultureInfo.InvariantCulture);
            else if (fieldType == "System.Single")
                interesting[field.Name] = raw.Unbox<float>().ToString("R", CultureInfo.InvariantCulture);
            else if (fieldType == "System.Boolean")
                interesting[field.Name] = raw.Unbox<bool>().ToString();
            else if (fieldType == "System.String")
                interesting[field.Name] = raw.ToString();
            var enemies = raw.TryCast<Il2CppSystem.Collections.Generic.HashSet<Enemy>>();
            if (enemies != null)
                interesting[field.Name + "Count"] = enemies.Count.ToString(CultureInfo.InvariantCulture);
            var prefab = raw.TryCast<GameObject>() ?? raw.TryCast<Component>()?.gameObject;
            if (prefab != null)
            {
                var kind = prefab.name.Replace("(Clone)", "").Trim();
                easterEggTargets.Add(new
                {
                    field = field.Name,
                    prefab = kind,
                    cosmeticKey = CosmeticSnapshot.ItemKey(kind)
                });
            }
        }
        return new { item = itemId.ToString(), type = type.FullName, members = interesting,
            easterEggTargets };
    }

    /// <summary>
    /// Reports the spawn timeline's events and progress while local gameplay is ready. Any
    /// exception becomes available:false with the error message.
    /// </summary>
    private static object DescribeNativeTimeline()
    {
        if (!ModuleHost.Session.LocalGameplayReady) return new { available = false };
        try
        {
            var controller = EnemyManager.Instance?.summonerController;
            if (controller?.timeline == null) return new { available = false };
            var events = new List<object>();
            var enumerator = controller.timeline.events.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var timelineEvent = enumerator.Current;
                events.Add(new
                {
                    kind = timelineEvent.eTimelineEvent.ToString(),
                    minute = timelineEvent.timeMinutes,
                    durationMinutes = timelineEvent.duration
                });
            }
            return new
            {
                available = true,
                tier = MapController.runConfig.mapTierIndex,
                stage = MapController.index,
                lastStage = MapController.IsLastStage(),
                lastTierStage = MapController.IsTierFinalStage(),
                stageDuration = GameManager.Instance.GetStageTimeMax(),
                timelineDuration = controller.GetMaxTimeLength(),
                eventIndex = controller.currentTimelineEvent,
                finalSwarmStarted = controller.isFinalSwarmStarted,
                finalBossDead = controller.isFinalBossDead,
                finalSwarmTimer = MyTime.finalSwarmTimer,
                events
            };
        }
        catch (Exception e)
        {
            return new { available = false, error = e.Message };
        }
    }

    /// <summary>
    /// Reads kill counts under the kills stat key and under a source key built from a zero-damage
    /// container, from both run stats and persistent stats, together with per-source damage totals.
    /// Non-finite damage values are skipped.
    /// </summary>
    private static object DescribeNativeKillCredit()
    {
        if (!ModuleHost.Session.LocalGameplayReady) return new { available = false };
        try
        {
            var killsKey = TrackStats.GetStatString(EMyStat.ENEMIES_KILLED);
            var sourceKey = StatTrackingUtility.GetKeyKillsSource(new DamageContainer(0f, "Dexecutioner"));
            var damageSources = new Dictionary<string, float>();
            var sourceEntries = RunStats.damageSources;
            if (sourceEntries != null)
            {
                var enumerator = sourceEntries.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var source = enumerator.Current;
                    if (source.Value != null && float.IsFinite(source.Value.damage))
                        damageSources[source.Key] = source.Value.damage;
                }
            }
            var unconvertedNativeTerminalNoHitIndicator = TrackStats.GetStatString(EMyStat.RUNS_LOST_WITHOUT_DAMAGE_TAKEN);
            return new
            {
                available = true,
                killsKey,
                runKillsSource = RunStats.GetStat(EMyStat.ENEMIES_KILLED),
                persistentKillsSource = MyStats.GetStat(killsKey),
                sourceKey,
                runKillsTarget = RunStats.GetStat(sourceKey),
                persistentKillsTarget = MyStats.GetStat(sourceKey),
                damageSources,
                unconvertedNativeTerminalNoHitIndicatorRun = RunStats.GetStat(unconvertedNativeTerminalNoHitIndicator),
                unconvertedNativeTerminalNoHitIndicatorPersistent = MyStats.GetStat(unconvertedNativeTerminalNoHitIndicator)
            };
        }
        catch (Exception e)
        {
            return new { available = false, error = e.Message };
        }
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator whatever the system locale, so the
    /// JSON stays valid.
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The value is written as-is and must already be JSON. The trailing comma is removed later by
    /// TrimComma.
    /// </summary>
    private static void Append(StringBuilder sb, string key, string rawValue)
    {
        sb.Append(Quote(key)).Append(':').Append(rawValue).Append(',');
    }

    private static void TrimComma(StringBuilder sb)
    {
        // Removes at most one comma, and only when it is the last character, so an empty "[" or
        // "{" is left unchanged.
        if (sb.Length > 0 && sb[sb.Length - 1] == ',') sb.Length--;
    }

    private static string Quote(string? s)
    {
        if (s == null) return "null";
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }

    private static string Unwrap(Exception e)
    {
        while (e.InnerException != null) e = e.InnerException;
        return e.GetType().Name + ": " + e.Message;
    }

    /// <summary>
    /// Returns the string value after the first occurrence of the quoted key anywhere in the text,
    /// or null when the key is absent or its value is not a string (for example "name":5). A
    /// backslash followed by n becomes a newline, and any other escaped character is copied as
    /// itself, so \" yields a quote.
    /// </summary>
    private static string? ExtractJsonString(string json, string key)
    {
        var keyPos = FindKey(json, key);
        if (keyPos < 0) return null;
        while (keyPos < json.Length && json[keyPos] != ':') keyPos++;
        keyPos++;
        while (keyPos < json.Length && char.IsWhiteSpace(json[keyPos])) keyPos++;
        if (keyPos >= json.Length || json[keyPos] != '"') return null;
        keyPos++;
        var sb = new StringBuilder();
        while (keyPos < json.Length && json[keyPos] != '"')
        {
            if (json[keyPos] == '\\' && keyPos + 1 < json.Length)
            {
                keyPos++;
                sb.Append(json[keyPos] == 'n' ? '\n' : json[keyPos]);
            }
            else
            {
                sb.Append(json[keyPos]);
            }
            keyPos++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the raw text of the object value after the first occurrence of the key by counting
    /// braces until the depth returns to zero. Every brace character counts, including ones inside
    /// string values. Returns null when the value is not an object or its braces never balance.
    /// </summary>
    private static string? ExtractJsonObject(string json, string key)
    {
        var keyPos = FindKey(json, key);
        if (keyPos < 0) return null;
        while (keyPos < json.Length && json[keyPos] != ':') keyPos++;
        keyPos++;
        while (keyPos < json.Length && char.IsWhiteSpace(json[keyPos])) keyPos++;
        if (keyPos >= json.Length || json[keyPos] != '{') return null;
        var depth = 0;
        var start = keyPos;
        for (; keyPos < json.Length; keyPos++)
        {
            if (json[keyPos] == '{') depth++;
            else if (json[keyPos] == '}')
            {
                depth--;
                if (depth == 0) return json.Substring(start, keyPos - start + 1);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the index of the opening quote of the first ordinal match of the quoted key, or -1.
    /// The caller then scans forward from there to the colon.
    /// </summary>
    private static int FindKey(string json, string key)
    {
        var pattern = "\"" + key + "\"";
        var idx = json.IndexOf(pattern, StringComparison.Ordinal);
        return idx >= 0 ? idx : -1;
    }
}
