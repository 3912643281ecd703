// The host's part and no more: loads the plug-in as the loader does, opens the game at its main
// menu, and runs the game's frames (1/30 s each) from commands read one a line on standard input.
using System;
using System.Linq;
using AnarchyMode;
using UnityEngine;
using UnityEngine.UI;

// One frame step. The wait command turns seconds into frames with it, so "wait 1" runs 30 frames.
const float FrameSeconds = 1f / 30f;

new Plugin().Load();
Game.Open();
Engine.Frame(FrameSeconds);

string line;
// Runs until standard input ends and ReadLine returns null. Each line is one command, split on
// spaces with empty words dropped.
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            // A blank or all-space line has no words, so FirstOrDefault gives null and the line is
            // skipped.
            case null:
                break;
            case "newcity":
                MainMenuController.Instance.SelectGenNewCity();
                break;
            case "wait":
                // Seconds are rounded to whole frames: 0.5 / (1/30) = 15 frames. A time under half
                // a frame, or a negative one, gives zero or less and runs none.
                for (var i = (int)Math.Round(float.Parse(words[1]) / FrameSeconds); i > 0; i--)
                {
                    Engine.Frame(FrameSeconds);
                }
                break;
            case "key":
                // Key names parse case-insensitively, so "escape" gives KeyCode.Escape. Unlike
                // down and up, a press is followed at once by one frame.
                Engine.Press(Enum.Parse<KeyCode>(words[1], true));
                Engine.Frame(FrameSeconds);
                break;
            case "down":
                Engine.Hold(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "up":
                Engine.Release(Enum.Parse<KeyCode>(words[1], true));
                break;
            case "mouse":
                Engine.MoveMouse(float.Parse(words[1]), float.Parse(words[2]));
                break;
            case "click":
                // The label is the rest of the line after the first "click", trimmed, so a label
                // keeps its inner spaces, which the word split would lose.
                var label = line.Substring(line.IndexOf("click", StringComparison.Ordinal) + 5).Trim();
                Console.WriteLine(Engine.Click(label) ? "clicked " + label : "no visible button " + label);
                break;
            case "hit":
                var humans = CityData.Instance.citizenDictionary;
                // "hit A B": human A deals one blow of BlowDamage to human B, both looked up by
                // humanID.
                humans[int.Parse(words[2])].RecieveDamage(NewAIController.BlowDamage, humans[int.Parse(words[1])]);
                break;
            case "screen":
                foreach (var text in Engine.VisibleTexts())
                {
                    // A text whose parent holds a Button is a button's label, the way
                    // Hud.AddButton builds them. Newlines print as " | " so each text stays on one
                    // output line.
                    var kind = text.transform.parent?.gameObject.GetComponent<Button>() != null ? "button" : "text";
                    Console.WriteLine($"{kind}: {text.text.Replace("\n", " | ")}");
                }
                foreach (var drawn in Engine.Drawn.Where(d => d.Text != null))
                {
                    Console.WriteLine("wallhack: " + drawn.Text);
                }
                // The camera that renders last: the enabled, active one with the highest depth, or
                // none.
                var camera = Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).OrderByDescending(c => c.depth).FirstOrDefault();
                Console.WriteLine("camera: " + (camera != null ? camera.name + " at " + camera.transform.position : "none"));
                // Before a city exists, the citizen counts run over an empty list and print zero.
                var citizens = CityData.Instance?.citizenDirectory ?? new Il2CppSystem.Collections.Generic.List<Citizen>();
                Console.WriteLine($"game: cases {CasePanelController.Instance.activeCases.Count}, crime scenes {GameplayController.Instance.crimeScenes.Count}, "
                    + $"case displays {InterfaceController.Instance.murderCaseDisplays}, statuses {StatusController.Instance.activeStatuses.Count}, "
                    + $"reactions {citizens.Count(c => c.ai.reactionIndicatorShown)}, brass {Toolbox.Instance.brassEjected}, "
                    + $"locked doors {citizens.Select(c => c.ai.doorCheckDoor).Distinct().Count(d => d.isLocked)}, routine goals {citizens.Count(c => c.routineGoalsGenerated)}");
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is NullReferenceException || e is System.Collections.Generic.KeyNotFoundException)
    {
        // Bad input is reported and the loop goes on to the next line. This covers a missing word,
        // a number or key that does not parse, or an absent object.
        Console.WriteLine($"cannot do '{line}': {e.Message}");
    }
}
