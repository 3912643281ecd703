/*
 * Sets up weapon placement for a session. Begin gathers outdoor locations, enabled weapon presets
 * and non-player citizens. SpawnStreetWeapons and ArmNpcs then do their work in budgeted batches
 * over repeated calls until their Done flags are set. Street weapons go into a list that
 * TakeNearestWeapon hands out one at a time, and the preset list also backs the player preset
 * lookup and gift methods. Begin must run first, since it creates the generator and lists both
 * batch methods read; Finish marks both jobs done.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AnarchyMode;

internal sealed class WeaponSpawner
{
    /// <summary>
    /// Locations eligible for street weapons; every location when none is flagged outside.
    /// </summary>
    private readonly List<NewGameLocation> _outside = new List<NewGameLocation>();
    /// <summary>
    /// Distinct enabled weapon presets in first-seen order, indexed by GetPreset, PresetName and
    /// GivePresetToPlayer.
    /// </summary>
    private readonly List<InteractablePreset> _presets = new List<InteractablePreset>();
    private readonly List<Citizen> _citizens = new List<Citizen>();
    /// <summary>
    /// Placed street weapons not yet handed out by TakeNearestWeapon.
    /// </summary>
    private readonly List<Interactable> _streetWeapons = new List<Interactable>();

    private System.Random _rng;
    private int _streetSpawned;
    private int _streetTarget;
    private int _streetAttempts;
    /// <summary>
    /// Round-robin index into _presets for street spawns.
    /// </summary>
    private int _presetCursor;
    /// <summary>
    /// Moves forward only, so each citizen is considered at most once per Begin.
    /// </summary>
    private int _armCursor;
    private int _armTarget;
    private int _armed;

    internal bool StreetSpawnDone { get; private set; }
    internal bool ArmingDone { get; private set; }
    internal int SpawnedWeaponCount => _streetSpawned;
    internal int ArmedNpcCount => _armed;
    internal int PresetCount => _presets.Count;

    internal InteractablePreset GetPreset(int index)
    {
        // Any out-of-range index gives null, including every index when no presets were found.
        if (index < 0 || index >= _presets.Count)
            return null;
        return _presets[index];
    }

    internal string PresetName(int index)
    {
        var preset = GetPreset(index);
        if (preset == null)
            return "No weapons";
        string n = preset.name;
        if (!string.IsNullOrEmpty(n))
            return n;
        return "Weapon";
    }

    /// <summary>
    /// The player is only checked for null and death; the preset spawns into inventory without a
    /// player argument. An exception is logged and returned as false.
    /// </summary>
    internal bool GivePresetToPlayer(int index, Player player)
    {
        var preset = GetPreset(index);
        if (preset == null || player == null || player.isDead)
            return false;
        try
        {
            preset.SpawnIntoInventory();
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError("GivePresetToPlayer: " + ex);
            return false;
        }
    }

    internal void Begin(string seed)
    {
        _outside.Clear();
        _presets.Clear();
        _citizens.Clear();
        _streetWeapons.Clear();
        StreetSpawnDone = false;
        ArmingDone = false;
        _streetSpawned = 0;
        _streetAttempts = 0;
        _presetCursor = 0;
        // A negative configured count becomes zero, which marks street spawning done on its first
        // call.
        _streetTarget = Math.Max(0, ModConfig.StreetWeaponCount.Value);
        _armCursor = 0;
        _armed = 0;
        // The arming target is zero when arming is turned off.
        _armTarget = ModConfig.ArmNpcs.Value ? Math.Max(0, ModConfig.MaxNpcsToArm.Value) : 0;
        _rng = new System.Random(StableHash(seed + "|weapons"));

        try
        {
            var city = CityData.Instance;
            if (city == null)
            {
                StreetSpawnDone = true;
                ArmingDone = true;
                return;
            }

            if (city.gameLocationDirectory != null)
            {
                var it = city.gameLocationDirectory.GetEnumerator();
                while (it.MoveNext())
                {
                    var loc = it.Current;
                    if (loc == null)
                        continue;
                    if (loc.isOutside)
                        _outside.Add(loc);
                }

                // If no location is marked outside, use all locations as fallback.
                if (_outside.Count == 0)
                {
                    it = city.gameLocationDirectory.GetEnumerator();
                    while (it.MoveNext())
                        if (it.Current != null)
                            _outside.Add(it.Current);
                }
            }

            var tb = Toolbox.Instance;
            if (tb != null && tb.allWeapons != null)
            {
                var it = tb.allWeapons.GetEnumerator();
                while (it.MoveNext())
                    AddPreset(it.Current);
            }

            // Loaded/hidden presets can be missing from Toolbox, so also scan preset assets.
            try
            {
                // Both sources feed AddPreset, which filters and deduplicates, so a preset found
                // in both is listed once.
                var allPresets = Resources.FindObjectsOfTypeAll<InteractablePreset>();
                foreach (var preset in allPresets)
                    AddPreset(preset);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("Weapon preset scan: " + ex.Message); }

            if (city.citizenDirectory != null)
            {
                var it = city.citizenDirectory.GetEnumerator();
                while (it.MoveNext())
                {
                    var c = it.Current;
                    if (c != null && !c.isPlayer)
                        _citizens.Add(c);
                }
            }
        }
        catch (Exception ex) { Plugin.Logger.LogError("WeaponSpawner.Begin: " + ex); }

        // A job with nothing to work on is marked done at once, including when an exception cut
        // collection short.
        if (_outside.Count == 0 || _presets.Count == 0)
            StreetSpawnDone = true;
        if (!ModConfig.ArmNpcs.Value || _citizens.Count == 0 || _presets.Count == 0)
            ArmingDone = true;

        Plugin.Logger.LogInfo("WeaponSpawner: outside=" + _outside.Count + ", presets=" + _presets.Count + ", citizens=" + _citizens.Count);
    }

    private void AddPreset(InteractablePreset preset)
    {
        // Accepts only presets whose weapon definition exists and is enabled.
        if (preset == null || preset.weapon == null || preset.weapon.disabled)
            return;
        if (!_presets.Contains(preset))
            _presets.Add(preset);
    }

    /// <summary>
    /// Each call runs up to budget attempts, cycling presets and picking random locations. Attempts
    /// are capped at five times the target: with a target of 20, spawning stops after 100 attempts
    /// even if fewer weapons were placed. Skipped anchorless locations and failed placements still
    /// use up an attempt.
    /// </summary>
    internal void SpawnStreetWeapons(int budget)
    {
        if (StreetSpawnDone)
            return;
        if (_outside.Count == 0 || _presets.Count == 0)
        {
            StreetSpawnDone = true;
            return;
        }
        try
        {
            for (int i = 0; i < budget && _streetSpawned < _streetTarget; i++)
            {
                _streetAttempts++;
                if (_streetAttempts > _streetTarget * 5)
                {
                    StreetSpawnDone = true;
                    break;
                }
                var loc = _outside[_rng.Next(_outside.Count)];
                // The preset cursor advances even when the location is then skipped.
                var preset = _presets[_presetCursor++ % _presets.Count];
                if (loc.anchorNode == null)
                    continue;
                FurnitureLocation result = default(FurnitureLocation);
                var weapon = loc.PlaceObject(preset, null, null, null, ref result, false, default(Interactable.PassedVarType), -1, true, 0, default(InteractablePreset.OwnedPlacementRule), 0, null, false, null, null, null, "", true);
                if (weapon != null)
                {
                    _streetWeapons.Add(weapon);
                    _streetSpawned++;
                }
            }
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("SpawnStreetWeapons: " + ex.Message); }
        // Checked again after the loop so the flag is also set when an exception ended the batch.
        if (_streetSpawned >= _streetTarget || _streetAttempts > _streetTarget * 5)
            StreetSpawnDone = true;
    }

    /// <summary>
    /// Budget counts citizens examined, not weapons given. When ArmChance is below 1, each citizen
    /// rolls against it, so at 0.3 about seven in ten are passed over. Stops when the list is
    /// exhausted or the target is reached.
    /// </summary>
    internal void ArmNpcs(int budget)
    {
        if (ArmingDone)
            return;
        if (_citizens.Count == 0 || _presets.Count == 0)
        {
            ArmingDone = true;
            return;
        }

        int processed = 0;
        while (processed < budget && _armCursor < _citizens.Count && _armed < _armTarget)
        {
            var citizen = _citizens[_armCursor++];
            processed++;
            try
            {
                if (citizen == null || citizen.isDead || citizen.isPlayer)
                    continue;
                if (ModConfig.ArmChance.Value < 1f && _rng.NextDouble() > ModConfig.ArmChance.Value)
                    continue;

                // Placement uses the citizen's current location and node, falling back to home and
                // its anchor node.
                NewGameLocation location = citizen.currentGameLocation;
                if (location == null)
                    location = citizen.home;
                if (location == null)
                    continue;

                NewNode node = citizen.currentNode;
                if (node == null)
                    node = location.anchorNode;
                if (node == null)
                    continue;

                var preset = _presets[_rng.Next(_presets.Count)];
                FurnitureLocation result = default(FurnitureLocation);
                var weapon = location.PlaceObject(preset, citizen, null, null, ref result, false, default(Interactable.PassedVarType), -1, true, 0, default(InteractablePreset.OwnedPlacementRule), 0, null, false, null, null, node, "", true);
                if (weapon == null)
                    continue;

                bool held = false;
                // Handing the item over is tried first; if that fails, the weapon is set directly
                // on the AI.
                try { held = citizen.TryGiveItem(weapon, null, true, false); }
                catch { }
                if (!held && citizen.ai != null)
                {
                    try
                    {
                        citizen.ai.SetCurrentWeapon(weapon);
                        citizen.ai.RecalculateWeaponStats();
                        held = true;
                    }
                    catch { }
                }

                // Makes sure the weapon is current and stats are refreshed; the citizen counts as
                // armed even if this refresh throws.
                if (held)
                {
                    try
                    {
                        if (citizen.ai != null)
                        {
                            if (citizen.ai.currentWeapon == null)
                                citizen.ai.SetCurrentWeapon(weapon);
                            citizen.ai.UpdateCurrentWeapon();
                            citizen.ai.RecalculateWeaponStats();
                        }
                    }
                    catch { }
                    _armed++;
                }
            }
            catch (Exception ex)
            {
                // _armCursor has already advanced, so warnings come only from the first four
                // citizens examined.
                if (_armCursor < 5)
                    Plugin.Logger.LogWarning("ArmNpcs: " + ex.Message);
            }
        }
        if (_armCursor >= _citizens.Count || _armed >= _armTarget)
            ArmingDone = true;
    }

    /// <summary>
    /// Both batch methods return at once after this.
    /// </summary>
    internal void Finish()
    {
        StreetSpawnDone = true;
        ArmingDone = true;
    }

    /// <summary>
    /// Finds the closest listed weapon strictly within maxDistance by world position and removes
    /// it, so no weapon is returned twice. Null entries are skipped but stay in the list; returns
    /// null when none is close enough.
    /// </summary>
    internal Interactable TakeNearestWeapon(Vector3 position, float maxDistance)
    {
        Interactable best = null;
        float bestDist = maxDistance;
        int bestIndex = -1;
        for (int i = 0; i < _streetWeapons.Count; i++)
        {
            var weapon = _streetWeapons[i];
            if (weapon == null)
                continue;
            float d = Vector3.Distance(position, weapon.GetWorldPosition(true));
            if (d < bestDist)
            {
                bestDist = d;
                best = weapon;
                bestIndex = i;
            }
        }
        if (bestIndex >= 0)
            _streetWeapons.RemoveAt(bestIndex);
        return best;
    }

    /// <summary>
    /// Same FNV-1a hash as WarDirector.StableHash, so a given string gives the same value in both.
    /// </summary>
    private static int StableHash(string text)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (text == null)
                return (int)hash;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619u;
            }
            return (int)(hash & 0x7fffffff);
        }
    }
}
