/*
 * Sets up the mod. Plugin.Load binds the config, registers AnarchyBehaviour with the IL2CPP
 * runtime, attaches it to a hidden persistent GameObject, then applies all Harmony patches in the
 * assembly. The patches pass game events (player zero health, citizen damage, knockouts, stuns,
 * city generation) to AnarchyBehaviour.Instance. While the behaviour is enabled, they also skip
 * the game's pursuit, reaction indicator, murder case, crime scene and brass ejection logic. Every
 * patch reaches the behaviour through a null-checked Instance, so before it exists the game runs
 * normally.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AnarchyMode
{
    // ---------------- configuration ----------------

    internal static class ModConfig
    {
        /// <summary>
        /// Each entry stays null until Init runs, which is why some patches read them with
        /// null-conditional access.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> StreetWeaponCount;
        internal static ConfigEntry<bool> ArmNpcs;
        internal static ConfigEntry<float> ArmChance;
        internal static ConfigEntry<int> MaxNpcsToArm;

        internal static ConfigEntry<float> AggressionInterval;
        internal static ConfigEntry<float> ScanRadius;
        internal static ConfigEntry<float> AttackRadius;
        internal static ConfigEntry<int> MaxAttackersPerTick;
        internal static ConfigEntry<float> BraveryMin;
        internal static ConfigEntry<float> BraveryMax;
        internal static ConfigEntry<float> DoorUnlockDelay;
        internal static ConfigEntry<bool> ShowHud;
        internal static ConfigEntry<float> KillFeedSeconds;

        internal static ConfigEntry<bool> DisableRoutineGoals;
        internal static ConfigEntry<bool> AutoStartTestCity;
        internal static ConfigEntry<int> CityWidth;
        internal static ConfigEntry<int> CityHeight;
        internal static ConfigEntry<string> RespawnKey;
        internal static ConfigEntry<string> RespawnHereKey;
        internal static ConfigEntry<string> HealKey;
        internal static ConfigEntry<string> FreeCamKey;
        internal static ConfigEntry<string> WallHackKey;
        internal static ConfigEntry<string> WeaponMenuKey;

        /// <summary>
        /// Bind returns the saved value when one exists, or stores the default. Key entries hold
        /// key names as strings, to be parsed where they are used.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true, "Turn the anarchy simulation on or off.");
            ShowHud = config.Bind("General", "ShowHud", true, "Show the anarchy HUD.");
            KillFeedSeconds = config.Bind("General", "KillFeedSeconds", 12f, "How long kill notifications stay on screen.");
            DisableRoutineGoals = config.Bind("General", "DisableRoutineGoals", false, "Stop NPCs from generating normal work routines.");
            AutoStartTestCity = config.Bind("Debug", "AutoStartTestCity", false, "Generate a new city automatically after the main menu loads. For testing only.");
            CityWidth = config.Bind("City", "Width", 2, "City width in blocks. 2 means a 2x2 city. Requires DensityMod for sizes below vanilla limits.");
            CityHeight = config.Bind("City", "Height", 2, "City height in blocks. 2 means a 2x2 city. Requires DensityMod for sizes below vanilla limits.");
            RespawnKey = config.Bind("Respawn", "RespawnKey", "F5", "Key to respawn on the surface.");
            RespawnHereKey = config.Bind("Respawn", "RespawnHereKey", "F", "Key to respawn at the spectator camera position.");
            HealKey = config.Bind("Controls", "HealKey", "H", "Key to fully heal the player.");
            FreeCamKey = config.Bind("Controls", "FreeCamKey", "V", "Key to toggle free camera.");
            WallHackKey = config.Bind("Controls", "WallHackKey", "F7", "Key to toggle NPC wallhack markers.");
            WeaponMenuKey = config.Bind("Controls", "WeaponMenuKey", "B", "Key to open the weapon selection menu.");
            // A stored wallhack key of X, in any case, is replaced with F7; assigning Value also
            // updates the config entry.
            if (string.Equals(WallHackKey.Value, "X", StringComparison.OrdinalIgnoreCase))
            {
                WallHackKey.Value = "F7";
            }
            StreetWeaponCount = config.Bind("Weapons", "StreetWeaponCount", 300, "How many weapons to scatter on the streets when a city loads.");
            ArmNpcs = config.Bind("Weapons", "ArmNpcs", true, "Try to give every NPC a weapon when the city loads.");
            ArmChance = config.Bind("Weapons", "ArmChance", 1.0f, "Chance for an NPC to be armed (0..1).");
            MaxNpcsToArm = config.Bind("Weapons", "MaxNpcsToArm", 2000, "Safety cap for how many NPCs to arm at city load.");

            AggressionInterval = config.Bind("Combat", "AggressionInterval", 0.5f, "Seconds between aggression ticks.");
            ScanRadius = config.Bind("Combat", "ScanRadius", 120f, "Only NPCs within this distance of the player are managed.");
            AttackRadius = config.Bind("Combat", "AttackRadius", 55f, "How far an NPC will look for a victim.");
            MaxAttackersPerTick = config.Bind("Combat", "MaxAttackersPerTick", 30, "Maximum number of new attacks started per tick.");
            BraveryMin = config.Bind("Combat", "BraveryMin", 0.15f, "Minimum deterministic bravery.");
            BraveryMax = config.Bind("Combat", "BraveryMax", 0.95f, "Maximum deterministic bravery.");
            DoorUnlockDelay = config.Bind("Combat", "DoorUnlockDelay", 1.5f, "Delay before an NPC forces a locked door.");
        }
    }

    // ---------------- harmony patches ----------------

    [HarmonyPatch(typeof(Player), "OnZeroHealthReached")]
    internal static class PlayerDeathPatch
    {
        /// <summary>
        /// Returning false skips the game's own zero-health handling, so while the behaviour is
        /// enabled it decides what happens. When the behaviour is absent or disabled, normal death
        /// runs.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            var behaviour = AnarchyBehaviour.Instance;
            if (behaviour == null || !behaviour.Enabled)
            {
                return true;
            }
            behaviour.OnPlayerZeroHealth(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(Citizen), "RecieveDamage")]
    internal static class CitizenDamagePatch
    {
        /// <summary>
        /// Runs after the game has handled the damage and passes on both the citizen hit and the
        /// attacker.
        /// </summary>
        private static void Postfix(Citizen __instance, Actor fromWho)
        {
            AnarchyBehaviour.Instance?.RecordDamage(__instance, fromWho);
        }
    }

    // Stops NPCs from generating their normal work routines.
    [HarmonyPatch(typeof(Human), "GenerateRoutineGoals")]
    internal static class NoRoutineGoalsPatch
    {
        /// <summary>
        /// Routine generation is skipped only when the behaviour is enabled and DisableRoutineGoals
        /// is true; in every other case the original method runs.
        /// </summary>
        private static bool Prefix()
        {
            var behaviour = AnarchyBehaviour.Instance;
            if (behaviour == null || !behaviour.Enabled)
            {
                return true;
            }
            return !(ModConfig.DisableRoutineGoals?.Value ?? false);
        }
    }

    // ---------------- suppress crime logic while anarchy is on ----------------

    [HarmonyPatch(typeof(StatusController), "Pursued")]
    internal static class NoPursuedStatusPatch
    {
        /// <summary>
        /// Like the other suppressing prefixes below, returning false skips the original method, so
        /// pursuit status is blocked only while the behaviour exists and is enabled.
        /// </summary>
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(NewAIController), "TriggerReactionIndicator")]
    internal static class NoReactionIndicatorPatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(MainMenuController), "SelectGenNewCity")]
    internal static class CitySizePatch
    {
        private static void Postfix()
        {
            AnarchyBehaviour.Instance?.ApplyCitySize();
        }
    }

    [HarmonyPatch(typeof(CityConstructor), "TriggerStartEvent")]
    internal static class CityGenerationCompletePatch
    {
        private static void Postfix()
        {
            AnarchyBehaviour.Instance?.OnCityGenerationComplete();
        }
    }

    // When someone gets knocked out or stunned, kill them.
    [HarmonyPatch(typeof(NewAIController), "SetKO")]
    internal static class KillOnKnockoutPatch
    {
        /// <summary>
        /// Reacts only when the knockout is being set, not when it is cleared. The same rule holds
        /// for the stun patch.
        /// </summary>
        private static void Postfix(NewAIController __instance, bool val)
        {
            if (val)
            {
                AnarchyBehaviour.Instance?.KillKnockedOut(__instance.human);
            }
        }
    }

    [HarmonyPatch(typeof(NewAIController), "SetStunned")]
    internal static class KillOnStunPatch
    {
        private static void Postfix(NewAIController __instance, bool val)
        {
            if (val)
            {
                AnarchyBehaviour.Instance?.KillKnockedOut(__instance.human);
            }
        }
    }

    [HarmonyPatch(typeof(GameplayController), "NewMurderCaseNotify")]
    internal static class NoNewMurderCasePatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(MurderController), "OnVictimDiscovery")]
    internal static class NoVictimDiscoveryPatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(MurderController), "AssignActiveCase")]
    internal static class NoAssignActiveCasePatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(CasePanelController), "SetActiveCase")]
    internal static class NoSetActiveCasePatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(InterfaceController), "NewMurderCaseDisplay")]
    internal static class NoNewMurderCaseDisplayPatch
    {
        private static bool Prefix()
        {
            return !(AnarchyBehaviour.Instance?.Enabled ?? false);
        }
    }

    [HarmonyPatch(typeof(NewGameLocation), "SetAsCrimeScene")]
    internal static class NoCrimeScenePatch
    {
        /// <summary>
        /// Only marking a location as a crime scene is blocked; clearing it (val false) always goes
        /// through.
        /// </summary>
        private static bool Prefix(bool val)
        {
            if (val)
            {
                return !(AnarchyBehaviour.Instance?.Enabled ?? false);
            }
            return true;
        }
    }

    // Stop empty bullet shells from spawning.
    [HarmonyPatch(typeof(Toolbox), "Shoot")]
    internal static class NoBrassSpawnPatch
    {
        /// <summary>
        /// The ref arguments are changed before Shoot runs, so the original sees both brass flags
        /// as false while anarchy is enabled.
        /// </summary>
        private static void Prefix(ref bool ejectBrass, ref bool forcePhysicsEjectBrass)
        {
            if (AnarchyBehaviour.Instance?.Enabled ?? false)
            {
                ejectBrass = false;
                forcePhysicsEjectBrass = false;
            }
        }
    }

    // ---------------- plugin entry point ----------------

    [BepInPlugin(Guid, "Anarchy Mode", "0.1.0")]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// The same identifier names both the plugin and the Harmony instance.
        /// </summary>
        public const string Guid = "com.dramevan.anarchymode";
        /// <summary>
        /// Shared so other classes can log; it is null until Load assigns it.
        /// </summary>
        public static ManualLogSource Logger;

        public override void Load()
        {
            Logger = Log;
            Log.LogInfo("Anarchy Mode: loading");

            ModConfig.Init(Config);
            // The managed type must be registered with the IL2CPP runtime before AddComponent can
            // attach it.
            ClassInjector.RegisterTypeInIl2Cpp<AnarchyBehaviour>();

            var go = new GameObject("AnarchyMode");
            // Hiding the object and marking it not to be destroyed on load keeps the behaviour
            // running across scene changes, out of the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AnarchyBehaviour>();

            // Patching comes last, so the behaviour and config already exist when patched methods
            // first fire.
            new Harmony(Guid).PatchAll();
            Log.LogInfo("Anarchy Mode: loaded");
        }
    }
}
