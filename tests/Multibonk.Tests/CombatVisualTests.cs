/*
 * Exercises combat-visual sync: a hosted run relays a guest's weapon snapshot to the other guests
 * and shows copies near the sender, effects taken inside owned scopes are captured, particle
 * systems are sampled and reapplied, and the snapshot wire format enforces its bounds. Entry
 * builds one snapshot entry whose only varying value is its x position. Diagnostic reads an
 * integer counter from the module's diagnostics. Guests are fed packets with Send and drained with
 * Next, and TestGame.FramesUntil advances the game between steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Inventory__Items__Pickups.Weapons;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Multibonk.Modules;
using Multibonk.Modules.CombatVisuals;
using Multibonk.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

public sealed class CombatVisualTests : GameTest
{
    /// <summary>
    /// The ten-float transform has x in its first slot, zeros up to the sixth slot and 1 in the
    /// last four; the single renderer state carries flag 1 and the same transform shape at the
    /// origin, so entries differ only by id, key and x.
    /// </summary>
    private static CosmeticSnapshot.Entry Entry(int id, int key, float x) =>
        new(id, key, new[] { x, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }, new List<CosmeticSnapshot.RendererState> { new() { Flags = 1, Transform = new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f } } });

    /// <summary>
    /// The diagnostics object is serialized to JSON and one property is read as an int, so the
    /// counter names used here must match the serialized names exactly; a missing name makes
    /// GetProperty throw.
    /// </summary>
    private static int Diagnostic(string name) => JsonSerializer.SerializeToElement(ModuleHost.CombatVisuals.GetDiagnostics()).GetProperty(name).GetInt32();

    [Fact]
    public void HostShowsAndRelaysAGuestsWeaponVisualsOnlyNearThatGuest()
    {
        Guests = TestGame.HostRunWithGuests(2);
        TestGame.FramesUntil(() => true);
        // Guest 0 claims owner 99, and the relay checked below shows that claim is ignored.
        Guests[0].Send(new CosmeticSnapshot(true, 99, new List<CosmeticSnapshot.Entry> { Entry(1, (int)EWeapon.SWORD, 5f) }));
        // The host's own visuals are relayed too; the guest's come with the sender as owner, not the claimed one.
        CosmeticSnapshot relay;
        // Relays with owner 1 are skipped until guest 0's snapshot comes through to guest 1.
        do relay = CosmeticSnapshot.Read(Guests[1].Next(CosmeticSnapshot.ServerId), false); while (relay.Owner == 1);
        // Owner 2 instead of the claimed 99 shows the owner comes from the sending connection.
        Assert.Equal(2, relay.Owner);
        Assert.Equal((1, (int)EWeapon.SWORD), (relay.Entries[0].Id, relay.Entries[0].Weapon));
        TestGame.FramesUntil(() => Diagnostic("remoteProjectiles") == 1);
        // The copy's name carries owner 2 and entry id 1 after the Multibonk_Cosmetic_ prefix, and
        // it stands at the sent x of 5.
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("Multibonk_Cosmetic_2_1") && t.position.x == 5f);

        // A copy farther than 200 from its owner rejects the whole snapshot.
        TestGame.FramesUntil(() => true);
        // The entry at x = 500 lies beyond the 200-unit limit from guest 0, so the whole snapshot
        // is dropped.
        Guests[0].Send(new CosmeticSnapshot(true, 2, new List<CosmeticSnapshot.Entry> { Entry(2, (int)EWeapon.SWORD, 500f) }));
        TestGame.FramesUntil(() => true);
        // Still exactly one copy, so the rejected snapshot neither added its entry nor replaced
        // the earlier copy.
        Assert.Equal(1, Diagnostic("remoteProjectiles"));

        // An empty snapshot clears the owner's copies.
        Guests[0].Send(new CosmeticSnapshot(true, 2, new List<CosmeticSnapshot.Entry>()));
        // An empty entry list is a valid snapshot, not a rejected one, and it removes every copy
        // owned by guest 0.
        TestGame.FramesUntil(() => Diagnostic("remoteProjectiles") == 0);
    }

    [Fact]
    public void EffectsTakenFromThePoolInsideAnOwnedScopeAreCapturedOnlyWhenTheScopeEndsWell()
    {
        Guests = TestGame.HostRunWithGuests(1);
        TestGame.FramesUntil(() => true);
        // Each effect is placed at the local player's position, so only the scope's outcome and
        // owner decide whether it is captured.
        GameObject Effect()
        {
            var effect = Object.Instantiate(StandIn.World.Prefab<EffectPlayer>());
            effect.transform.position = MyPlayer.Instance.transform.position;
            return effect;
        }
        // Scopes nest: the inner pair is entered and exited inside the outer one, and only the
        // outer Exit captures the effect taken between them.
        var outer = OwnedEffectCapture.Enter(MyPlayer.Instance);
        var inner = OwnedEffectCapture.Enter(MyPlayer.Instance);
        OwnedEffectCapture.Taken(Effect());
        OwnedEffectCapture.Exit(inner, null);
        Assert.Equal(0, Diagnostic("detachedProjectiles"));   // only the outermost scope flushes
        OwnedEffectCapture.Exit(outer, null);
        Assert.Equal(1, Diagnostic("detachedProjectiles"));

        // A scope that exits with an exception drops what was taken inside it.
        var failed = OwnedEffectCapture.Enter(MyPlayer.Instance);
        OwnedEffectCapture.Taken(Effect());
        OwnedEffectCapture.Exit(failed, new InvalidOperationException());
        // A scope entered for a player other than MyPlayer.Instance also captures nothing, so the
        // count stays at 1 after both cases.
        var foreign = OwnedEffectCapture.Enter(new GameObject("Someone else").AddComponent<MyPlayer>());
        OwnedEffectCapture.Taken(Effect());
        OwnedEffectCapture.Exit(foreign, null);
        Assert.Equal(1, Diagnostic("detachedProjectiles"));
    }

    [Fact]
    public void LiveParticlesAreCapturedUpToTheRendererLimitAndPlacedOnTheCopy()
    {
        // Builds a particle system on a GameObject named Soul that also has a MeshRenderer, placed
        // at the given x.
        ParticleSystem Root(float x)
        {
            var root = new GameObject("Soul");
            root.transform.position = new Vector3(x, 0f, 0f);
            root.AddComponent<MeshRenderer>();
            return root.AddComponent<ParticleSystem>();
        }
        var source = Root(0f);
        // Twenty a second for one simulated second must give more live particles than
        // MaxParticlesPerRenderer, which the assertion below checks before the limit is tested.
        source.rate = 20f;
        source.Play();
        source.Simulate(1f, false, true, true);
        var live = new Il2CppStructArray<ParticleSystem.Particle>(source.particleCount);
        Assert.True(source.GetParticles(live, live.Length) > CosmeticSnapshot.MaxParticlesPerRenderer);
        // Capture returns a single state for this one renderer, with bit 64 of its flags set and
        // its particle list cut to MaxParticlesPerRenderer.
        var state = Assert.Single(RendererSnapshot.Capture(source.gameObject, 4096, out _, out _));
        Assert.Equal(64, state.Flags & 64);
        Assert.Equal(CosmeticSnapshot.MaxParticlesPerRenderer, state.Particles.Count);

        // The copy's root is at x = 10 while the source is at 0, and the positions placed on it
        // are still compared directly with the live ones.
        var copy = Root(10f);
        RendererSnapshot.Apply(copy.gameObject, new List<CosmeticSnapshot.RendererState> { state }, new HashSet<ushort>(), new HashSet<int>(), new Dictionary<ushort, bool>());
        var placed = new Il2CppStructArray<ParticleSystem.Particle>(live.Length);
        Assert.Equal(CosmeticSnapshot.MaxParticlesPerRenderer, copy.GetParticles(placed, live.Length));
        // Kept particles are spread evenly over the live list: entry i is taken from index
        // i*(n-1)/(M-1), so the first and last particles are both kept; with 20 live particles and
        // a limit of 8, entry 7 maps to index 19 and entry 1 to index 2.
        for (int i = 0; i < CosmeticSnapshot.MaxParticlesPerRenderer; i++)
            Assert.True(Vector3.Distance(live[i * (live.Length - 1) / (CosmeticSnapshot.MaxParticlesPerRenderer - 1)].m_Position, placed[i].m_Position) < 1e-4f);
    }

    [Fact]
    public void SnapshotsKeepTheirBoundsAndKeysCarryOneTag()
    {
        // HeldWeaponTag ORed with 3 is read as a held weapon and not as an item, and WeaponValue
        // gives back the 3.
        Assert.True(CosmeticSnapshot.IsHeld(CosmeticSnapshot.HeldWeaponTag | 3));
        Assert.False(CosmeticSnapshot.IsItem(CosmeticSnapshot.HeldWeaponTag | 3));
        Assert.Equal(3, CosmeticSnapshot.WeaponValue(CosmeticSnapshot.HeldWeaponTag | 3));
        // ItemKey gives the same key for the same name every time, and that key is tagged as an
        // item.
        Assert.True(CosmeticSnapshot.IsItem(CosmeticSnapshot.ItemKey("Soul")));
        Assert.Equal(CosmeticSnapshot.ItemKey("Soul"), CosmeticSnapshot.ItemKey("Soul"));
        // A key that carries both tags is invalid, and so is any negative key.
        Assert.False(CosmeticSnapshot.ValidKey(CosmeticSnapshot.HeldWeaponTag | CosmeticSnapshot.ItemEffectTag));
        Assert.False(CosmeticSnapshot.ValidKey(-1));
        // ParticleDecision maps 4 with true to Clear, 9 with false to InitializeAndPause, and 5
        // with true to Play.
        Assert.Equal(CosmeticSnapshot.ParticlePlayback.Clear, CosmeticSnapshot.ParticleDecision(4, true));
        Assert.Equal(CosmeticSnapshot.ParticlePlayback.InitializeAndPause, CosmeticSnapshot.ParticleDecision(9, false));
        Assert.Equal(CosmeticSnapshot.ParticlePlayback.Play, CosmeticSnapshot.ParticleDecision(5, true));

        // Serializes a snapshot from owner 2 with the given entries, so each case below changes
        // only the entries or the raw bytes.
        byte[] Bytes(params CosmeticSnapshot.Entry[] entries)
        {
            var w = new NetWriter();
            new CosmeticSnapshot(true, 2, entries.ToList()).Write(w);
            return w.ToArray();
        }
        var good = Bytes(Entry(1, 3, 0f));
        Assert.Single(CosmeticSnapshot.Read(new NetReader(good), true).Entries);
        // Read with true refuses duplicate entry ids and, on the next line, a negative key.
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(Bytes(Entry(1, 3, 0f), Entry(1, 3, 0f))), true));
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(Bytes(Entry(1, -1, 0f))), true));
        // A single extra byte fails, so Read must consume the payload exactly.
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(good.Concat(new byte[1]).ToArray()), true));
        // Cutting the last four bytes fails instead of reading a shorter entry.
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(good[..^4]), true));
        // Sixty-five entries are refused, although each one is well formed.
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(Bytes(Enumerable.Range(0, 65).Select(i => Entry(i, 3, 0f)).ToArray())), true));
        // A buffer exactly MaxPayloadBytes long is refused as well.
        Assert.Throws<FormatException>(() => CosmeticSnapshot.Read(new NetReader(new byte[CosmeticSnapshot.MaxPayloadBytes]), true));
    }
}
