/*
 * Starts the game executable as a dedicated server with room for one client and joins it from this
 * process. The test checks that the host's own player does not take part, that a second client is
 * dropped, and that the run starts only once the joined player picks a character. Progress in the
 * host process is followed by waiting for its log lines.
 */
using System;
using System.Linq;
using Il2Cpp;
using Il2CppAssets.Scripts.Managers;
using Multibonk.Modules;
using Object = UnityEngine.Object;

namespace Multibonk.Tests;

/// <summary>The game executable hosts as a dedicated server; this process joins it as a client.</summary>
public sealed class DedicatedHostTests : GameTest
{
    [Fact]
    public void DedicatedHostStartsTheRunOnceAJoinedParticipantPickedACharacter()
    {
        int port = Pump.FreePort();
        // With max-clients 1, this process takes the only slot.
        using var host = new GameProcess("--multibonk-dedicated", "--multibonk-port", port.ToString(), "--multibonk-max-clients", "1");
        host.WaitForLog($"[Session] Hosting on port {port}.");

        Mod.RequestJoin($"127.0.0.1:{port}");
        // Waits for a local id and two players: the dedicated host with uuid 1 and this client.
        TestGame.FramesUntil(() => ModuleHost.Session.LocalUuid != 0 && ModuleHost.Session.Players().Count() == 2);
        var self = ModuleHost.Session.GetPlayer(ModuleHost.Session.LocalUuid);
        Assert.True(self.IsLocal && self.IsParticipant && self.Uuid != 1);
        Assert.False(ModuleHost.Session.GetPlayer(1).IsParticipant);

        // One client is the limit.
        using (var extra = new RawPeer(port))
        {
            // The join uses the mod's own version, so being dropped comes from the client limit.
            extra.Send(new Modules.Session.JoinLobbyPacket(Modules.Session.SessionModule.ModVersion, "extra"));
            TestGame.FramesUntil(() => extra.Dropped);
        }

        // A client does not start the run itself.
        Object.FindObjectOfType<MainMenu>().GoToMapSelection();
        Object.FindObjectOfType<MapSelectionUi>().StartMap();
        TestGame.FramesUntil(() => true);
        Assert.True(MapController.IsMainMenu());

        // Picking a character makes the host start the run; the client then gets a non-zero seed
        // and leaves the menu.
        TestGame.SelectCharacter(ECharacter.Ranger);
        host.WaitForLog("selected Ranger");
        TestGame.FramesUntil(() => ModuleHost.Session.LocalGameplayReady);
        Assert.NotEqual(0, ModuleHost.Session.RunSeed);
        Assert.False(MapController.IsMainMenu());
        host.WaitForLog($"(uuid={self.Uuid}) loaded the run's world.");
    }
}
