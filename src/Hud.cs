/*
 * Builds the mod's overlay once in the constructor; after that the code only shows, hides, fills
 * or ticks it. The constructor lays out an info panel with a status line and a kill feed, HEAL and
 * RESPAWN buttons, a weapon menu and a scoreboard. Each button passes its click to
 * AnarchyBehaviour.Instance. The respawn button, the weapon menu and the scoreboard start hidden.
 * Tick must be called every frame with the frame time: it counts down the status line and drops
 * feed lines that have expired on the Hud's own clock. Every change to the feed list is followed
 * by RefreshFeed, which rebuilds the feed text from that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AnarchyMode;

/// <summary>
/// The anarchy overlay: one screen-space canvas above the game's own, kept across scene loads.
/// Positions are offsets from the centre of the screen, or of the panel an element sits in.
/// </summary>
internal sealed class Hud
{
    private readonly GameObject _root;
    /// <summary>
    /// Every Text made by AddText reads this font, so it must be set before the first AddText call
    /// in the constructor.
    /// </summary>
    private readonly Font _font;
    private readonly GameObject _info;
    private readonly Text _status;
    private readonly Text _feed;
    private readonly GameObject _heal;
    private readonly GameObject _respawn;
    private readonly GameObject _weaponMenu;
    private readonly Text _weaponLabel;
    private readonly GameObject _scoreboard;
    private readonly Text _scores;
    /// <summary>Newest first, each with the time on _feedClock at which it drops out.</summary>
    private readonly List<KeyValuePair<string, float>> _feedLines = new List<KeyValuePair<string, float>>();
    /// <summary>
    /// Sum of the dt values passed to Tick. Feed expiry times are measured on this clock, so the
    /// feed does not age while Tick is not called.
    /// </summary>
    private float _feedClock;
    /// <summary>
    /// Seconds left before the status clears. At zero or less there is no countdown, so a text set
    /// with 0 seconds stays until the next SetStatus.
    /// </summary>
    private float _statusTimer;

    internal bool IsAlive => _root != null;

    internal Hud()
    {
        _root = new GameObject("AnarchyHud");
        // Kept across scene loads, so loading a city or returning to the menu does not remove the
        // overlay.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        var canvas = _root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorted above the game's own canvases.
        canvas.sortingOrder = 1000;
        _font = Font.CreateDynamicFontFromOSFont("Arial", 18);

        // A zero-size panel with no background, only a parent. SetHudVisible can then show or hide
        // the status and the feed together, both placed from the screen centre.
        _info = AddPanel(_root, "Info", 0f, 0f, 0f, 0f, false);
        _status = AddText(_info, "Status", 0f, 420f, 1400f, 50f, 30, TextAnchor.MiddleCenter);
        // The feed sits 700 px right of centre and 250 px up, and its lines run down from the top
        // right.
        _feed = AddText(_info, "KillFeed", 700f, 250f, 480f, 400f, 18, TextAnchor.UpperRight);

        // AnarchyBehaviour.Instance is read when the button is clicked, not when it is built.
        _heal = AddButton(_root, "HEAL", -840f, -480f, () => AnarchyBehaviour.Instance.HealPlayer());
        _respawn = AddButton(_root, "RESPAWN", 0f, -420f, () => AnarchyBehaviour.Instance.RespawnPlayer());

        // The children's offsets are from the panel's centre: "<" at -270, ">" at 270, the label
        // between them, and GIVE 35 px below.
        _weaponMenu = AddPanel(_root, "WeaponMenu", 0f, -300f, 720f, 130f, true);
        AddButton(_weaponMenu, "<", -270f, 25f, () => AnarchyBehaviour.Instance.CycleWeapon(-1));
        _weaponLabel = AddText(_weaponMenu, "Weapon", 0f, 25f, 360f, 44f, 22, TextAnchor.MiddleCenter);
        AddButton(_weaponMenu, ">", 270f, 25f, () => AnarchyBehaviour.Instance.CycleWeapon(1));
        AddButton(_weaponMenu, "GIVE", 0f, -35f, () => AnarchyBehaviour.Instance.GiveSelectedWeapon());

        _scoreboard = AddPanel(_root, "Scoreboard", 0f, 40f, 640f, 600f, true);
        _scores = AddText(_scoreboard, "Scores", 0f, 30f, 600f, 520f, 20, TextAnchor.UpperLeft);
        AddButton(_scoreboard, "CLOSE", 0f, -260f, () => AnarchyBehaviour.Instance.DismissScoreboard());

        // Only the info panel and the heal button show at first; the others wait for their Set
        // calls.
        SetRespawnVisible(false);
        SetWeaponMenuVisible(false);
        HideScoreboard();
    }

    internal void SetVisible(bool visible)
    {
        _root.SetActive(visible);
    }

    /// <summary>The info panel: the status line and the kill feed.</summary>
    internal void SetHudVisible(bool visible)
    {
        _info.SetActive(visible);
    }

    /// <summary>Shows the text for that many seconds; an empty text clears the line at once.</summary>
    internal void SetStatus(string text, float seconds)
    {
        _status.text = text ?? "";
        _statusTimer = seconds;
    }

    internal void Tick(float dt)
    {
        // Example: SetStatus("x", 2) then Tick(1.5) leaves 0.5. The next Tick(1) takes it to -0.5
        // and clears the text, and later ticks skip this block.
        if (_statusTimer > 0f)
        {
            _statusTimer -= dt;
            if (_statusTimer <= 0f)
            {
                _status.text = "";
            }
        }

        _feedClock += dt;
        // A line added at clock 10 with KillFeedSeconds 5 expires at 15. It goes on the first Tick
        // that brings the clock to 15 or past. The text is rebuilt only when a line was removed.
        if (_feedLines.RemoveAll(line => line.Value <= _feedClock) > 0)
        {
            RefreshFeed();
        }
    }

    /// <summary>Adds a line on top of the kill feed for ModConfig.KillFeedSeconds.</summary>
    internal void AddFeedLine(string text)
    {
        // Inserted at index 0 so the newest line is on top. Its expiry is fixed here, so a later
        // change to KillFeedSeconds affects only new lines.
        _feedLines.Insert(0, new KeyValuePair<string, float>(text, _feedClock + ModConfig.KillFeedSeconds.Value));
        RefreshFeed();
    }

    internal void ClearFeed()
    {
        _feedLines.Clear();
        RefreshFeed();
    }

    internal void SetHealVisible(bool visible)
    {
        _heal.SetActive(visible);
    }

    internal void SetRespawnVisible(bool visible)
    {
        _respawn.SetActive(visible);
    }

    internal void SetWeaponMenuVisible(bool visible)
    {
        _weaponMenu.SetActive(visible);
    }

    internal void SetWeaponLabel(string text)
    {
        _weaponLabel.text = text ?? "";
    }

    /// <summary>A line per entry, in the order given: rank, name and kills.</summary>
    internal void SetScoreboard(List<(string Name, int Kills)> scores)
    {
        var text = new StringBuilder("SCOREBOARD");
        // Ranks count from 1 in list order. An empty list leaves only the heading, and the panel
        // is shown either way.
        for (var i = 0; i < scores.Count; i++)
        {
            text.Append('\n').Append(i + 1).Append(". ").Append(scores[i].Name).Append(" - ").Append(scores[i].Kills).Append(" kills");
        }
        _scores.text = text.ToString();
        _scoreboard.SetActive(true);
    }

    internal void HideScoreboard()
    {
        _scoreboard.SetActive(false);
    }

    private void RefreshFeed()
    {
        // Joined in list order, newest on top. An empty list empties the text.
        _feed.text = string.Join("\n", _feedLines.Select(line => line.Key));
    }

    private static RectTransform AddRect(GameObject parent, string name, float x, float y, float width, float height)
    {
        var go = new GameObject(name);
        // With worldPositionStays false, the rect keeps its local values relative to the parent
        // and is not moved to hold a world position.
        go.transform.SetParent(parent.transform, false);
        var rect = go.AddComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private static GameObject AddPanel(GameObject parent, string name, float x, float y, float width, float height, bool background)
    {
        var go = AddRect(parent, name, x, y, width, height).gameObject;
        if (background)
        {
            // Black at 70% opacity. For a button, this image is also the surface that takes the
            // clicks.
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);
        }
        return go;
    }

    private Text AddText(GameObject parent, string name, float x, float y, float width, float height, int size, TextAnchor alignment)
    {
        var text = AddRect(parent, name, x, y, width, height).gameObject.AddComponent<Text>();
        text.font = _font;
        text.fontSize = size;
        text.alignment = alignment;
        text.color = Color.white;
        return text;
    }

    /// <summary>A dark button of 150x44 with its label as a child text; a click calls onClick.</summary>
    private GameObject AddButton(GameObject parent, string label, float x, float y, Action onClick)
    {
        var go = AddPanel(parent, label, x, y, 150f, 44f, true);
        // Wrapped in a UnityAction, the delegate type that AddListener takes.
        go.AddComponent<Button>().onClick.AddListener((UnityAction)(() => onClick()));
        // The label fills the button and is its child. This is how the host's screen command tells
        // a button's text from plain text.
        AddText(go, "Label", 0f, 0f, 150f, 44f, 20, TextAnchor.MiddleCenter).text = label;
        return go;
    }
}
