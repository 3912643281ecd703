/*
 * Runs a game mode that takes over each newly generated city. It waits for both the generation
 * callback and a usable city, then resets its per-city state and runs a staged setup over several
 * frames: street weapons, optional NPC arming, then a finishing scan. After setup, each frame
 * handles hotkeys, ticks the war director, scans deaths, and updates the scoreboard, spectator and
 * HUD. Missions, side jobs and cases are turned off at city start, and investigations are cleared
 * again about once a second. RecordDamage feeds a per-victim attacker record that KillKnockedOut
 * reads to credit the killer.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace AnarchyMode;

/// <summary>
/// Update advances a single state machine (generation complete, city ready, initialized), and
/// external callers reach it through Instance.
/// </summary>
public class AnarchyBehaviour : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it holds whichever instance woke last.
    /// </summary>
    internal static AnarchyBehaviour Instance { get; private set; }
    /// <summary>
    /// Read from config on every access, so turning the mode on or off takes effect on the next
    /// frame without a restart.
    /// </summary>
    internal bool Enabled => ModConfig.Enabled.Value;

    internal Hud Hud;
    internal SpectatorMode Spectator;
    private WarDirector _war;
    private DeathTracker _deaths;
    /// <summary>
    /// Keyed by humanID and written only by RecordDamage together with _lastAttackTime;
    /// KillKnockedOut reads both, and BeginCity clears both for each new city.
    /// </summary>
    private readonly Dictionary<int, Human> _lastAttacker = new Dictionary<int, Human>();
    private readonly Dictionary<int, float> _lastAttackTime = new Dictionary<int, float>();

    /// <summary>
    /// These three flags form the setup sequence: _generationComplete is set by the callback,
    /// _cityReady by BeginCity, and _initialized once StepInitialization reaches its last stage.
    /// </summary>
    private bool _cityReady;
    private bool _initialized;
    private bool _generationComplete;
    private string _seed;
    /// <summary>
    /// Setup stage, from 0 to 2, advanced by StepInitialization and reset to 0 by BeginCity.
    /// </summary>
    private int _initStage;
    private bool _autoStartTried;
    /// <summary>
    /// Accumulates unscaled time, so a paused or slowed game still reaches the auto-start delay.
    /// </summary>
    private float _autoStartTimer;
    private WeaponSpawner _weapons;
    /// <summary>
    /// Never reset after success, so the configured size is applied once per session and later
    /// config edits are not picked up.
    /// </summary>
    private bool _citySizeApplied;
    private int _weaponIndex;
    private bool _wallHack;
    private bool _weaponMenuOpen;
    /// <summary>
    /// Set only while a kill is in progress, so any call to KillKnockedOut made during that time
    /// returns at once.
    /// </summary>
    private bool _killingNpc;
    private bool _scoreboardDismissed;
    private bool _investigationWarned;
    /// <summary>
    /// Counts down from 1 second, which limits scoreboard refresh and investigation clearing to
    /// about once per second.
    /// </summary>
    private float _scoreboardTimer;

    public AnarchyBehaviour(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// All three helpers are created once and kept across cities, and the war director shares the
    /// same WeaponSpawner that does street spawns and arming.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _war = new WarDirector();
        _deaths = new DeathTracker();
        _weapons = new WeaponSpawner();
        _war.AttachWeapons(_weapons);
        Plugin.Logger.LogInfo("AnarchyBehaviour ready");
    }

    private void Update()
    {
        // When disabled nothing runs at all, so the HUD keeps whatever visibility it last had.
        if (!Enabled)
        {
            return;
        }

        try
        {
            if (ModConfig.AutoStartTestCity.Value)
            {
                TryAutoStartTestCity();
            }
            // The size only has an effect before a city exists; ApplyCitySize stops by itself
            // after its first success.
            if (CityData.Instance == null)
            {
                ApplyCitySize();
            }

            var city = CityData.Instance;
            if (city == null)
            {
                // Cleared while no city exists, so the next city, even one of the same seed, waits
                // for its own completion callback and sets up again.
                _cityReady = false;
                _generationComplete = false;
                Hud?.SetVisible(false);
                return;
            }
            if (Player.Instance == null)
            {
                return;
            }

            // A different non-empty seed means another city replaced the current one without
            // passing through the null-city branch. All three flags are reset so that city waits
            // for its own completion callback before setup.
            if (_cityReady && !string.IsNullOrEmpty(city.seed) && city.seed != _seed)
            {
                _cityReady = false;
                _initialized = false;
                _generationComplete = false;
            }

            if (!_cityReady)
            {
                // Both conditions are required: the callback alone is not enough if the citizen or
                // location lists are still empty, and full lists alone are not enough without the
                // callback.
                if (!_generationComplete || !IsCityUsable(city))
                {
                    return;
                }
                BeginCity(city);
            }

            // Runs one setup stage per frame and returns, so controls, the war tick and the
            // scoreboard start only after setup is done.
            if (!_initialized)
            {
                StepInitialization();
                return;
            }

            var player = Player.Instance;
            HandleControls();
            _war.Tick(Time.deltaTime);
            _deaths.Scan(city, Hud, false);
            UpdateScoreboard(player);

            Spectator.Update(Time.deltaTime);
            Hud.Tick(Time.deltaTime);

            // Catches a death that did not go through OnPlayerZeroHealth and moves the player into
            // spectator mode.
            if (player != null && player.isDead && !Spectator.Active)
            {
                Spectator.Enter(player);
            }
        }
        catch (Exception e)
        {
            // Any failure skips the rest of this frame only; the next frame tries again from the
            // top.
            Plugin.Logger.LogError("Anarchy Update: " + e);
        }
    }

    /// <summary>
    /// Replaces the HUD when it is missing or no longer alive, and always builds a new
    /// SpectatorMode with it, so the spectator never keeps a reference to a discarded HUD.
    /// </summary>
    private void EnsureHud()
    {
        if (Hud == null || !Hud.IsAlive)
        {
            Hud = new Hud();
            Spectator = new SpectatorMode(Hud);
            return;
        }
        if (Spectator == null)
        {
            Spectator = new SpectatorMode(Hud);
        }
    }

    /// <summary>
    /// Values below 1 are clamped to 1, and 2 is added to each side: width 5 gives cityX 7, and
    /// width 0 becomes 1, which gives 3. The applied flag is set only on success, so a missing
    /// controller or an exception means another try on the next frame.
    /// </summary>
    internal void ApplyCitySize()
    {
        if (_citySizeApplied)
        {
            return;
        }
        try
        {
            var restartSafe = RestartSafeController.Instance;
            if (restartSafe == null)
            {
                return;
            }

            var width = Math.Max(1, ModConfig.CityWidth.Value);
            var height = Math.Max(1, ModConfig.CityHeight.Value);
            restartSafe.cityX = width + 2;
            restartSafe.cityY = height + 2;
            _citySizeApplied = true;
            Plugin.Logger.LogInfo($"City size set to {width}x{height} blocks");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("ApplyCitySize: " + e.Message);
        }
    }

    /// <summary>
    /// Waits 8 seconds of unscaled time from the first call, then checks only once. If the
    /// constructor is missing or a city already exists at that moment, it does not try again.
    /// </summary>
    private void TryAutoStartTestCity()
    {
        if (_autoStartTried)
        {
            return;
        }

        _autoStartTimer += Time.unscaledDeltaTime;
        if (_autoStartTimer < 8f)
        {
            return;
        }

        _autoStartTried = true;
        try
        {
            var ctor = CityConstructor.Instance;
            Plugin.Logger.LogInfo($"Auto-start check: constructor={ctor != null}, city={CityData.Instance != null}, player={Player.Instance != null}");
            if (ctor != null && CityData.Instance == null)
            {
                Plugin.Logger.LogInfo("Auto-starting test city");
                ctor.GenerateNewCity();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError("Auto-start test city: " + e);
        }
    }

    /// <summary>
    /// The city counts as usable only when the player exists and both the citizen and location
    /// directories hold at least one entry.
    /// </summary>
    private static bool IsCityUsable(CityData city)
    {
        if (Player.Instance == null)
        {
            return false;
        }

        return city.citizenDictionary != null &&
               city.citizenDictionary.Count > 0 &&
               city.gameLocationDirectory != null &&
               city.gameLocationDirectory.Count > 0;
    }

    /// <summary>
    /// Resets all per-city state for a new city. The key is the seed, or the city name when the
    /// seed is empty. EnsureHud runs before Spectator.Cancel, because Spectator can still be null
    /// on the first city.
    /// </summary>
    private void BeginCity(CityData city)
    {
        _seed = string.IsNullOrEmpty(city.seed) ? city.cityName : city.seed;
        _cityReady = true;
        _initialized = false;
        _initStage = 0;
        // Deaths, war and weapon state are all reset with the same key, so they start fresh for
        // each city.
        _deaths.Reset();
        _war.Initialize(_seed);
        _weapons.Begin(_seed);
        EnsureHud();
        Spectator.Cancel();
        _weaponIndex = 0;
        _wallHack = false;
        _weaponMenuOpen = false;
        _scoreboardDismissed = false;
        _investigationWarned = false;
        _scoreboardTimer = 0f;
        _lastAttacker.Clear();
        _lastAttackTime.Clear();
        RefreshWeaponLabel();
        Hud.SetHealVisible(true);
        Hud.SetWeaponMenuVisible(false);
        Hud.HideScoreboard();
        DisableMissions();
        SuppressInvestigations();
        Hud.ClearFeed();
        Hud.SetVisible(true);
        Hud.SetHudVisible(ModConfig.ShowHud.Value);
        Hud.SetStatus("ANARCHY BEGINS", 6f);
        Hud.SetRespawnVisible(false);
        Plugin.Logger.LogInfo($"Anarchy city started: {_seed}, citizens={city.citizenDictionary.Count}");
    }

    /// <summary>
    /// Runs one stage per call. Stage 0 repeats SpawnStreetWeapons until StreetSpawnDone, and stage
    /// 1 repeats ArmNpcs until ArmingDone. Stage 2 finishes, does the initial death scan with true,
    /// and marks setup complete.
    /// </summary>
    private void StepInitialization()
    {
        try
        {
            if (_initStage == 0)
            {
                _weapons.SpawnStreetWeapons(12);
                if (!_weapons.StreetSpawnDone)
                {
                    return;
                }
                _initStage = 1;
            }
            else if (_initStage == 1)
            {
                if (ModConfig.ArmNpcs.Value)
                {
                    _weapons.ArmNpcs(24);
                }
                // With arming turned off, the stage moves to 2 in the same call without calling
                // ArmNpcs.
                if (!ModConfig.ArmNpcs.Value || _weapons.ArmingDone)
                {
                    _initStage = 2;
                }
            }
            else
            {
                _weapons.Finish();
                RefreshWeaponLabel();
                _deaths.Scan(CityData.Instance, Hud, true);
                _initialized = true;
                Hud.SetStatus("ANARCHY BEGINS", 6f);
                Plugin.Logger.LogInfo($"Anarchy init done: street weapons={_weapons.SpawnedWeaponCount}, armed NPCs={_weapons.ArmedNpcCount}");
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError("Anarchy init: " + e);
            // On failure setup is marked complete anyway, so the mode runs with whatever was
            // spawned instead of retrying a failing stage every frame.
            _initialized = true;
        }
    }

    /// <summary>
    /// Each controller is handled in its own try block, so a failure with murders does not stop
    /// side jobs or cases from being turned off.
    /// </summary>
    private static void DisableMissions()
    {
        try
        {
            var murders = MurderController.Instance;
            if (murders != null)
            {
                murders.SetProcGenKillerLoop(false);
                murders.activeMurders?.Clear();
                murders.inactiveMurders?.Clear();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Disable murders: " + e.Message);
        }

        try
        {
            var jobs = SideJobController.Instance;
            if (jobs != null)
            {
                jobs.enableJobs = false;
                jobs.allJobsDictionary?.Clear();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Disable side jobs: " + e.Message);
        }

        try
        {
            var cases = CasePanelController.Instance;
            if (cases != null)
            {
                if (cases.activeCases != null)
                {
                    foreach (var activeCase in cases.activeCases)
                    {
                        if (activeCase != null)
                        {
                            activeCase.ClearAllObjectives();
                            activeCase.isActive = false;
                        }
                    }
                    cases.activeCases.Clear();
                }
                cases.activeCase = null;
                cases.UpdateCaseControls();
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Disable detective cases: " + e.Message);
        }
    }

    /// <summary>
    /// Called by BeginCity and then by every scoreboard tick, so cases, murders and crime scenes
    /// that appear during play are cleared again about once a second.
    /// </summary>
    private void SuppressInvestigations()
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            var cases = CasePanelController.Instance;
            if (cases != null)
            {
                var active = cases.activeCases;
                if (active != null)
                {
                    for (var i = 0; i < active.Count; i++)
                    {
                        var activeCase = active[i];
                        if (activeCase != null)
                        {
                            // Each case is cleared in its own try block, so one failing case does
                            // not stop the others from being deactivated.
                            try
                            {
                                activeCase.ClearAllObjectives();
                                activeCase.isActive = false;
                            }
                            catch { }
                        }
                    }
                    if (active.Count > 0)
                    {
                        active.Clear();
                    }
                }

                cases.activeCase = null;
                cases.archivedCases?.Clear();
                cases.UpdateCaseControls();
            }
        }
        catch (Exception e)
        {
            WarnInvestigation("Disable case panel: " + e.Message);
        }

        try
        {
            var murders = MurderController.Instance;
            if (murders != null)
            {
                murders.activeMurders?.Clear();
                murders.inactiveMurders?.Clear();
            }
        }
        catch (Exception e)
        {
            WarnInvestigation("Disable murder cases: " + e.Message);
        }

        try
        {
            var gameplay = GameplayController.Instance;
            if (gameplay != null)
            {
                var scenes = gameplay.crimeScenes;
                if (scenes != null && scenes.Count > 0)
                {
                    // Scenes are copied first, so SetAsCrimeScene runs outside the enumeration of
                    // crimeScenes. The collection is then cleared in one step.
                    var toRemove = new List<NewGameLocation>();
                    foreach (var scene in scenes)
                    {
                        if (scene != null)
                        {
                            toRemove.Add(scene);
                        }
                    }
                    for (var i = 0; i < toRemove.Count; i++)
                    {
                        try
                        {
                            toRemove[i].SetAsCrimeScene(false);
                        }
                        catch { }
                    }
                    scenes.Clear();
                }
                gameplay.crimeSceneCleanups?.Clear();
            }
        }
        catch (Exception e)
        {
            WarnInvestigation("Clear crime scenes: " + e.Message);
        }
    }

    /// <summary>
    /// Logs only the first warning per city, because BeginCity resets the flag; otherwise a lasting
    /// failure would log about once a second.
    /// </summary>
    private void WarnInvestigation(string message)
    {
        if (_investigationWarned)
        {
            return;
        }
        _investigationWarned = true;
        Plugin.Logger.LogWarning(message);
    }

    /// <summary>
    /// EnsureHud is called here because this can be reached before BeginCity has created the HUD
    /// and spectator.
    /// </summary>
    internal void OnPlayerZeroHealth(Player player)
    {
        if (!Enabled || player == null)
        {
            return;
        }
        EnsureHud();
        Spectator.Enter(player);
    }

    /// <summary>
    /// Only records that generation has finished; Update does the setup once the player and the
    /// city data are present.
    /// </summary>
    internal void OnCityGenerationComplete()
    {
        _generationComplete = true;
        Plugin.Logger.LogInfo("City generation complete; waiting for player");
    }

    internal void RespawnPlayer()
    {
        Spectator.Respawn();
    }

    /// <summary>
    /// Key names are parsed on every frame, so config edits apply right away; an unparsable name
    /// falls back to the default key shown here.
    /// </summary>
    private void HandleControls()
    {
        var player = Player.Instance;
        if (player == null)
        {
            return;
        }

        if (Input.GetKeyDown(ParseKey(ModConfig.HealKey.Value, KeyCode.H)))
        {
            HealPlayer();
        }

        if (Input.GetKeyDown(ParseKey(ModConfig.FreeCamKey.Value, KeyCode.V)))
        {
            Spectator.ToggleFreeCam(player);
        }
        if (Input.GetKeyDown(ParseKey(ModConfig.WallHackKey.Value, KeyCode.F7)))
        {
            _wallHack = !_wallHack;
            Hud.SetStatus(_wallHack ? "WALLHACK ON" : "WALLHACK OFF", 2f);
        }
        if (Input.GetKeyDown(ParseKey(ModConfig.WeaponMenuKey.Value, KeyCode.B)))
        {
            _weaponMenuOpen = !_weaponMenuOpen;
            Hud.SetWeaponMenuVisible(_weaponMenuOpen);
            Hud.SetStatus(_weaponMenuOpen ? "WEAPON MENU" : "WEAPON MENU CLOSED", 1.5f);
        }
    }

    /// <summary>
    /// Restores health and nerve, then resets needs and conditions. Each group is wrapped
    /// separately, so one failing call does not skip the rest. Heat is set to the middle value 0.5,
    /// and excitement and bladder go to 0.
    /// </summary>
    internal void HealPlayer()
    {
        var player = Player.Instance;
        if (!Enabled || player == null || player.isDead)
        {
            return;
        }

        try
        {
            player.ResetHealthToMaximum();
            player.ResetNerveToMaximum();

            // Clear negative statuses and reset needs
            try { player.ResetNegativeStatuses(1f); } catch { }
            try
            {
                player.nourishment = 1f;
                player.hydration = 1f;
                player.alertness = 1f;
                player.energy = 1f;
                player.excitement = 0f;
                player.hygiene = 1f;
                player.bladder = 0f;
                player.breath = 1f;
                player.heat = 0.5f;
                player.drunk = 0f;
                player.sick = 0f;
                player.headache = 0f;
                player.wet = 0f;
                player.brokenLeg = 0f;
                player.bruised = 0f;
                player.blackEye = 0f;
                player.blackedOut = 0f;
                player.numb = 0f;
                player.poisoned = 0f;
                player.bleeding = 0f;
                player.starchAddiction = 0f;
                player.blinded = 0f;
            }
            catch { }

            // Remove all active status effects lingering on the player
            try
            {
                var sc = StatusController.Instance;
                var active = sc?.activeStatuses;
                if (active != null)
                {
                    // Statuses are copied first, so RemoveAllCounts is never called while
                    // activeStatuses is being enumerated.
                    var toRemove = new Il2CppSystem.Collections.Generic.List<StatusPreset>();
                    foreach (var status in active)
                    {
                        toRemove.Add(status);
                    }
                    foreach (var status in toRemove)
                    {
                        sc.RemoveAllCounts(status);
                    }
                }
            }
            catch { }

            Hud.SetStatus("FULLY HEALED", 3f);
            Plugin.Logger.LogInfo("Player fully healed");
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError("HealPlayer: " + e);
        }
    }

    /// <summary>
    /// Wraps in both directions. With 5 presets, index 0 and delta -1 give -1 % 5 = -1, which
    /// becomes 4; index 4 and delta +1 give 0. The correction is needed because C# % keeps the sign
    /// of the left operand.
    /// </summary>
    internal void CycleWeapon(int delta)
    {
        var count = _weapons?.PresetCount ?? 0;
        if (count <= 0)
        {
            Hud.SetStatus("NO WEAPONS AVAILABLE", 2f);
            return;
        }
        _weaponIndex = (_weaponIndex + delta) % count;
        if (_weaponIndex < 0)
        {
            _weaponIndex += count;
        }
        RefreshWeaponLabel();
    }

    internal void GiveSelectedWeapon()
    {
        var player = Player.Instance;
        if (_weapons == null || player == null)
        {
            return;
        }
        if (_weapons.GivePresetToPlayer(_weaponIndex, player))
        {
            Hud.SetStatus($"ADDED: {_weapons.PresetName(_weaponIndex)}", 3f);
        }
        else
        {
            Hud.SetStatus("COULD NOT ADD WEAPON", 2f);
        }
    }

    private void RefreshWeaponLabel()
    {
        Hud?.SetWeaponLabel(_weapons?.PresetName(_weaponIndex));
    }

    /// <summary>
    /// The scoreboard stays hidden until the show condition lapses, because UpdateScoreboard clears
    /// this flag at that point.
    /// </summary>
    internal void DismissScoreboard()
    {
        _scoreboardDismissed = true;
        Hud?.HideScoreboard();
    }

    /// <summary>
    /// Runs at most once per second. The board shows while the player is dead, spectating, or when
    /// at most one is alive; in that case it lists the top 50 scores unless it was dismissed.
    /// </summary>
    private void UpdateScoreboard(Player player)
    {
        _scoreboardTimer -= Time.deltaTime;
        if (_scoreboardTimer > 0f)
        {
            return;
        }
        _scoreboardTimer = 1f;

        SuppressInvestigations();

        if (player == null)
        {
            return;
        }

        var shouldShow = player.isDead || Spectator.Active || _deaths.Alive <= 1;
        if (!shouldShow)
        {
            _scoreboardDismissed = false;
            Hud.HideScoreboard();
            return;
        }

        if (_scoreboardDismissed)
        {
            return;
        }

        Hud.SetScoreboard(_deaths.GetTopScores(50));
    }

    private void OnGUI()
    {
        if (!_wallHack || !_initialized)
        {
            return;
        }

        // Draws from the spectator's camera when it has one and falls back to the main camera, so
        // the overlay follows free-cam and spectating.
        var camera = Spectator?.ActiveCamera ?? Camera.main;
        if (camera != null)
        {
            WallHack.Draw(camera);
        }
    }

    /// <summary>
    /// Matching ignores case, so "f7" and "F7" both give KeyCode.F7. Enum.TryParse also accepts
    /// numeric strings as raw enum values.
    /// </summary>
    private static KeyCode ParseKey(string value, KeyCode fallback)
    {
        return Enum.TryParse(value, true, out KeyCode key) ? key : fallback;
    }

    /// <summary>
    /// Keeps only the latest attacker per NPC victim and its time. Player victims, self-damage and
    /// attackers that do not cast to Human are ignored.
    /// </summary>
    internal void RecordDamage(Human victim, Actor fromWho)
    {
        if (!Enabled || victim == null || victim.isPlayer)
        {
            return;
        }
        try
        {
            Human attacker = null;
            if (fromWho != null)
            {
                attacker = fromWho.TryCast<Human>();
            }
            if (attacker == null || attacker.humanID == victim.humanID)
            {
                return;
            }
            _lastAttacker[victim.humanID] = attacker;
            _lastAttackTime[victim.humanID] = Time.time;
        }
        catch { }
    }

    /// <summary>
    /// Kills an NPC as a recorded murder. First it resolves the killer, then it requires the murder
    /// preset and a weapon; without either it returns and the NPC lives. It then builds the murder
    /// entry, zeroes health, and calls Murder only if the NPC is still alive.
    /// </summary>
    internal void KillKnockedOut(Human human)
    {
        if (!Enabled || human == null || _killingNpc)
        {
            return;
        }
        try
        {
            if (human.isPlayer || human.isDead)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        _killingNpc = true;
        try
        {
            Human attacker = null;
            try
            {
                // The attacker is credited only if the hit was at most 30 seconds ago: a hit at
                // 100s counts for a kill at 125s but not at 131s. The time is read by direct
                // index, which relies on RecordDamage writing both dictionaries together.
                if (_lastAttacker.TryGetValue(human.humanID, out var recorded)
                    && recorded != null
                    && recorded.humanID != human.humanID
                    && Time.time - _lastAttackTime[human.humanID] <= 30f)
                {
                    attacker = recorded;
                }
            }
            catch { }

            // Build a murder entry first, then call Human.Murder(...) with it,
            // so the murder passed along is never null.
            var murders = MurderController.Instance;
            if (murders == null || murders.murderPreset == null)
            {
                Plugin.Logger.LogWarning("KillKnockedOut missing MurderController preset for " + human.humanID);
                return;
            }

            var weaponInteractable = GetMurderWeapon(human, attacker);
            if (weaponInteractable == null)
            {
                Plugin.Logger.LogWarning("KillKnockedOut missing weapon for " + human.humanID);
                return;
            }

            // With no recent attacker, the victim is recorded as its own murderer.
            var murderer = attacker ?? human;
            var murder = new MurderController.Murder(
                human,
                human,
                murders.murderPreset,
                new MurderMO(),
                null);

            // The constructor gets the victim in both person arguments, so every identifying field
            // is set explicitly afterwards.
            murder.victim = human;
            murder.victimID = human.humanID;
            murder.murderer = murderer;
            murder.murdererID = murderer.humanID;
            murder.weapon = weaponInteractable;
            // An empty weapon name is recorded as "Blunt Object".
            murder.weaponStr = string.IsNullOrEmpty(weaponInteractable.name) ? "Blunt Object" : weaponInteractable.name;
            murder.weaponID = weaponInteractable.id;
            murder.weaponPreset = weaponInteractable.preset;

            try
            {
                // A weapon preset without a murder weapon is given the dumbbell preset loaded from
                // Resources.
                if (murder.weaponPreset != null && murder.weaponPreset.weapon == null)
                {
                    murder.weaponPreset.weapon = Resources.Load<MurderWeaponPreset>("data/weapons/bluntobjects/Dumbell");
                }
            }
            catch { }

            // Use the victim's current location.
            try
            {
                var loc = human.currentGameLocation;
                if (loc != null)
                {
                    // If the victim has no current location, the murder keeps whatever location
                    // the constructor set.
                    murder.location = loc.thisAsAddress;
                }
            }
            catch { }

            try
            {
                human.currentHealth = 0f;
                human.SetHealth(0f);
            }
            catch { }

            if (!human.isDead)
            {
                human.Murder(murderer, true, murder, weaponInteractable, 0f);
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("KillKnockedOut murder: " + e);
        }
        finally
        {
            // Cleared in finally so an exception during the kill does not block all later calls.
            _killingNpc = false;
        }

        // Report if the NPC is still alive.
        try
        {
            if (!human.isDead)
            {
                Plugin.Logger.LogWarning("KillKnockedOut failed for " + human.humanID);
            }
        }
        catch { }
    }

    /// <summary>
    /// Prefers a weapon in the victim's inventory, then the killer's, then a new Interactable built
    /// from the dumbbell preset. It returns null only if that last step throws, which makes
    /// KillKnockedOut give up.
    /// </summary>
    private static Interactable GetMurderWeapon(Human victim, Human killer)
    {
        // Prefer weapons the victim/killer actually carry.
        var weapon = FindInventoryWeapon(victim);
        if (weapon != null)
        {
            return weapon;
        }
        weapon = FindInventoryWeapon(killer);
        if (weapon != null)
        {
            return weapon;
        }
        try
        {
            var preset = new InteractablePreset { weapon = Resources.Load<MurderWeaponPreset>("data/weapons/bluntobjects/Dumbell") };
            return new Interactable(preset);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("KillKnockedOut weapon: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the first inventory item whose preset has a weapon. A null human, a null inventory,
    /// no match, or an error while reading the inventory all give null.
    /// </summary>
    private static Interactable FindInventoryWeapon(Human human)
    {
        if (human == null)
        {
            return null;
        }

        try
        {
            var inventory = human.inventory;
            if (inventory == null)
            {
                return null;
            }
            for (var i = 0; i < inventory.Count; i++)
            {
                var item = inventory[i];
                if (item == null)
                {
                    continue;
                }
                try
                {
                    if (item.preset != null && item.preset.weapon != null)
                    {
                        return item;
                    }
                }
                catch { }
            }
        }
        catch { }

        return null;
    }
}
