/*
 * Loads the possession add-on under BepInEx: binds its settings, applies every Harmony patch class
 * in this assembly and creates a hidden, persistent object carrying the PossessionController.
 * PossessionConfig binds the host and client entries. NetSettings carries the host's values for a
 * session, with defaults equal to the config defaults, and turns them to and from bytes in one
 * fixed field order. It also answers blacklist checks against either an enemy's class name or its
 * in-game enemy name.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PoltergeistPossession
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("coderCleric.Poltergeist")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "poltergeist.addon.possession";
        public const string NAME = "Poltergeist-Possession";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static PossessionConfig Cfg;

        private void Awake()
        {
            Log = Logger;
            Cfg = new PossessionConfig(Config);

            // PatchAll scans this assembly, so GamePatches and GhostCamPatches are applied here
            // with no separate registration.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);

            GameObject controllerObject = new GameObject("PoltergeistPossessionController");
            // DontDestroyOnLoad keeps the controller alive across scene loads; HideAndDontSave
            // keeps it out of the hierarchy and out of saved scenes.
            DontDestroyOnLoad(controllerObject);
            controllerObject.hideFlags = HideFlags.HideAndDontSave;
            controllerObject.AddComponent<PossessionController>();

            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        /// <summary>
        /// Returns silently when called before Awake has set Cfg, and logs only when the DebugLogs
        /// entry is enabled.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (Cfg != null && Cfg.DebugLogs.Value) Log.LogInfo(msg);
        }
    }

    public class PossessionConfig
    {
        /// <summary>
        /// Comma separated class names, in the same format IsBlacklisted parses.
        /// </summary>
        public const string DefaultBlacklist =
            "DressGirlAI,SandWormAI,RadMechAI,RedLocustBees,DocileLocustBeesAI,ButlerBeesEnemyAI,DoublewingAI,FlowerSnakeEnemy,LassoManAI";

        public ConfigEntry<float> DrainPerSecond;
        public ConfigEntry<float> MinPowerToPossess;
        public ConfigEntry<float> PossessRange;
        public ConfigEntry<float> MoveSpeedMultiplier;
        public ConfigEntry<bool> AllowAbilities;
        public ConfigEntry<bool> VoiceThroughMonster;
        public ConfigEntry<string> Blacklist;
        public ConfigEntry<float> CameraDistance;
        public ConfigEntry<bool> DebugLogs;

        public PossessionConfig(ConfigFile cfg)
        {
            // AcceptableValueRange makes BepInEx keep each value within the given bounds, such as
            // 0 to 100 here.
            DrainPerSecond = cfg.Bind("Host", "DrainPerSecond", 1f,
                new ConfigDescription("Poltergeist power consumed per second while possessing a monster. Power does not regenerate while possessing.",
                    new AcceptableValueRange<float>(0f, 100f)));
            MinPowerToPossess = cfg.Bind("Host", "MinPowerToPossess", 5f,
                new ConfigDescription("Power a ghost needs to have before it can start a possession.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            PossessRange = cfg.Bind("Host", "PossessRange", 3f,
                new ConfigDescription("How close (in metres) the ghost has to be to a monster to possess it.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            MoveSpeedMultiplier = cfg.Bind("Host", "MoveSpeedMultiplier", 1f,
                new ConfigDescription("Multiplier on how fast possessed monsters move.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            AllowAbilities = cfg.Bind("Host", "AllowAbilities", true,
                "If false, ghosts can only move and talk through monsters; the attack buttons do nothing. Monsters still hurt players they touch.");
            VoiceThroughMonster = cfg.Bind("Host", "VoiceThroughMonster", true,
                "If true, living players hear the possessing ghost's voice coming from the monster.");
            Blacklist = cfg.Bind("Host", "Blacklist", DefaultBlacklist,
                "Comma separated monsters that can not be possessed. Accepts the internal class name (e.g. FlowermanAI) or the in-game enemy name (e.g. Flowerman).");
            // Client entries are not copied into NetSettings; the camera distance and debug
            // logging stay local.
            CameraDistance = cfg.Bind("Client", "CameraDistance", 1f,
                new ConfigDescription("Multiplier on how far the camera sits behind a possessed monster.",
                    new AcceptableValueRange<float>(0.3f, 4f)));
            DebugLogs = cfg.Bind("Client", "DebugLogs", false, "Print extra information to the log.");
        }
    }

    /// <summary>
    /// The host's settings as they apply in the current session.
    /// </summary>
    public class NetSettings
    {
        /// <summary>
        /// Until it is replaced, the defaults match the config defaults.
        /// </summary>
        public static NetSettings Active = new NetSettings();

        public float Drain = 1f;
        public float MinPower = 5f;
        public float Range = 3f;
        public float Speed = 1f;
        public bool Abilities = true;
        public bool Voice = true;
        public string Blacklist = PossessionConfig.DefaultBlacklist;

        /// <summary>
        /// Built on first use from Blacklist and then kept, so it reflects Blacklist as it was at
        /// that first call.
        /// </summary>
        private System.Collections.Generic.HashSet<string> blacklistSet;

        /// <summary>
        /// Needs Plugin.Cfg, so it only works after Awake; a null blacklist string becomes an empty
        /// one.
        /// </summary>
        public static NetSettings FromConfig()
        {
            PossessionConfig c = Plugin.Cfg;
            return new NetSettings
            {
                Drain = c.DrainPerSecond.Value, MinPower = c.MinPowerToPossess.Value, Range = c.PossessRange.Value,
                Speed = c.MoveSpeedMultiplier.Value, Abilities = c.AllowAbilities.Value, Voice = c.VoiceThroughMonster.Value,
                Blacklist = c.Blacklist.Value ?? ""
            };
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces: the entry " flowermanai " matches a
        /// FlowermanAI by class name, and "Flowerman" matches by enemy name. An empty list blocks
        /// nothing.
        /// </summary>
        public bool IsBlacklisted(EnemyAI enemy)
        {
            if (blacklistSet == null)
            {
                blacklistSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (string s in (Blacklist ?? "").Split(','))
                {
                    string t = s.Trim();
                    if (t.Length > 0) blacklistSet.Add(t);
                }
            }
            if (blacklistSet.Contains(enemy.GetType().Name)) return true;
            return enemy.enemyType != null && enemy.enemyType.enemyName != null && blacklistSet.Contains(enemy.enemyType.enemyName.Trim());
        }

        /// <summary>
        /// Layout is four floats, two bools, then a length-prefixed string; Deserialize must read
        /// the fields in exactly this order.
        /// </summary>
        public byte[] Serialize()
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(ms))
            {
                w.Write(Drain); w.Write(MinPower); w.Write(Range); w.Write(Speed);
                w.Write(Abilities); w.Write(Voice); w.Write(Blacklist ?? "");
                // Flush moves anything still buffered in the writer into the stream before ToArray
                // copies it.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reading fewer bytes than Serialize wrote ends in an exception from the reader instead of
        /// partial settings.
        /// </summary>
        public static NetSettings Deserialize(byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            using (System.IO.BinaryReader r = new System.IO.BinaryReader(ms))
            {
                return new NetSettings
                {
                    Drain = r.ReadSingle(), MinPower = r.ReadSingle(), Range = r.ReadSingle(), Speed = r.ReadSingle(),
                    Abilities = r.ReadBoolean(), Voice = r.ReadBoolean(), Blacklist = r.ReadString()
                };
            }
        }
    }
}
