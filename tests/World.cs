using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using PoltergeistPossession;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The stand-in world is static and Harmony patches once per process: one plug-in, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PoltergeistPossession.Tests
{
    internal static class World
    {
        public const float Step = 1f / 60f;
        public static readonly string LoadLog = Capture(() => Chainloader.LoadPlugins(typeof(Plugin).Assembly));

        // A fresh host session and round with default settings, changed by configure before the session starts.
        public static PlayerControllerB Host(float power = 50f, bool localDead = true, Action<PossessionConfig> configure = null)
        {
            return Start(() => NetworkManager.Singleton.StartHost(), power, localDead, configure);
        }

        public static PlayerControllerB Client(ulong clientId, float power = 50f)
        {
            return Start(() => NetworkManager.Singleton.StartClient(clientId), power, true, null);
        }

        private static PlayerControllerB Start(Action start, float power, bool localDead, Action<PossessionConfig> configure)
        {
            Assert.NotNull(LoadLog);
            NetworkManager.Singleton.Shutdown();
            Run(Step);
            Plugin.Cfg = new PossessionConfig(new ConfigFile());
            configure?.Invoke(Plugin.Cfg);
            start();
            PlayerControllerB local = StandInHost.LayRound(localDead, power);
            Run(Step);
            return local;
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += Step) Frame.Run(Step);
        }

        // The player presses the ghost cam's interact key; then control is given time to come.
        public static void Interact(float wait = Step)
        {
            Poltergeist.PoltergeistCustomInputs.InteractButton.Press();
            Run(Step);
            Run(wait);
        }

        public static string Tip { get { return HUDManager.Instance.lastTip; } }
        public static string CursorTip { get { return StartOfRound.Instance.localPlayerController.cursorTip.text; } }

        public static string Capture(Action a)
        {
            TextWriter old = Console.Out;
            StringWriter w = new StringWriter();
            Console.SetOut(w);
            try { a(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }

        // Another peer's named message, handed in as Netcode would.
        public static void Receive(ulong sender, string name, Action<FastBufferWriter> write = null)
        {
            using (FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp, 4096))
            {
                write?.Invoke(w);
                NetworkManager.Singleton.CustomMessagingManager.Receive(sender, Plugin.GUID + "." + name, w.ToArray());
            }
        }

        public static void Request(ulong sender, EnemyAI enemy)
        {
            Receive(sender, "request", w => w.WriteValueSafe(enemy.NetworkObjectId));
        }

        // The payloads sent to a client under a message name, oldest first; the outbox is emptied.
        public static List<byte[]> Sent(ulong to, string name)
        {
            List<CustomMessagingManager.SentMessage> outbox = NetworkManager.Singleton.CustomMessagingManager.Outbox;
            List<byte[]> found = outbox.Where(m => m.To == to && m.Name == Plugin.GUID + "." + name).Select(m => m.Payload).ToList();
            outbox.Clear();
            return found;
        }

        public static FastBufferReader Read(byte[] payload) { return new FastBufferReader(payload, Allocator.Temp); }

        public static string Denial(ulong to)
        {
            Read(Sent(to, "deny").Single()).ReadValueSafe(out string reason);
            return reason;
        }
    }
}
