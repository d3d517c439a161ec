/*
 * BepInEx entry point. It binds the settings, installs the spawn patches and registers the factor
 * channel. It drives FactorSync.Tick from Update with unscaled frame time, and removes the
 * registration and patches on destroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SulfurTogetherScaler
{
    public enum ScalePreset
    {
        Mild,   // +0.5 per extra player, capped x3.0
        Linear  // +1.0 per extra player, capped x4.0
    }

    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.ryuka.sulfur.together")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.soldario.sulfur.togetherscaler";
        public const string Name = "SULFUR Together Scaler";
        public const string Version = "0.2.1";

        /// <summary>
        /// Assigned first in Awake, because SpawnPatch.Apply and FactorSync.Start both log through
        /// it.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<ScalePreset> Preset;
        internal static ConfigEntry<string> ExcludedEnvironments;
        internal static ConfigEntry<string> ExcludedLevelSets;

        Harmony _harmony;

        void Awake()
        {
            Log = Logger;

            // Settings are bound before patching because the spawn prefix and FactorSync read
            // .Value at every level start, which is also why a change takes effect at the next
            // level.
            Enabled = Config.Bind("General", "Enabled", true, Live("Scale the number of enemies by the number of players in a SULFUR Together session."));
            Preset = Config.Bind("General", "Preset", ScalePreset.Mild, Live("Mild: 2 players x1.5, 3 x2.0, 4 x2.5, 5+ x3.0. Linear: 2 players x2, 3 x3, 4+ x4. Only the host's setting matters. A change applies at the next level."));
            ExcludedEnvironments = Config.Bind("Exclusions", "ExcludedEnvironments",
                "ChurchHub,Onboarding,Onboarding_LoopAround,EndlessMode,ChallengeEnvironments,DebugChapter",
                Live("Comma-separated environment ids that are never scaled."));
            ExcludedLevelSets = Config.Bind("Exclusions", "ExcludedLevelSets", "",
                Live("Comma-separated level set names that are never scaled. Set names are in the [STS] level lines of the BepInEx log (set=)."));

            _harmony = new Harmony(Guid);
            SpawnPatch.Apply(_harmony);
            FactorSync.Start();

            Log.LogInfo(Name + " " + Version + " loaded. preset=" + Preset.Value + " enabled=" + Enabled.Value);
        }

        /// <summary>
        /// Attaches "LiveApply" as a tag on the entry's description; the acceptable-values argument
        /// is left null.
        /// </summary>
        static ConfigDescription Live(string text)
        {
            return new ConfigDescription(text, null, new object[] { "LiveApply" });
        }

        void Update()
        {
            FactorSync.Tick(Time.unscaledDeltaTime);
        }

        void OnDestroy()
        {
            FactorSync.Stop();
            // Runs after the channel is released; UnpatchAll with this plugin's id removes only
            // patches made under that id.
            _harmony?.UnpatchAll(Guid);
        }
    }
}
