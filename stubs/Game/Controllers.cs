// Stand-in for the game's controllers: murders and cases, side jobs, gameplay, statuses, interface,
// toolbox and camera, each a singleton with a static Instance, and Game.Open, which creates them as
// the game does when it reaches its main menu. Each patched method leaves a mark that shows it ran.
using System.Runtime.CompilerServices;
using UnityEngine;

public class MurderController
{
    public static MurderController Instance;

    public MurderPreset murderPreset;
    public bool procGenKillerLoop = true;
    public Il2CppSystem.Collections.Generic.List<Murder> activeMurders = new Il2CppSystem.Collections.Generic.List<Murder>();
    public Il2CppSystem.Collections.Generic.List<Murder> inactiveMurders = new Il2CppSystem.Collections.Generic.List<Murder>();
    public int victimDiscoveries;
    public int activeCaseAssignments;

    public void SetProcGenKillerLoop(bool val) => procGenKillerLoop = val;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVictimDiscovery() => victimDiscoveries++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignActiveCase() => activeCaseAssignments++;

    public class Murder
    {
        public Human victim;
        public int victimID;
        public Human murderer;
        public int murdererID;
        public Interactable weapon;
        public string weaponStr;
        public int weaponID;
        public InteractablePreset weaponPreset;
        public NewAddress location;

        public Murder(Human newMurderer, Human newVictim, MurderPreset newPreset, MurderMO newMO, Human accomplice)
        {
            murderer = newMurderer;
            victim = newVictim;
        }
    }
}

public class MurderPreset : ScriptableObject { }

public class MurderMO { }

public class SideJob { }

public class SideJobController
{
    public static SideJobController Instance;

    public bool enableJobs = true;
    public Il2CppSystem.Collections.Generic.Dictionary<int, SideJob> allJobsDictionary = new Il2CppSystem.Collections.Generic.Dictionary<int, SideJob>();
}

public class Case
{
    public bool isActive = true;
    public int objectives = 1;

    public void ClearAllObjectives() => objectives = 0;
}

public class CasePanelController
{
    public static CasePanelController Instance;

    public Il2CppSystem.Collections.Generic.List<Case> activeCases = new Il2CppSystem.Collections.Generic.List<Case>();
    public Il2CppSystem.Collections.Generic.List<Case> archivedCases = new Il2CppSystem.Collections.Generic.List<Case>();
    public Case activeCase;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveCase(Case newCase) => activeCase = newCase;

    /// <summary>The stand-in's case panel draws nothing to refresh.</summary>
    public void UpdateCaseControls() { }
}

public class GameplayController
{
    public static GameplayController Instance;

    public Il2CppSystem.Collections.Generic.List<NewGameLocation> crimeScenes = new Il2CppSystem.Collections.Generic.List<NewGameLocation>();
    public Il2CppSystem.Collections.Generic.List<NewGameLocation> crimeSceneCleanups = new Il2CppSystem.Collections.Generic.List<NewGameLocation>();

    /// <summary>Opens a murder case.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewMurderCaseNotify() => CasePanelController.Instance.activeCases.Add(new Case());
}

public class StatusPreset : ScriptableObject { }

public class StatusController
{
    public static StatusController Instance;

    public Il2CppSystem.Collections.Generic.List<StatusPreset> activeStatuses = new Il2CppSystem.Collections.Generic.List<StatusPreset>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pursued() => activeStatuses.Add(new StatusPreset { name = "Pursued" });

    public void RemoveAllCounts(StatusPreset status) => activeStatuses.Remove(status);
}

public class InterfaceController
{
    public static InterfaceController Instance;

    public int murderCaseDisplays;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NewMurderCaseDisplay() => murderCaseDisplays++;
}

public class Toolbox
{
    public static Toolbox Instance;

    public Il2CppSystem.Collections.Generic.List<InteractablePreset> allWeapons = new Il2CppSystem.Collections.Generic.List<InteractablePreset>();
    public int brassEjected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Actor shooter, ref bool ejectBrass, ref bool forcePhysicsEjectBrass)
    {
        if (ejectBrass || forcePhysicsEjectBrass)
        {
            brassEjected++;
        }
    }
}

public class CameraController
{
    public static CameraController Instance;

    public Camera cam;
}

public static class Game
{
    /// <summary>
    /// The game reaching its main menu: every controller exists, the main camera too, the toolbox
    /// holds its weapons (one disabled), and there is no city yet.
    /// </summary>
    public static void Open()
    {
        RestartSafeController.Instance = new RestartSafeController();
        CityConstructor.Instance = new GameObject("CityConstructor").AddComponent<CityConstructor>();
        MainMenuController.Instance = new MainMenuController();
        SideJobController.Instance = new SideJobController();
        CasePanelController.Instance = new CasePanelController();
        GameplayController.Instance = new GameplayController();
        StatusController.Instance = new StatusController();
        InterfaceController.Instance = new InterfaceController();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        CameraController.Instance = new CameraController { cam = camera.AddComponent<Camera>() };
        new MurderWeaponPreset { name = "Dumbell" };
        MurderController.Instance = new MurderController { murderPreset = new MurderPreset() };
        Toolbox.Instance = new Toolbox();
        foreach (var name in new[] { "Baseball Bat", "Kitchen Knife", "Pistol", "Shotgun" })
        {
            var weapon = new MurderWeaponPreset { name = name, disabled = name == "Shotgun" };
            Toolbox.Instance.allWeapons.Add(new InteractablePreset { name = name, weapon = weapon });
        }
        CityData.Instance = null;
        Player.Instance = null;
    }
}
