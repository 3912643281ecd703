using System.Collections.Generic;
using System.Linq;

namespace AnarchyMode;

/// <summary>
/// Counts the living, reports each death once in the kill feed, and keeps the kills of each killer
/// by humanID for the scoreboard.
/// </summary>
internal sealed class DeathTracker
{
    private readonly HashSet<int> _dead = new HashSet<int>();
    private readonly Dictionary<int, (Human Killer, int Kills)> _kills = new Dictionary<int, (Human Killer, int Kills)>();

    internal int Alive { get; private set; }

    internal void Reset()
    {
        _dead.Clear();
        _kills.Clear();
        Alive = 0;
    }

    /// <summary>
    /// Walks every human of the city, the player too. On a city's first scan the dead are only
    /// remembered; after that each new death credits its killer, as the game recorded it, unless
    /// there is none or it is the victim itself.
    /// </summary>
    internal void Scan(CityData city, Hud hud, bool initial)
    {
        if (city?.citizenDictionary == null)
        {
            return;
        }

        var alive = 0;
        var it = city.citizenDictionary.GetEnumerator();
        while (it.MoveNext())
        {
            var human = it.Current.Value;
            if (human == null)
            {
                continue;
            }
            if (!human.isDead)
            {
                alive++;
                continue;
            }
            if (!_dead.Add(human.humanID) || initial)
            {
                continue;
            }

            var killer = human.death?.GetKiller();
            if (killer == null || killer.humanID == human.humanID)
            {
                hud?.AddFeedLine(WarDirector.Name(human) + " died");
                continue;
            }
            _kills[killer.humanID] = (killer, (_kills.TryGetValue(killer.humanID, out var known) ? known.Kills : 0) + 1);
            hud?.AddFeedLine(WarDirector.Name(killer) + " killed " + WarDirector.Name(human));
        }
        Alive = alive;
    }

    /// <summary>The killers with their kills, most first, at most count of them.</summary>
    internal List<(string Name, int Kills)> GetTopScores(int count)
    {
        return _kills.OrderByDescending(kv => kv.Value.Kills).Take(count).Select(kv => (WarDirector.Name(kv.Value.Killer), kv.Value.Kills)).ToList();
    }
}
