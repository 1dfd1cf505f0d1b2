/*
 * Runs a headless host when the dedicated setting is on. Each tick it keeps the game running in
 * the background and starts hosting once on the configured port. While it is the session host, it
 * asks the launch gate whether to send the start-game packet and keeps its own player body hidden
 * and inert. The gate is reset at each session start and end. The enemy patches read IsAuthority
 * to skip the game's own stat and quest tracking on the dedicated host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Il2Cpp;
using Il2CppAssets.Scripts.Actors.Player;
using Il2CppAssets.Scripts.Utility;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections;
using MelonLoader;
using Multibonk.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using Application = UnityEngine.Application;
using Enumerator = Il2CppSystem.Collections.IEnumerator;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;
using Multibonk.Modules.Session;

namespace Multibonk.Modules.DedicatedHost
{
    public sealed class DedicatedHostModule : IModule
    {
        public static bool Enabled => HostConfiguration.Current.Dedicated;
        public static bool IsAuthority => Enabled && Net.Net.InSession && Net.Net.IsHost;

        private readonly DedicatedLaunchGate _launch = new DedicatedLaunchGate();
        /// <summary>
        /// Set once and never cleared, so StartHost is tried at most once per module instance, even
        /// after a session ends.
        /// </summary>
        private bool _hostingAttempted;

        public void Install(PacketRegistry registry) { }

        public void OnSessionStart(bool host)
        {
            _launch.Reset();
        }

        public void OnSessionEnd()
        {
            _launch.Reset();
        }

        public void ObserveRunStart()
        {
            // Only the authority touches the gate here, and the bool result is dropped, so this
            // path never sends the start packet itself.
            if (IsAuthority) _launch.TryIssue(true);
        }

        public void Tick()
        {
            if (!Enabled) return;
            Application.runInBackground = true;
            if (!_hostingAttempted && !Net.Net.InSession)
            {
                // The flag is set before StartHost, so a start that throws or fails is not retried
                // on the next tick.
                _hostingAttempted = true;
                Net.Net.StartHost(HostConfiguration.Current.Port);
            }
            if (!IsAuthority) return;

            // The gate is told whether any participant has a connection and a non-blank character.
            // Only when it answers true is the start packet sent, stamped with
            // Environment.TickCount.
            if (_launch.TryIssue(ModuleHost.Session.Players().Any(
                p => p.IsParticipant && p.Connection != null && !string.IsNullOrWhiteSpace(p.Character))))
                ModuleHost.Session.SendStartGameToAll(Environment.TickCount);

            MyPlayer local = MyPlayer.Instance;
            if (local == null) return;
            // This runs every tick, and the true argument includes inactive children, so parts
            // enabled or added later are also hidden and stop colliding.
            foreach (Renderer renderer in local.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Collider collider in local.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in local.GetComponentsInChildren<Rigidbody>(true))
            {
                // Velocities are cleared only while the body is still dynamic, before it becomes
                // kinematic with gravity off so it stays where it is.
                if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.useGravity = false; body.isKinematic = true;
            }
        }
    }
}
