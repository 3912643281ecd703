// Stand-in for the game's people and items: actors, citizens, the player, their AI, and the
// interactable objects and presets that weapons are made of. Plain fields; each method does the one
// thing its name says. Methods that the plug-in patches are not inlined, so a patch always holds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Actor : MonoBehaviour
{
    public bool isDead;
}

public class Human : Actor
{
    public int humanID;
    public bool isPlayer;
    public string firstName = "";
    public string surName = "";
    public string citizenName = "";
    public float currentHealth = 1f;
    public float maximumHealth = 1f;
    public NewAIController ai;
    public NewAddress home;
    public NewGameLocation currentGameLocation;
    public NewNode currentNode;
    public Il2CppSystem.Collections.Generic.List<Interactable> inventory = new Il2CppSystem.Collections.Generic.List<Interactable>();
    /// <summary>Set by Murder: who killed this human.</summary>
    public Death death;
    public bool routineGoalsGenerated;

    public string GetCitizenName() => citizenName;

    public void SetHealth(float amount) => currentHealth = amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RecieveDamage(float amount, Actor fromWho)
    {
        currentHealth = System.Math.Max(0f, currentHealth - amount);
    }

    /// <summary>The human dies; the body is discovered, a murder case opens and the place becomes a crime scene.</summary>
    public void Murder(Human killer, bool instant, MurderController.Murder murder, Interactable weapon, float delay)
    {
        isDead = true;
        death = new Death(killer);
        MurderController.Instance.OnVictimDiscovery();
        GameplayController.Instance.NewMurderCaseNotify();
        MurderController.Instance.AssignActiveCase();
        CasePanelController.Instance.SetActiveCase(new Case());
        InterfaceController.Instance.NewMurderCaseDisplay();
        currentGameLocation?.SetAsCrimeScene(true);
    }

    public bool TryGiveItem(Interactable item, Human giver, bool allowSwap, bool forceDrop)
    {
        inventory.Add(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateRoutineGoals() => routineGoalsGenerated = true;

    public class Death
    {
        private readonly Human _killer;

        public Death(Human killer) => _killer = killer;

        public Human GetKiller() => _killer;
    }
}

public class Citizen : Human
{
    /// <summary>The citizen reacts, and at zero health is knocked out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RecieveDamage(float amount, Actor fromWho)
    {
        base.RecieveDamage(amount, fromWho);
        ai.TriggerReactionIndicator();
        if (currentHealth <= 0f && !isDead)
        {
            ai.SetKO(true);
        }
    }
}

public class Player : Human
{
    public static Player Instance;

    public float nerve = 1f;
    public bool movementEnabled = true;
    public bool mouseLookEnabled = true;
    public float nourishment, hydration, alertness, energy, excitement, hygiene, bladder, breath, heat;
    public float drunk, sick, headache, wet, brokenLeg, bruised, blackEye, blackedOut, numb, poisoned, bleeding, starchAddiction, blinded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RecieveDamage(float amount, Actor fromWho)
    {
        base.RecieveDamage(amount, fromWho);
        if (currentHealth <= 0f && !isDead)
        {
            OnZeroHealthReached();
        }
    }

    /// <summary>The game's own handling: the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnZeroHealthReached() => isDead = true;

    public void ResetHealthToMaximum() => currentHealth = maximumHealth;
    public void ResetNerveToMaximum() => nerve = 1f;

    public void ResetNegativeStatuses(float amount)
    {
        drunk = sick = headache = wet = brokenLeg = bruised = blackEye = blackedOut = numb = poisoned = bleeding = blinded = 0f;
    }

    public void EnablePlayerMovement(bool val, bool updateCulling) => movementEnabled = val;
    public void EnablePlayerMouseLook(bool val, bool forceExternalUpdate) => mouseLookEnabled = val;

    /// <summary>Moves the player, and the main camera with it at eye height.</summary>
    public void SetPosition(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        CameraController.Instance.cam.transform.position = position + Vector3.up * 1.7f;
        CameraController.Instance.cam.transform.rotation = rotation;
    }
}

public class NewAIController : MonoBehaviour
{
    public const float BlowDamage = 0.5f;

    public Human human;
    public bool attackActive;
    public Actor attackTarget;
    public bool persuit;
    public Actor persuitTarget;
    public Interactable currentWeapon;
    public NewDoor doorCheckDoor;
    public bool ko;
    public bool stunned;
    public bool reactionIndicatorShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetKO(bool val) => ko = val;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStunned(bool val) => stunned = val;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReactionIndicator() => reactionIndicatorShown = true;

    public void SetPersue(Actor target, bool publicFauxPas, int escalation, bool setHighestSighting, float maxDistance)
    {
        persuit = true;
        persuitTarget = target;
        if (target == Player.Instance)
        {
            StatusController.Instance.Pursued();
        }
    }

    /// <summary>Lands one blow at once; with a weapon in hand it goes through the toolbox's Shoot.</summary>
    public void StartAttack(Actor target)
    {
        if (currentWeapon != null)
        {
            bool ejectBrass = true, forcePhysicsEjectBrass = false;
            Toolbox.Instance.Shoot(human, ref ejectBrass, ref forcePhysicsEjectBrass);
        }
        (target as Human)?.RecieveDamage(BlowDamage, human);
    }

    public void SetCurrentWeapon(Interactable weapon) => currentWeapon = weapon;

    /// <summary>The stand-in has no weapon model in hand and no weapon stats to refresh.</summary>
    public void UpdateCurrentWeapon() { }
    public void RecalculateWeaponStats() { }
}

public class Interactable : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
{
    private static int _nextId;

    public int id = ++_nextId;
    public string name;
    public InteractablePreset preset;
    public NewNode node;

    public Interactable(InteractablePreset preset)
    {
        this.preset = preset;
        name = preset.name;
    }

    public string GetName() => name;

    public Vector3 GetWorldPosition(bool useNode) => node != null ? node.position : Vector3.zero;

    public enum PassedVarType { none }
}

public class InteractablePreset : ScriptableObject
{
    public MurderWeaponPreset weapon;

    /// <summary>A new item of this preset in the player's inventory.</summary>
    public void SpawnIntoInventory() => Player.Instance.inventory.Add(new Interactable(this));

    public enum OwnedPlacementRule { nonOwnedOnly, ownedOnly, prioritiseOwned, both }
}

public class MurderWeaponPreset : ScriptableObject
{
    public bool disabled;
}

public class RetailItemPreset : ScriptableObject { }
