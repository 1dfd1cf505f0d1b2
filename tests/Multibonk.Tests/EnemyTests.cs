/*
 * Covers enemy sync on a client and the checks behind it. With a RawHost running the session, the
 * client spawns nothing itself, builds replicas from the host's spawn packets, turns local hits
 * into requests to the host, and changes replica health or removes replicas only on host packets.
 * The other tests cover damage-request parsing, DeathCredit and DamageDetails serialization
 * bounds, per-frame hit dedup and the forward-only shared damage sequence.
 */
using System;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Enemies;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Modules;
using Multibonk.Modules.Enemies;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

public sealed class EnemyTests : GameTest
{
    [Fact]
    public void ClientSpawnsNoEnemiesOfItsOwnAndItsReplicasChangeOnlyByTheHost()
    {
        using var host = new RawHost();
        host.StartRun(seed: 7);
        // On the client, a local spawn call returns null and creates no enemy.
        Assert.Null(EnemyManager.Instance.SpawnEnemy(EnemyManager.Catalog[0], Vector3.zero, 1, false, EEnemyFlag.Wave, false, 1f));

        // The host spawns enemy 77 as a Skeleton of wave 2 at (3, 0, 4).
        host.Send(new EnemySpawnPacket(77, (int)EEnemy.Skeleton, new Vector3(3f, 0f, 4f), 2, false, (int)EEnemyFlag.Wave));
        Enemy replica = null;
        TestGame.FramesUntil(() => (replica = Object.FindObjectsOfType<Enemy>().FirstOrDefault()) != null);
        Assert.Equal((EEnemy.Skeleton, 2), (replica.enemyData.enemyName, replica.waveNumber));
        Assert.Equal(new Vector3(3f, 0f, 4f), replica.transform.position);
        Assert.Equal(1, ModuleHost.EnemySync.ClientLiveEnemyCount);

        // A local hit is not applied here; it goes to the host as a request.
        float hp = replica.hp;
        // A hit of 5 leaves hp unchanged, and the request read below carries the id as the string
        // "77" with the damage.
        replica.DamageFromPlayerWeapon(new DamageContainer(1f, "SWORD") { damage = 5f });
        Assert.Equal(hp, replica.hp);
        var request = host.Next(12);
        Assert.Equal(("77", 5f), (request.ReadString(), request.ReadFloat()));
        // Setting hp directly does not change it either.
        replica.hp = 1f;
        Assert.Equal(hp, replica.hp);

        // Only the host's health update moves hp, here to 4, and the host's death packet removes
        // the replica.
        host.Send(new EnemyHealthUpdatePacket(77, 4f, replica.maxHp));
        TestGame.FramesUntil(() => replica.hp == 4f);
        host.Send(new EnemyDeathPacket(77, new DeathCredit()));
        TestGame.FramesUntil(() => replica == null);
        Assert.Equal(0, ModuleHost.EnemySync.ClientLiveEnemyCount);
    }

    [Fact]
    public void DamageRequestsAndHitDetailsAreValidatedBeforeUse()
    {
        // An id must parse as a number and damage must be finite and positive; 2e9 is refused, so
        // damage is also capped below that value.
        Assert.True(DamageRequestValidation.TryParse("12", 3f, out int id));
        Assert.Equal(12, id);
        Assert.False(DamageRequestValidation.TryParse("x", 3f, out _));
        Assert.False(DamageRequestValidation.TryParse("12", 0f, out _));
        Assert.False(DamageRequestValidation.TryParse("12", float.NaN, out _));
        Assert.False(DamageRequestValidation.TryParse("12", 2e9f, out _));
        // (4, 9, 0) passes, while 5 in the first slot, 10 in the second or a negative third value
        // fails.
        Assert.True(DamageRequestValidation.IsValidMetadata(4, 9, 0f));
        Assert.False(DamageRequestValidation.IsValidMetadata(5, 0, 1f));
        Assert.False(DamageRequestValidation.IsValidMetadata(0, 10, 1f));
        Assert.False(DamageRequestValidation.IsValidMetadata(0, 0, -1f));

        var credit = new DeathCredit { Damage = 9f, Critical = true, Element = 2, Effect = 3, ProcCoefficient = 1f, Details = new DamageDetails { X = 1f, Flags = 3, Source = "Sword" } };
        var w = new NetWriter();
        credit.Write(w);
        var read = DeathCredit.Read(new NetReader(w.ToArray()));
        Assert.Equal((9f, true, 2, 3, "Sword", 3), (read.Damage, read.Critical, read.Element, read.Effect, read.Details.Source, read.Details.Flags));

        byte[] trailing = w.ToArray().Concat(new byte[] { 0 }).ToArray();
        // A single trailing byte after a full credit is refused.
        Assert.Throws<ArgumentException>(() => DeathCredit.Read(new NetReader(trailing)));
        // Write refuses flags 0x20, a newline in Source, an infinite coordinate and negative
        // damage, so such values never reach the wire.
        Assert.Throws<ArgumentException>(() => new DamageDetails { Flags = 0x20 }.Write(new NetWriter()));
        Assert.Throws<ArgumentException>(() => new DamageDetails { Source = "a\nb" }.Write(new NetWriter()));
        Assert.Throws<ArgumentException>(() => new DamageDetails { X = float.PositiveInfinity }.Write(new NetWriter()));
        Assert.Throws<ArgumentException>(() => new DeathCredit { Damage = -1f }.Write(new NetWriter()));
        // A credit cut to ten bytes fails with IndexOutOfRangeException instead of
        // ArgumentException.
        Assert.Throws<IndexOutOfRangeException>(() => DeathCredit.Read(new NetReader(w.ToArray()[..10])));
    }

    [Fact]
    public void HitsCountOncePerFrameAndSharedCreditsOnlyMoveForward()
    {
        // The same number with the same pointer counts once; a different number with the same
        // pointer is new, and Clear forgets every pair seen.
        var dedup = new PerFrameHitDedup();
        Assert.False(dedup.IsDuplicate(1, new IntPtr(5)));
        Assert.True(dedup.IsDuplicate(1, new IntPtr(5)));
        Assert.False(dedup.IsDuplicate(2, new IntPtr(5)));
        dedup.Clear();
        Assert.False(dedup.IsDuplicate(1, new IntPtr(5)));

        var sequence = new SharedDamageSequence();
        // TryAccept takes only values above the last one accepted; 0 throws instead of returning
        // false, and Reset lets 1 through again.
        Assert.True(sequence.TryAccept(2));
        Assert.False(sequence.TryAccept(2));
        Assert.False(sequence.TryAccept(1));
        Assert.True(sequence.TryAccept(5));
        Assert.Throws<ArgumentException>(() => sequence.TryAccept(0));
        sequence.Reset();
        Assert.True(sequence.TryAccept(1));
        Assert.Throws<ArgumentException>(() => new SharedDamageCredit { Sequence = 0 }.Write(new NetWriter()));
    }
}
