/*
 * Drives recurring aggression among citizens near the player. On each interval, Tick rebuilds a
 * list of living non-player humans within the scan radius. For each one that is idle and past its
 * cooldown, it picks a target, tries to arm it with a street weapon from the attached
 * WeaponSpawner, and starts a pursuit and attack. Bravery, next-attack times and locked-door plans
 * stay in dictionaries between ticks, while the human list is rebuilt every time. Initialize must
 * run before Tick because it creates the random generator the helpers use; AttachWeapons is
 * optional.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace AnarchyMode;

internal sealed class WarDirector
{
    /// <summary>
    /// Rebuilt from scratch by CollectHumans on every tick; _humanIds keeps it free of duplicate
    /// humanIDs.
    /// </summary>
    private readonly List<Human> _humans = new List<Human>();
    /// <summary>
    /// Bravery per humanID, computed once from the seed and humanID, so the same pair always yields
    /// the same value.
    /// </summary>
    private readonly Dictionary<int, float> _bravery = new Dictionary<int, float>();
    /// <summary>
    /// Time.time at or after which a humanID may start another attack; NextAttackAt fills a missing
    /// entry with a staggered first delay.
    /// </summary>
    private readonly Dictionary<int, float> _nextAttack = new Dictionary<int, float>();
    /// <summary>
    /// Pending forced unlocks for locked doors, keyed by door instance ID.
    /// </summary>
    private readonly Dictionary<int, DoorPlan> _doorPlans = new Dictionary<int, DoorPlan>();
    private readonly HashSet<int> _humanIds = new HashSet<int>();
    private System.Random _rng;
    private string _seed;
    private float _timer;
    private int _scanCounter;
    private int _attackErrors;
    private WeaponSpawner _weapons;

    internal void Initialize(string seed)
    {
        // A null seed falls back to a fixed string so the generator and bravery hashes still get
        // input.
        _seed = seed ?? "anarchy";
        // The "|war" suffix gives this generator a different stream from the weapon spawner's,
        // which uses the same seed with another suffix.
        _rng = new System.Random(StableHash(_seed + "|war"));
        _bravery.Clear();
        _nextAttack.Clear();
        _doorPlans.Clear();
        _humans.Clear();
        _humanIds.Clear();
        // The first aggression pass happens about one second after initialization.
        _timer = 1f;
        _scanCounter = 0;
        _attackErrors = 0;
    }

    internal void AttachWeapons(WeaponSpawner weapons)
    {
        _weapons = weapons;
    }

    internal void Tick(float dt)
    {
        _timer -= dt;
        if (_timer > 0f)
            return;
        // Floored at 0.2 seconds so a zero or negative setting cannot make the scan run every
        // frame.
        _timer = Math.Max(0.2f, ModConfig.AggressionInterval.Value);

        var city = CityData.Instance;
        var player = Player.Instance;
        if (city == null || player == null)
            return;

        CollectHumans(city, player);
        if (_humans.Count == 0)
            return;

        var now = Time.time;
        int started = 0;
        // At least one attack per tick, even if the setting is zero or negative.
        int maxPerTick = Math.Max(1, ModConfig.MaxAttackersPerTick.Value);

        for (int i = 0; i < _humans.Count; i++)
        {
            if (started >= maxPerTick)
                break;

            var human = _humans[i];
            if (human == null || human.isDead)
                continue;

            var ai = human.ai;
            if (ai == null)
                continue;

            // Do not interrupt an active game attack.
            if (ai.attackActive && ai.attackTarget != null && !ai.attackTarget.isDead)
                continue;
            // Citizens already chasing a living target are also left alone.
            if (ai.persuit && ai.persuitTarget != null && !ai.persuitTarget.isDead)
                continue;
            // A citizen seen for the first time gets its first attack scheduled 2 to 14 seconds
            // out, so it never attacks on that tick.
            if (now < NextAttackAt(human))
                continue;

            var target = ChooseTarget(human, player);
            if (target == null)
                continue;

            // Arming comes before the weapon check, so an unarmed citizen within 30 units of a
            // street weapon can attack on this same tick; citizens still unarmed are skipped.
            TryArm(human, ai);

            if (ai.currentWeapon != null)
            {
                // Pursuit range is at least 500 whatever AttackRadius says; if this throws, the
                // attack is still tried. Both catches share one counter, so only five warnings are
                // logged until Initialize resets it.
                try { ai.SetPersue(target, false, 2, true, Math.Max(ModConfig.AttackRadius.Value, 500f)); }
                catch (Exception ex) { if (_attackErrors++ < 5) Plugin.Logger.LogWarning("SetPersue: " + ex); }
                try
                {
                    ai.StartAttack(target);
                    // The cooldown only starts after a successful StartAttack; a failure instead
                    // retries after 3 seconds.
                    _nextAttack[human.humanID] = now + Cooldown(human);
                    started++;
                }
                catch (Exception ex) { if (_attackErrors++ < 5) Plugin.Logger.LogWarning("StartAttack: " + ex); _nextAttack[human.humanID] = now + 3f; }
            }
        }

        // Door handling runs only on ticks that collected at least one human.
        UpdateDoors(now);
    }

    /// <summary>
    /// Reads the citizen dictionary first, then the visible actors, stopping each pass at 5000
    /// humans. An exception ends the scan but keeps whatever was collected so far.
    /// </summary>
    private void CollectHumans(CityData city, Player player)
    {
        _humans.Clear();
        _humanIds.Clear();
        _scanCounter++;

        // The citizen dictionary holds the spawned citizens; visible actors add anyone else near the player.
        try
        {
            if (city.citizenDictionary != null)
            {
                var it = city.citizenDictionary.GetEnumerator();
                while (it.MoveNext())
                {
                    AddHuman(it.Current.Value, player);
                    if (_humans.Count >= 5000)
                        break;
                }
            }

            if (city.visibleActors != null)
            {
                var it = city.visibleActors.GetEnumerator();
                while (it.MoveNext())
                {
                    AddHuman(it.Current, player);
                    if (_humans.Count >= 5000)
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogWarning("CollectHumans: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps only living non-player Human instances within ScanRadius of the player; an exception
    /// while reading them drops the actor. The HashSet check rejects a human already added from the
    /// other source.
    /// </summary>
    private void AddHuman(Actor actor, Player player)
    {
        if (actor == null)
            return;
        var human = actor.TryCast<Human>();
        if (human == null)
            return;
        try
        {
            if (human.isPlayer || human.isDead || human.transform == null)
                return;
            if (Vector3.Distance(human.transform.position, player.transform.position) > ModConfig.ScanRadius.Value)
                return;
        }
        catch { return; }
        if (_humanIds.Add(human.humanID))
            _humans.Add(human);
    }

    /// <summary>
    /// First rolls to pick the player if in range: the chance is 0.18 plus a quarter of bravery, so
    /// bravery 0.5 gives 0.305. Otherwise it picks the nearest other collected human and falls back
    /// to the player. Returns null when no one qualifies.
    /// </summary>
    private Actor ChooseTarget(Human attacker, Player player)
    {
        var aPos = attacker.transform.position;
        float bravery = Bravery(attacker);
        float radius = Math.Max(ModConfig.AttackRadius.Value, 120f);

        float playerDist = Vector3.Distance(aPos, player.transform.position);
        if (!player.isDead && playerDist <= radius && _rng.NextDouble() < 0.18 + bravery * 0.25)
            return player;

        Actor best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < _humans.Count; i++)
        {
            var other = _humans[i];
            if (other == null || other == attacker || other.isDead)
                continue;
            float d;
            try { d = Vector3.Distance(aPos, other.transform.position); }
            catch { continue; }
            // Same-building rivalries are more likely than random citywide attacks.
            float effective = d;
            // Someone 40 away in the same building scores 15 and beats a stranger at 20.
            if (SameBuilding(attacker, other)) effective -= 25f;
            if (effective < bestDist)
            {
                bestDist = effective;
                best = other;
            }
        }

        // If nobody else is near, an angry citizen may target the player when nearby.
        if (best == null && playerDist <= radius && !player.isDead)
            best = player;
        return best;
    }

    /// <summary>
    /// True only when both have a home and the homes report the same building; a missing home or
    /// any exception counts as different buildings.
    /// </summary>
    private static bool SameBuilding(Human a, Human b)
    {
        try
        {
            var ah = a.home;
            var bh = b.home;
            if (ah == null || bh == null)
                return false;
            return ah.building == bh.building;
        }
        catch { return false; }
    }

    /// <summary>
    /// Acts only when a spawner is attached and the citizen is unarmed. TakeNearestWeapon removes
    /// what it returns, so each street weapon goes to at most one citizen.
    /// </summary>
    private void TryArm(Human human, NewAIController ai)
    {
        if (_weapons == null || ai.currentWeapon != null)
            return;
        try
        {
            var weapon = _weapons.TakeNearestWeapon(human.transform.position, 30f);
            if (weapon == null)
                return;
            ai.SetCurrentWeapon(weapon);
            ai.UpdateCurrentWeapon();
            ai.RecalculateWeaponStats();
            Plugin.Logger.LogInfo("Armed " + Name(human) + " with " + weapon.GetName());
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("TryArm: " + ex.Message); }
    }

    /// <summary>
    /// For each door a collected citizen's AI is checking, the first locked sighting schedules an
    /// unlock at DoorUnlockDelay plus 0 to 1 seconds. Once that time passes, the door is unlocked
    /// and barged by whoever is at it. A door found unlocked, or a failed attempt, drops the plan
    /// so a later sighting reschedules.
    /// </summary>
    private void UpdateDoors(float now)
    {
        for (int i = 0; i < _humans.Count; i++)
        {
            var human = _humans[i];
            var ai = human?.ai;
            if (ai == null)
                continue;
            var door = ai.doorCheckDoor;
            if (door == null)
                continue;
            int id = door.GetInstanceID();
            if (!door.isLocked)
            {
                _doorPlans.Remove(id);
                continue;
            }
            if (!_doorPlans.TryGetValue(id, out var plan))
            {
                _doorPlans[id] = new DoorPlan
                {
                    Door = door,
                    At = now + ModConfig.DoorUnlockDelay.Value + (float)_rng.NextDouble()
                };
                continue;
            }
            if (now < plan.At)
                continue;
            try
            {
                door.SetLocked(false, human, false);
                door.Barge(human);
                _doorPlans.Remove(id);
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("Door: " + ex.Message); _doorPlans.Remove(id); }
        }
    }

    /// <summary>
    /// Maps the low 16 bits of the hash onto min–max: with min 0.2, max 0.8 and low bits 32767, the
    /// result is 0.2 + 0.6 × 0.49999 ≈ 0.5.
    /// </summary>
    private float Bravery(Human human)
    {
        if (_bravery.TryGetValue(human.humanID, out var value))
            return value;
        float min = ModConfig.BraveryMin.Value;
        float max = ModConfig.BraveryMax.Value;
        int hash = StableHash(_seed + "|bravery|" + human.humanID);
        value = min + (max - min) * ((hash & 0xffff) / 65535f);
        _bravery[human.humanID] = value;
        return value;
    }

    private float NextAttackAt(Human human)
    {
        if (_nextAttack.TryGetValue(human.humanID, out var value))
            return value;
        // Stagger citizens so a scene explodes gradually instead of everyone hitting simultaneously.
        float delay = 2f + (float)_rng.NextDouble() * 12f;
        value = Time.time + delay;
        _nextAttack[human.humanID] = value;
        return value;
    }

    private float Cooldown(Human human)
    {
        float bravery = Bravery(human);
        // 4 + (1 − bravery) × 12 + a random 0 to 4 seconds, so bravery 0.5 waits 10 to 14 seconds
        // and braver citizens attack sooner.
        return 4f + (1f - bravery) * 12f + (float)_rng.NextDouble() * 4f;
    }

    /// <summary>
    /// Tries the citizen name getter, then citizenName, then first and last name joined, and
    /// finally a "Citizen #id" label when all are empty or throw.
    /// </summary>
    internal static string Name(Human human)
    {
        if (human == null)
            return "Unknown";
        try
        {
            string n = human.GetCitizenName();
            if (!string.IsNullOrEmpty(n))
                return n;
            n = human.citizenName;
            if (!string.IsNullOrEmpty(n))
                return n;
            n = (human.firstName + " " + human.surName).Trim();
            if (!string.IsNullOrEmpty(n))
                return n;
        }
        catch { }
        return "Citizen #" + human.humanID;
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 code units, masked to a non-negative int for use as a
    /// System.Random seed.
    /// </summary>
    internal static int StableHash(string text)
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

    private sealed class DoorPlan
    {
        internal NewDoor Door;
        internal float At;
    }
}
