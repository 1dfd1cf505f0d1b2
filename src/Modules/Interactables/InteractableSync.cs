/*
 * Syncs chests, shrines and shrine challenges across a session. Harmony patches on the game's
 * Interact, EnemyDied, SpawnChest, OnDestroy and OnChestWindowClose methods hand each call to
 * ModuleHost.InteractableSync. The packet classes carry requests, grants, results, open and use
 * notices, layout records, challenge rewards and curse state. On a guest in a session, the
 * Interact prefixes replace a permitted chest or known-shrine interaction with a request to the
 * host. On the host, offline, or while a network interaction is being applied, the native call
 * runs and the postfixes report successful results. InteractionReservations is the host's table of
 * outstanding grants, each issued once and redeemed once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests;
using Il2Cpp;
using MelonLoader;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Modules.Interactables;

/// <summary>
///     Host-owned one-shot grants for interactions, each bound to its connection,
///     player and token.
/// </summary>
internal sealed class InteractionReservations
{
    /// <summary>
    /// One outstanding grant. Key indexes the table, and Complete requires Token, ConnectionId and
    /// PlayerId to all match.
    /// </summary>
    internal sealed class Grant
    {
        public string Key;
        public string PositionId;
        public int ShrineType;
        public int ConnectionId;
        public ushort PlayerId;
        public long Token;
    }

    private readonly Dictionary<string, Grant> _active =
        new Dictionary<string, Grant>(StringComparer.Ordinal);
    /// <summary>
    /// Clear never resets this, so the first token is 1 and tokens keep rising across clears.
    /// </summary>
    private long _nextToken;

    /// <summary>
    /// Returns a copy of the values, so callers can Complete or Clear while iterating it.
    /// </summary>
    public IEnumerable<Grant> Active =>
        new System.Collections.Generic.List<Grant>(_active.Values);

    public bool Contains(string key)
    {
        return _active.ContainsKey(key);
    }

    public Grant Reserve(
        string key,
        string positionId,
        int shrineType,
        int connectionId,
        ushort playerId)
    {
        // Returns null for player 0, for a key already held, or once 1024 grants are outstanding.
        // A held key stays with its first holder until it is completed or cleared.
        if (playerId == 0 || _active.ContainsKey(key) || _active.Count >= 1024) return null;
        var grant = new Grant
        {
            Key = key,
            PositionId = positionId,
            ShrineType = shrineType,
            ConnectionId = connectionId,
            PlayerId = playerId,
            Token = ++_nextToken,
        };
        _active.Add(key, grant);
        return grant;
    }

    public Grant Complete(string key, int connectionId, ushort playerId, long token)
    {
        // A mismatch in any identity field returns null and leaves the grant in place, so a stale
        // or wrong token cannot consume another player's reservation. Only a full match removes
        // the grant, which makes each grant single-use.
        if (!_active.TryGetValue(key, out var grant) ||
            grant.ConnectionId != connectionId ||
            grant.PlayerId != playerId ||
            grant.Token != token)
            return null;

        _active.Remove(key);
        return grant;
    }

    public void Clear()
    {
        _active.Clear();
    }
}

/// <summary>A reserved interaction grant with its token.</summary>
internal sealed class InteractableGrantPacket : IPacket
{
    private readonly InteractionReservations.Grant _grant;

    public InteractableGrantPacket(InteractionReservations.Grant grant)
    {
        _grant = grant;
    }

    public byte Id => 36;

    /// <summary>
    /// Only the position id, shrine type and token go on the wire; key, connection and player stay
    /// on the host.
    /// </summary>
    public void Write(NetWriter writer)
    {
        writer.WriteString(_grant.PositionId);
        writer.WriteInt(_grant.ShrineType);
        writer.WriteLong(_grant.Token);
    }
}

/// <summary>The host's verdict on one granted interaction.</summary>
internal sealed class InteractableResultPacket : IPacket
{
    private readonly bool _accepted;
    private readonly string _positionId;
    private readonly int _shrineType;
    private readonly long _token;

    public InteractableResultPacket(
        string positionId,
        int shrineType,
        long token,
        bool accepted)
    {
        _positionId = positionId;
        _shrineType = shrineType;
        _token = token;
        _accepted = accepted;
    }

    public byte Id => 17;

    public void Write(NetWriter writer)
    {
        writer.WriteString(_positionId);
        writer.WriteInt(_shrineType);
        writer.WriteLong(_token);
        writer.WriteBool(_accepted);
    }
}

/// <summary>Asks the host to perform an interaction.</summary>
internal sealed class InteractableInteractRequestPacket : IPacket
{
    private readonly string _positionId;
    private readonly int _shrineType;

    public InteractableInteractRequestPacket(string positionId, int shrineType)
    {
        _positionId = positionId;
        _shrineType = shrineType;
    }

    public byte Id => 14;

    public void Write(NetWriter writer)
    {
        writer.WriteString(_positionId);
        writer.WriteInt(_shrineType);
    }
}

/// <summary>Announces an opened chest and the player who opened it.</summary>
internal sealed class ChestOpenPacket : IPacket
{
    private readonly string _id;
    private readonly ushort _playerId;

    public ChestOpenPacket(string id, ushort playerId)
    {
        _id = id;
        _playerId = playerId;
    }

    public byte Id => 18;

    public void Write(NetWriter writer)
    {
        writer.WriteString(_id);
        writer.WriteUShort(_playerId);
    }
}

/// <summary>Announces a used shrine, the player who used it and its shrine type.</summary>
internal sealed class ShrineUsePacket : IPacket
{
    private readonly string _id;
    private readonly ushort _playerId;
    private readonly int _shrineType;

    public ShrineUsePacket(string id, ushort playerId, int shrineType)
    {
        _id = id;
        _playerId = playerId;
        _shrineType = shrineType;
    }

    public byte Id => 19;

    public void Write(NetWriter writer)
    {
        writer.WriteString(_id);
        writer.WriteUShort(_playerId);
        writer.WriteInt(_shrineType);
    }
}

/// <summary>
/// Header of a layout transfer; LayoutEntryPacket repeats the same token as its first field.
/// </summary>
internal sealed class LayoutBeginPacket : IPacket
{
    private readonly int _count;
    private readonly int _map;
    private readonly int _seed;
    private readonly int _stage;
    private readonly long _token;

    public LayoutBeginPacket(long token, int count, int seed, int stage, int map)
    {
        _token = token;
        _count = count;
        _seed = seed;
        _stage = stage;
        _map = map;
    }

    public byte Id => 40;

    public void Write(NetWriter writer)
    {
        writer.WriteLong(_token);
        writer.WriteInt(_count);
        writer.WriteInt(_seed);
        writer.WriteInt(_stage);
        writer.WriteInt(_map);
    }
}

internal sealed class LayoutEntryPacket : IPacket
{
    private readonly long _token;
    private readonly int _index;
    private readonly InteractableLayoutRecord _record;

    public LayoutEntryPacket(
        long token,
        int index,
        InteractableLayoutRecord record)
    {
        _token = token;
        _index = index;
        _record = record;
    }

    public byte Id => 41;

    /// <summary>
    /// Fields go out in a fixed order: token, index, kind, chest type, prefab name, position, then
    /// rotation as x, y, z, w, then scale. A reader must consume them in exactly this order.
    /// </summary>
    public void Write(NetWriter writer)
    {
        writer.WriteLong(_token);
        writer.WriteInt(_index);
        writer.WriteInt(_record.Kind);
        writer.WriteInt(_record.ChestType);
        writer.WriteString(_record.PrefabName);
        writer.WriteFloat(_record.X);
        writer.WriteFloat(_record.Y);
        writer.WriteFloat(_record.Z);
        writer.WriteFloat(_record.Qx);
        writer.WriteFloat(_record.Qy);
        writer.WriteFloat(_record.Qz);
        writer.WriteFloat(_record.Qw);
        writer.WriteFloat(_record.Sx);
        writer.WriteFloat(_record.Sy);
        writer.WriteFloat(_record.Sz);
    }
}

/// <summary>A host challenge completion, the selected reward node, and stage-unique token.</summary>
internal sealed class ChallengeRewardPacket : IPacket
{
    private readonly Vector3 _position;
    private readonly string _positionId;
    private readonly long _token;

    public ChallengeRewardPacket(
        string positionId,
        long token,
        Vector3 position)
    {
        _positionId = positionId;
        _token = token;
        _position = position;
    }

    public byte Id => 44;

    public void Write(NetWriter writer)
    {
        writer.WriteString(_positionId);
        writer.WriteLong(_token);
        writer.WriteFloat(_position.x);
        writer.WriteFloat(_position.y);
        writer.WriteFloat(_position.z);
    }
}

/// <summary>
/// One interactable's placement: kind, chest type, prefab name, position, rotation quaternion and
/// scale, with IsValid bounding each field.
/// </summary>
internal sealed class InteractableLayoutRecord
{
    public float Qw;
    public float Qx;
    public float Qy;
    public float Qz;

    public float Sx;
    public float Sy;
    public float Sz;
    public int ChestType;
    public int Kind;
    public string PrefabName;
    public float X;
    public float Y;
    public float Z;

    public bool IsValid()
    {
        // Kind spans -1..5 and ChestType 0..64, and the prefab name must have 1 to 128 characters.
        if (Kind < -1 || Kind > 5 || ChestType < 0 || ChestType > 64 ||
            string.IsNullOrEmpty(PrefabName) || PrefabName.Length > 128)
            return false;
        if (!Coordinate(X) || !Coordinate(Y) || !Coordinate(Z) ||
            !Scale(Sx) || !Scale(Sy) || !Scale(Sz) ||
            !Finite(Qx) || !Finite(Qy) || !Finite(Qz) || !Finite(Qw))
            return false;
        // The rotation must be near a unit quaternion, within ±0.01 on the squared length.
        // (0,0,0,1) gives 1 and passes, while (0,0,0,0.9) gives 0.81 and fails.
        var squared = Qx * Qx + Qy * Qy + Qz * Qz + Qw * Qw;
        return squared >= .99f && squared <= 1.01f;
    }

    private static bool Coordinate(float value)
    {
        return Finite(value) && Math.Abs(value) <= 1000000f;
    }

    private static bool Scale(float value)
    {
        // Bounded by magnitude, so negative scales pass while values near zero fail: -2 passes,
        // 0.000001 fails.
        return Finite(value) && Math.Abs(value) >= .00001f && Math.Abs(value) <= 1000f;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

/// <summary>
///     Chest interactions: a guest in a session asks the host instead of opening the
///     chest itself.
/// </summary>
[HarmonyPatch]
internal static class ChestInteractionPatch
{
    private const string ChestClassName =
        "Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest";

    /// <summary>
    /// Harmony skips the patch when Prepare returns false, so a game build without this chest class
    /// still loads.
    /// </summary>
    private static bool Prepare()
    {
        return FindTarget(ChestClassName) != null;
    }

    private static MethodBase TargetMethod()
    {
        return FindTarget(ChestClassName);
    }

    private static bool Prefix(object __instance)
    {
        // A chest carries no shrine type, hence -1. When CanInteractLocally refuses, the native
        // Interact is skipped.
        if (!ModuleHost.InteractableSync.CanInteractLocally(__instance, -1)) return false;
        // The host, a player outside a session and a network-applied interaction run the native
        // Interact after BeginLocalChest. A guest in a session sends a request instead and skips
        // the native call.
        if (Multibonk.Net.Net.IsHost || !Multibonk.Net.Net.InSession ||
            InteractableSyncModule.ApplyingNetworkInteraction)
        {
            ModuleHost.InteractableSync.BeginLocalChest(__instance);
            return true;
        }

        ModuleHost.InteractableSync.RequestInteraction(__instance, -1);
        return false;
    }

    private static void Postfix(object __instance, bool __result)
    {
        // Harmony still runs postfixes when a prefix skipped the original, with __result left
        // false. So EndLocalChestAttempt sees every attempt, and ObserveHostInteraction sees only
        // a successful native run.
        ModuleHost.InteractableSync.EndLocalChestAttempt(__instance, __result);
        if (__result)
            ModuleHost.InteractableSync.ObserveHostInteraction(__instance, -1);
    }

    private static MethodBase FindTarget(string className)
    {
        // Looks the class up in the loaded Assembly-CSharp and takes its public parameterless
        // instance Interact. A missing assembly, class or method yields null.
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
        return assembly?.GetType(className)?.GetMethod("Interact",
            BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    }
}

[HarmonyPatch]
internal static class ShrineInteractionPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
        // Classes that are absent, or that lack a matching Interact, are skipped, so only the
        // shrines present get patched.
        if (assembly == null) yield break;
        foreach (var className in InteractableSyncModule.ShrineClassNames)
        {
            var method = assembly.GetType(className)?.GetMethod("Interact",
                BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method != null) yield return method;
        }
    }

    // ShrineType is the position in this table; -1 is not a shrine
    private static int ShrineIndexOf(object instance)
    {
        if (instance == null) return -1;
        // Matching uses the short type name: a table entry "A.B.Shrine" matches a runtime type
        // named Shrine, while a subclass with another name gets -1.
        var runtimeType = instance.GetType().Name;
        for (var index = 0; index < InteractableSyncModule.ShrineClassNames.Length; index++)
        {
            var full = InteractableSyncModule.ShrineClassNames[index];
            if (runtimeType == full.Substring(full.LastIndexOf('.') + 1)) return index;
        }

        return -1;
    }

    private static bool Prefix(object __instance)
    {
        if (!ModuleHost.InteractableSync.CanInteractLocally(
            __instance, ShrineIndexOf(__instance))) return false;
        // Only a guest in a session goes past this point. For that guest a non-shrine (-1) still
        // runs natively, and a shrine is requested from the host instead.
        if (Multibonk.Net.Net.IsHost || !Multibonk.Net.Net.InSession ||
            InteractableSyncModule.ApplyingNetworkInteraction)
            return true;
        var shrineType = ShrineIndexOf(__instance);
        if (shrineType < 0) return true;
        ModuleHost.InteractableSync.RequestInteraction(__instance, shrineType);
        return false;
    }

    private static void Postfix(object __instance, bool __result)
    {
        // Only successful interactions on a known shrine type are reported.
        if (!__result || __instance == null) return;
        var shrineType = ShrineIndexOf(__instance);
        if (shrineType >= 0)
            ModuleHost.InteractableSync.ObserveHostInteraction(__instance, shrineType);
    }
}

/// <summary>
///     Pairs a managed challenge completion with the native reward Spawn/Init call that
///     follows it.
/// </summary>
[HarmonyPatch(typeof(InteractableShrineChallenge), nameof(InteractableShrineChallenge.EnemyDied))]
internal static class ChallengeCompletionPatch
{
    private static void Prefix(InteractableShrineChallenge __instance, out object __state)
    {
        // Harmony hands the object returned here to the Finalizer as __state.
        __state = ModuleHost.InteractableSync.BeginChallengeCompletion(__instance);
    }

    private static Exception Finalizer(Exception __exception, object __state)
    {
        // A finalizer runs whether or not EnemyDied throws, so every BeginChallengeCompletion is
        // paired with an EndChallengeCompletion. Returning __exception unchanged lets any
        // exception propagate as it would without the patch.
        ModuleHost.InteractableSync.EndChallengeCompletion(__state);
        return __exception;
    }
}

/// <summary>Routes the native EffectManager.SpawnChest call through the interactable sync.</summary>
[HarmonyPatch(typeof(EffectManager), nameof(EffectManager.SpawnChest))]
internal static class ChallengeChestRewardPatch
{
    /// <summary>
    /// __0 and __1 are SpawnChest's first two arguments, and the returned bool decides whether the
    /// native SpawnChest runs.
    /// </summary>
    private static bool Prefix(GameObject __0, Vector3 __1)
    {
        return ModuleHost.InteractableSync.RouteChallengeChest(__0, __1);
    }
}

[HarmonyPatch(typeof(InteractableShrineChallenge), nameof(InteractableShrineChallenge.OnDestroy))]
internal static class ChallengeDestroyedPatch
{
    /// <summary>
    /// Runs before the native OnDestroy, so ForgetChallenge acts on the challenge ahead of its own
    /// teardown.
    /// </summary>
    private static void Prefix(InteractableShrineChallenge __instance)
    {
        ModuleHost.InteractableSync.ForgetChallenge(__instance);
    }
}

/// <summary>Reports a closed chest window to the interactable sync.</summary>
[HarmonyPatch(
    typeof(global::Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest),
    nameof(global::Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest.OnChestWindowClose))]
internal static class ChestWindowCompletionPatch
{
    private static void Postfix(
        global::Il2CppAssets.Scripts.Inventory__Items__Pickups.Chests.InteractableChest __instance)
    {
        ModuleHost.InteractableSync.ObserveChestWindowClosed(__instance);
    }
}

/// <summary>The curse state of a stage: seed, stage, map, totals and chest pricing.</summary>
internal sealed class CurseStatePacket : IPacket
{
    public readonly int Map;
    public readonly bool Final;
    public readonly float ChestPriceIncrease;
    public readonly int ChestsPurchased;
    public readonly int Seed;

    public readonly int Stage;
    public readonly int Total;

    public CurseStatePacket(
        int seed,
        int stage,
        int map,
        bool final,
        int total,
        int chestsPurchased = 0,
        float chestPriceIncrease = 0f)
    {
        Seed = seed;
        Stage = stage;
        Map = map;
        Final = final;
        Total = total;
        ChestsPurchased = chestsPurchased;
        ChestPriceIncrease = chestPriceIncrease;
    }

    public byte Id => 47;

    public void Write(NetWriter writer)
    {
        writer.WriteInt(Seed);
        writer.WriteInt(Stage);
        writer.WriteInt(Map);
        writer.WriteBool(Final);
        writer.WriteInt(Total);
        writer.WriteInt(ChestsPurchased);
        writer.WriteFloat(ChestPriceIncrease);
    }

    public bool Matches(int seed, int stage, int map, bool final)
    {
        // Compares identity fields only, so packets that match may still differ in Total,
        // ChestsPurchased and ChestPriceIncrease.
        return Seed == seed && Stage == stage && Map == map && Final == final;
    }

    public static CurseStatePacket Read(NetReader reader)
    {
        var snapshot = new CurseStatePacket(reader.ReadInt(), reader.ReadInt(),
            reader.ReadInt(), reader.ReadBool(), reader.ReadInt(), reader.ReadInt(),
            reader.ReadFloat());
        // Stage must be in 0..64 and both counts in 0..1000000. The price increase must be finite
        // and in 0..1e9, and no bytes may follow. Seed and Map are not bounded.
        if (snapshot.Stage < 0 || snapshot.Stage > 64 ||
            snapshot.Total < 0 || snapshot.Total > 1000000 ||
            snapshot.ChestsPurchased < 0 || snapshot.ChestsPurchased > 1000000 ||
            float.IsNaN(snapshot.ChestPriceIncrease) ||
            float.IsInfinity(snapshot.ChestPriceIncrease) ||
            snapshot.ChestPriceIncrease < 0f || snapshot.ChestPriceIncrease > 1000000000f ||
            reader.Remaining != 0) throw new ArgumentException("Invalid curse state snapshot.");
        return snapshot;
    }
}
