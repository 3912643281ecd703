using System;
using System.IO;
using System.Linq;
using AnarchyMode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnarchyMode.Tests;

/// <summary>
/// The host's part, as in the example: the plug-in loaded once through Plugin.Load with a .cfg
/// stored beforehand, the game opened at its main menu, and engine frames of 1/30 s.
/// </summary>
internal static class Host
{
    internal const float Frame = 1f / 30f;
    internal static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    internal static readonly StringWriter Log = new StringWriter();

    static Host()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // War ticks are rare unless a test asks for them, so citizens leave the player alone.
        File.WriteAllText(ConfigPath, "[City]\nWidth = 5\nHeight = 0\n\n[Controls]\nWallHackKey = x\n\n[Combat]\nAggressionInterval = 1000\n");
        Console.SetOut(Log);
        new Plugin().Load();
        Game.Open();
        Engine.Frame(Frame);
    }

    /// <summary>Puts back every setting that a test changes.</summary>
    internal static void Reset()
    {
        ModConfig.Enabled.Value = true;
        ModConfig.ShowHud.Value = true;
        ModConfig.ArmNpcs.Value = true;
        ModConfig.AggressionInterval.Value = 1000f;
        ModConfig.ScanRadius.Value = 120f;
        ModConfig.DisableRoutineGoals.Value = false;
        ModConfig.AutoStartTestCity.Value = false;
        ModConfig.KillFeedSeconds.Value = 12f;
        ModConfig.RespawnKey.Value = "F5";
        ModConfig.HealKey.Value = "H";
    }

    internal static void Run(float seconds)
    {
        for (var i = (int)Math.Round(seconds / Frame); i > 0; i--)
        {
            Engine.Frame(Frame);
        }
    }

    internal static void Key(KeyCode key)
    {
        Engine.Press(key);
        Engine.Frame(Frame);
    }

    /// <summary>A new city through the main menu, run until its staged setup is done.</summary>
    internal static CityData NewCity()
    {
        MainMenuController.Instance.SelectGenNewCity();
        Run(1.5f);
        return CityData.Instance;
    }

    /// <summary>Two blows, the second at zero health.</summary>
    internal static void KnockOut(Citizen victim, Human hitter)
    {
        victim.RecieveDamage(NewAIController.BlowDamage, hitter);
        victim.RecieveDamage(NewAIController.BlowDamage, hitter);
    }

    internal static Citizen Citizen(int humanID) => (Citizen)CityData.Instance.citizenDictionary[humanID];

    internal static bool Shows(string text) => Engine.VisibleTexts().Any(t => t.text.Contains(text));

    internal static int LogMark() => Log.ToString().Length;

    internal static string LogSince(int mark) => Log.ToString().Substring(mark);

    internal static SpectatorMode Spectator => AnarchyBehaviour.Instance.Spectator;
}
