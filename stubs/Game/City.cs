// Stand-in for the game's city: its data, the places in it, and the constructor that generates a
// small city of streets and locked homes with four citizens each. Same seed, same city.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CityData
{
    public static CityData Instance;

    public string seed;
    public string cityName;
    public Il2CppSystem.Collections.Generic.Dictionary<int, Human> citizenDictionary = new Il2CppSystem.Collections.Generic.Dictionary<int, Human>();
    public Il2CppSystem.Collections.Generic.List<Citizen> citizenDirectory = new Il2CppSystem.Collections.Generic.List<Citizen>();
    public Il2CppSystem.Collections.Generic.List<NewGameLocation> gameLocationDirectory = new Il2CppSystem.Collections.Generic.List<NewGameLocation>();
    public Il2CppSystem.Collections.Generic.List<Actor> visibleActors = new Il2CppSystem.Collections.Generic.List<Actor>();
}

public class RestartSafeController
{
    public static RestartSafeController Instance;

    public int cityX = 5;
    public int cityY = 5;
}

public class MainMenuController
{
    public static MainMenuController Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectGenNewCity() => CityConstructor.Instance.GenerateNewCity();
}

public class CityConstructor : MonoBehaviour
{
    private const float BlockSize = 60f;
    private static readonly string[] FirstNames = { "Ada", "Bruno", "Clara", "Dmitri", "Elena", "Felix", "Greta", "Hugo" };
    private static readonly string[] SurNames = { "Abbott", "Baker", "Castillo", "Dorsey", "Evans", "Fischer", "Grant", "Holm" };

    public static CityConstructor Instance;

    private readonly System.Random _seeds = new System.Random();
    private int _framesToStart;

    /// <summary>
    /// (cityX-2) x (cityY-2) blocks along +x and +z, each with a street whose anchor node is the
    /// block's corner, and a building with one home, its door locked, four citizens living there.
    /// The player stands in the first street with the main camera, facing +z. As generation takes
    /// frames in the game, the start event comes on the second frame after the city is in place.
    /// </summary>
    public void GenerateNewCity()
    {
        var seed = _seeds.Next(1, 1000000);
        var rng = new System.Random(seed);
        var city = new CityData { seed = seed.ToString(), cityName = "Stand-in City " + seed };
        var size = RestartSafeController.Instance;
        var player = Spawn<Player>(city, Vector3.zero, "Player", "");
        player.isPlayer = true;
        Player.Instance = player;
        player.SetPosition(Vector3.zero, Quaternion.identity);
        for (var bx = 0; bx < size.cityX - 2; bx++)
        {
            for (var bz = 0; bz < size.cityY - 2; bz++)
            {
                var corner = new Vector3(bx * BlockSize, 0f, bz * BlockSize);
                var street = new NewGameLocation { isOutside = true, anchorNode = new NewNode { position = corner } };
                var home = new NewAddress { building = new NewBuilding(), anchorNode = new NewNode { position = corner + new Vector3(0f, 0f, 20f) } };
                var door = new GameObject("Door").AddComponent<NewDoor>();
                door.isLocked = true;
                city.gameLocationDirectory.Add(street);
                city.gameLocationDirectory.Add(home);
                for (var i = 0; i < 4; i++)
                {
                    var citizen = Spawn<Citizen>(city, corner + new Vector3(3f * i, 0f, 12f), FirstNames[rng.Next(FirstNames.Length)], SurNames[rng.Next(SurNames.Length)]);
                    citizen.home = home;
                    citizen.currentGameLocation = home;
                    citizen.currentNode = new NewNode { position = citizen.transform.position };
                    citizen.ai = citizen.gameObject.AddComponent<NewAIController>();
                    citizen.ai.human = citizen;
                    citizen.ai.doorCheckDoor = door;
                    city.citizenDirectory.Add(citizen);
                    if (bx == 0 && bz == 0)
                    {
                        city.visibleActors.Add(citizen);
                    }
                }
            }
        }
        CityData.Instance = city;
        foreach (var citizen in city.citizenDirectory)
        {
            citizen.GenerateRoutineGoals();
        }
        _framesToStart = 2;
    }

    private void Update()
    {
        if (_framesToStart > 0 && --_framesToStart == 0)
        {
            TriggerStartEvent();
        }
    }

    private static T Spawn<T>(CityData city, Vector3 position, string firstName, string surName) where T : Human
    {
        var human = new GameObject((firstName + " " + surName).Trim()).AddComponent<T>();
        human.humanID = city.citizenDictionary.Count + 1;
        human.firstName = firstName;
        human.surName = surName;
        human.citizenName = human.name;
        human.transform.position = position;
        city.citizenDictionary.Add(human.humanID, human);
        return human;
    }

    /// <summary>The game's signal that the city is generated and play begins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerStartEvent() { }
}

public class NewNode
{
    public Vector3 position;
}

public class NewRoom { }

public class NewBuilding { }

public class FurnitureLocation { }

public class NewGameLocation
{
    public bool isOutside;
    public NewNode anchorNode;

    public NewAddress thisAsAddress => this as NewAddress;

    /// <summary>Makes an item of the preset at the given node, or else at the anchor node.</summary>
    public Interactable PlaceObject(InteractablePreset preset, Human owner, Human writer, Human receiver, ref FurnitureLocation placement,
        bool forceSecuritySettings, Interactable.PassedVarType passedVars, int passedObjectID, bool ignoreLimits, int ownerRule,
        InteractablePreset.OwnedPlacementRule ownedRule, int priority, RetailItemPreset retailItem, bool printDebug,
        Il2CppSystem.Collections.Generic.HashSet<NewRoom> rooms, string loadGuid, NewNode forcedNode, string seedInput, bool trackCount)
    {
        return new Interactable(preset) { node = forcedNode ?? anchorNode };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAsCrimeScene(bool val)
    {
        var scenes = GameplayController.Instance.crimeScenes;
        if (!val)
        {
            scenes.Remove(this);
        }
        else if (!scenes.Contains(this))
        {
            scenes.Add(this);
        }
    }
}

public class NewAddress : NewGameLocation
{
    public NewBuilding building;
}

public class NewDoor : MonoBehaviour
{
    public bool isLocked;
    public bool isOpen;

    public void SetLocked(bool val, Actor byWho, bool updateDoorState) => isLocked = val;

    /// <summary>Forces the door open.</summary>
    public void Barge(Actor byWho) => isOpen = true;
}
