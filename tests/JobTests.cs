using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AnarchyMode.Tests;

public class JobTests
{
    public JobTests()
    {
        // xUnit builds a new JobTests for each test, so every test starts from the settings
        // Host.Reset lists, whatever the previous test changed.
        Host.Reset();
    }

    /// <summary>
    /// Checks what Load leaves behind, then that ShowHud hides the banner and that Enabled = false
    /// restores the game's own handling of damage, deaths and weapons.
    /// </summary>
    [Fact]
    public void LoadBindsConfigRegistersBehaviourAndPatches_DisabledLeavesTheGameAlone()
    {
        var config = File.ReadAllText(Host.ConfigPath);
        // StreetWeaponCount was not in the .cfg that Host stored, so this line shows that the
        // default and its description are written back into the file.
        Assert.Contains("## How many weapons to scatter on the streets when a city loads.\nStreetWeaponCount = 300", config);
        // Host stored WallHackKey = x, yet both the file and the bound value read F7, so that
        // stored value is not kept.
        Assert.Contains("WallHackKey = F7", config);
        Assert.Equal("F7", ModConfig.WallHackKey.Value);
        Assert.NotNull(AnarchyBehaviour.Instance);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));

        ModConfig.ShowHud.Value = false;
        Host.NewCity();
        Assert.False(Host.Shows("ANARCHY BEGINS"));

        ModConfig.Enabled.Value = false;
        var mark = Host.LogMark();
        var city = Host.NewCity();
        var victim = Host.Citizen(3);
        victim.RecieveDamage(1f, city.citizenDictionary[2]);
        Player.Instance.RecieveDamage(1f, victim);
        Host.Run(0.5f);
        Assert.DoesNotContain("Anarchy city started", Host.LogSince(mark));
        // With the mod off, one point of damage only knocks the citizen out, the player dies
        // outright, and citizen 2 stays unarmed.
        Assert.True(victim.ai.ko);
        Assert.False(victim.isDead);
        Assert.True(Player.Instance.isDead);
        Assert.Null(Host.Citizen(2).ai.currentWeapon);
    }

    [Fact]
    public void CitySizeReachesTheConstructorAsTwoMore_ZeroClampedToOne()
    {
        Assert.Equal(7, RestartSafeController.Instance.cityX);
        Assert.Equal(3, RestartSafeController.Instance.cityY);
        Assert.Contains("City size set to 5x1 blocks", Host.Log.ToString());
    }

    [Fact]
    public void AutoStartGeneratesOneCityAfterEightSecondsOnce()
    {
        // Clearing CityData puts the game back in the state where no city is loaded. Run(7.9) is
        // round(7.9 × 30) = 237 frames and Run(0.2) adds 6, so the city appears between 7.9 s and
        // 8.1 s. The further 9 s with no city show that the start happens only once.
        CityData.Instance = null;
        ModConfig.AutoStartTestCity.Value = true;
        Host.Run(7.9f);
        Assert.Null(CityData.Instance);
        Host.Run(0.2f);
        Assert.NotNull(CityData.Instance);

        CityData.Instance = null;
        Host.Run(9f);
        Assert.Null(CityData.Instance);
    }

    [Fact]
    public void CityStartWaitsForCompletion_ClearsMissions_SetsUpInStages_AgainForANewSeed()
    {
        // Changing the seed and restoring the same CityData makes it look like a different city.
        // The one-second run shows that setup waits for TriggerStartEvent: there is no start log
        // and the murder is still there.
        var city = Host.NewCity();
        CityData.Instance = null;
        Host.Run(Host.Frame);
        city.seed += "-next";
        CityData.Instance = city;
        var murders = MurderController.Instance;
        var jobs = SideJobController.Instance;
        var cases = CasePanelController.Instance;
        murders.activeMurders.Add(new MurderController.Murder(null, null, null, null, null));
        jobs.allJobsDictionary[1] = new SideJob();
        cases.activeCases.Add(new Case());
        var mark = Host.LogMark();
        Host.Run(1f);
        Assert.DoesNotContain("Anarchy city started", Host.LogSince(mark));
        Assert.Single(murders.activeMurders);

        CityConstructor.Instance.TriggerStartEvent();
        // Two frames after the start event the missions are cleared and the banner shows, but the
        // init log only appears after 1.5 s more, so setup happens in stages.
        Host.Run(2 * Host.Frame);
        Assert.Contains("Anarchy city started: " + city.seed, Host.LogSince(mark));
        Assert.DoesNotContain("Anarchy init done", Host.LogSince(mark));
        Assert.Empty(murders.activeMurders);
        Assert.False(murders.procGenKillerLoop);
        Assert.Empty(jobs.allJobsDictionary);
        Assert.False(jobs.enableJobs);
        Assert.Empty(cases.activeCases);
        Assert.True(Host.Shows("ANARCHY BEGINS"));

        Host.Run(1.5f);
        // With ArmNpcs at its default, setup reports 300 street weapons and 20 armed citizens.
        Assert.Contains("Anarchy init done: street weapons=300, armed NPCs=20", Host.LogSince(mark));

        // Leaving the city and loading one of the same seed sets up again.
        CityData.Instance = null;
        // One frame with no city between leaving and returning is enough for a city with the same
        // seed to be set up again.
        Host.Run(Host.Frame);
        CityData.Instance = city;
        mark = Host.LogMark();
        CityConstructor.Instance.TriggerStartEvent();
        Host.Run(2 * Host.Frame);
        Assert.Contains("Anarchy city started: " + city.seed, Host.LogSince(mark));
    }

    [Fact]
    public void WarArmsFromTheStreetAttacksAndForcesDoors_OnlyWithinScanRadius()
    {
        // The short interval makes war ticks frequent. ArmNpcs is off, so any weapon must be
        // picked up later. The test treats the first four citizens as within the 40-unit radius
        // and the rest as outside it.
        ModConfig.AggressionInterval.Value = 0.5f;
        ModConfig.ArmNpcs.Value = false;
        ModConfig.ScanRadius.Value = 40f;
        var city = Host.NewCity();
        var near = city.citizenDirectory.Take(4).ToList();
        var far = city.citizenDirectory.Skip(4).ToList();
        var door = near[0].ai.doorCheckDoor;
        Host.Run(1.5f);
        // The door is still locked after the 1.5 s setup and is forced open only during the 15 s
        // of war that follow.
        Assert.True(door.isLocked);

        Host.Run(15f);
        Assert.False(door.isLocked);
        Assert.True(door.isOpen);
        var standing = near.Where(c => !c.isDead).ToList();
        Assert.NotEmpty(standing);
        foreach (var attacker in standing)
        {
            Assert.NotNull(attacker.ai.currentWeapon);
            var target = (Human)attacker.ai.persuitTarget;
            // A target may also be the player, who goes into spectating instead of dying, so any
            // one of these three outcomes counts as being attacked.
            Assert.True(target.currentHealth < 1f || target.isDead || Host.Spectator.Active);
        }
        Assert.All(far, c => Assert.Null(c.ai.currentWeapon));
        Assert.All(far, c => Assert.Equal(1f, c.currentHealth));
        Assert.True(far[0].ai.doorCheckDoor.isLocked);
    }

    [Fact]
    public void KnockOutKillsCreditedToARecentHitter_NotThePlayerOrTheDead()
    {
        Host.NewCity();
        var hitter = Host.Citizen(2);
        var victim = Host.Citizen(3);
        Host.KnockOut(victim, hitter);
        Assert.True(victim.isDead);
        // Two blows of BlowDamage take the victim to zero, and the knock-out becomes a death
        // credited to the hitter. A second SetKO does not replace that record.
        Assert.Same(hitter, victim.death.GetKiller());
        var record = victim.death;
        victim.ai.SetKO(true);
        Assert.Same(record, victim.death);

        var late = Host.Citizen(4);
        late.RecieveDamage(0.5f, hitter);
        // After 31 s the earlier hit no longer counts, so the stun kills the citizen with the
        // citizen itself as killer. The last lines show that the player is never killed through
        // SetKO.
        Host.Run(31f);
        late.ai.SetStunned(true);
        Assert.True(late.isDead);
        Assert.Same(late, late.death.GetKiller());

        var playerAi = Player.Instance.gameObject.AddComponent<NewAIController>();
        playerAi.human = Player.Instance;
        playerAi.SetKO(true);
        Assert.False(Player.Instance.isDead);
    }

    [Fact]
    public void DeathsFeedTheKillFeedAndScores_ScoreboardShowsWhenFewAreLeft()
    {
        ModConfig.KillFeedSeconds.Value = 3f;
        // This does what NewCity does, but marks citizen 9 dead before setup runs. No " died"
        // entry follows, so deaths before setup stay out of the feed.
        MainMenuController.Instance.SelectGenNewCity();
        var city = CityData.Instance;
        city.citizenDictionary[9].isDead = true;
        Host.Run(1.5f);
        Assert.False(Host.Shows(" died"));

        var killer = Host.Citizen(2);
        var namesake = Host.Citizen(4);
        // The killer and the namesake share one name, so the scoreboard lists that name twice with
        // one kill each instead of merging them.
        namesake.citizenName = killer.citizenName;
        Host.KnockOut(Host.Citizen(3), killer);
        Host.KnockOut(Host.Citizen(5), namesake);
        Host.Run(Host.Frame);
        Assert.True(Host.Shows(killer.citizenName + " killed " + Host.Citizen(3).citizenName));
        Assert.False(Host.Shows("SCOREBOARD"));
        // KillFeedSeconds is 3, so after Run(3) the entry has expired.
        Host.Run(3f);
        Assert.False(Host.Shows(" killed "));

        foreach (var human in city.citizenDirectory)
        {
            human.isDead = true;
        }
        Host.Run(1f);
        Assert.True(Host.Shows($"SCOREBOARD\n1. {killer.citizenName} - 1 kills\n2. {killer.citizenName} - 1 kills"));
        // After CLOSE the scoreboard stays hidden while everyone is dead. It shows again only
        // after a citizen comes back and dies once more.
        Assert.True(Engine.Click("CLOSE"));
        Host.Run(1.1f);
        Assert.False(Host.Shows("SCOREBOARD"));
        killer.isDead = false;
        Host.Run(1.1f);
        killer.isDead = true;
        Host.Run(1.1f);
        Assert.True(Host.Shows("SCOREBOARD"));
    }

    [Fact]
    public void ZeroHealthSpectates_F5RespawnsOutdoors_FAtTheCamera_ButtonAndConfiguredKey()
    {
        var city = Host.NewCity();
        var player = Player.Instance;
        // A blow of 1 puts the player into spectating instead of killing them. The RESPAWN button
        // only shows after the following frame has drawn.
        void Die()
        {
            player.RecieveDamage(1f, Host.Citizen(2));
            Assert.True(Host.Spectator.Active);
            Assert.False(player.isDead);
            Assert.False(player.movementEnabled);
            Host.Run(Host.Frame);
            Assert.True(Host.Shows("RESPAWN"));
        }

        Die();
        Host.Key(KeyCode.F5);
        Assert.False(Host.Spectator.Active);
        Assert.True(player.movementEnabled);
        // An F5 respawn puts the player 0.2 above the anchor node of an outdoor location.
        Assert.Contains(city.gameLocationDirectory, l => l.isOutside && Vector3.Distance(l.anchorNode.position + Vector3.up * 0.2f, player.transform.position) < 0.001f);

        Die();
        var camera = Host.Spectator.ActiveCamera.transform.position;
        Host.Key(KeyCode.F);
        // F moves the player to the spectator camera's position.
        Assert.True(Vector3.Distance(camera, player.transform.position) < 0.001f);

        Die();
        Assert.True(Engine.Click("RESPAWN"));
        Assert.False(Host.Spectator.Active);

        ModConfig.RespawnKey.Value = "F9";
        Die();
        Host.Key(KeyCode.F5);
        // Once RespawnKey is F9, F5 no longer respawns, so the configured key replaces the default
        // instead of adding to it.
        Assert.True(Host.Spectator.Active);
        Host.Key(KeyCode.F9);
        Assert.False(Host.Spectator.Active);
    }

    [Fact]
    public void FreeCameraTogglesWithVAndFlies_NotWhileDead()
    {
        Host.NewCity();
        var player = Player.Instance;
        Host.Key(KeyCode.V);
        Assert.True(Host.Spectator.FreeCam);
        Assert.False(player.movementEnabled);
        var camera = Host.Spectator.ActiveCamera;
        // While the free camera is active, Camera.main is null, and it comes back when the free
        // camera is switched off.
        Assert.Null(Camera.main);
        var start = camera.transform.position;
        Engine.Hold(KeyCode.W);
        Host.Run(1f);
        Engine.Release(KeyCode.W);
        // Holding W for Run(1) gives 30 frames of 1/30 s, and the camera moves 13 units along z,
        // so it flies at 13 units per second here.
        Assert.Equal(start.z + 13f, camera.transform.position.z, 3);

        Host.Key(KeyCode.V);
        Assert.False(Host.Spectator.FreeCam);
        Assert.True(player.movementEnabled);
        Assert.NotNull(Camera.main);

        player.isDead = true;
        Host.Key(KeyCode.V);
        Assert.False(Host.Spectator.FreeCam);
        // A dead player cannot switch to the free camera and gets the YOU ARE DEAD text instead.
        Assert.True(Host.Shows("YOU ARE DEAD"));
    }

    [Fact]
    public void HealRefillsHealthNeedsAndStatuses_ByKeyAndButton_NotWhenDead()
    {
        Host.NewCity();
        var player = Player.Instance;
        void Hurt()
        {
            player.currentHealth = 0.5f;
            player.hydration = 0f;
            StatusController.Instance.activeStatuses.Add(new StatusPreset());
        }

        Hurt();
        // A key name that cannot be read still leaves H as the heal key.
        ModConfig.HealKey.Value = "NoSuchKey";
        Host.Key(KeyCode.H);
        Assert.Equal(1f, player.currentHealth);
        Assert.Equal(1f, player.hydration);
        Assert.Empty(StatusController.Instance.activeStatuses);
        Assert.True(Host.Shows("FULLY HEALED"));

        Hurt();
        Assert.True(Engine.Click("HEAL"));
        Assert.Equal(1f, player.currentHealth);

        Hurt();
        player.isDead = true;
        // HealPlayer does nothing for a dead player, so health stays at 0.5.
        AnarchyBehaviour.Instance.HealPlayer();
        Assert.Equal(0.5f, player.currentHealth);
    }

    [Fact]
    public void WallhackDrawsLivingCitizensInFrontOfTheCamera()
    {
        Host.NewCity();
        Host.Key(KeyCode.F7);
        Assert.True(Host.Shows("WALLHACK ON"));
        // Citizen 2 is moved behind the camera and citizen 3 is dead, so only citizens 4 and 5 get
        // labels, each with its rounded distance. The untextured draws come to 2 × 5 = 10.
        Host.Citizen(2).transform.position = new Vector3(0f, 0f, -10f);
        Host.Citizen(3).isDead = true;
        Host.Run(Host.Frame);
        var labels = Engine.Drawn.Where(d => d.Text != null).Select(d => d.Text).ToList();
        Assert.Equal(new[] { Host.Citizen(4).citizenName + "  13m", Host.Citizen(5).citizenName + "  15m" }, labels);
        Assert.Equal(2 * 5, Engine.Drawn.Count(d => d.Text == null));

        Host.Run(2f);
        // The WALLHACK ON notice is gone after 2 s. A second F7 switches the overlay off, and the
        // next frame draws nothing.
        Assert.False(Host.Shows("WALLHACK ON"));
        Host.Key(KeyCode.F7);
        Host.Run(Host.Frame);
        Assert.Empty(Engine.Drawn);
    }

    [Fact]
    public void WeaponMenuCyclesWrapsAndGives_NoWeaponsSaysSo()
    {
        // Destroying every preset that is not a listed weapon leaves the menu with
        // Toolbox.Instance.allWeapons only.
        foreach (var stray in Resources.FindObjectsOfTypeAll<InteractablePreset>().Where(p => !Toolbox.Instance.allWeapons.Contains(p)))
        {
            Object.Destroy(stray);
        }
        Host.NewCity();
        Host.Key(KeyCode.B);
        Assert.True(Host.Shows("Baseball Bat"));
        // The menu opens on the Baseball Bat, and "<" from there wraps round to the Pistol.
        Assert.True(Engine.Click("<"));
        Assert.True(Host.Shows("Pistol"));
        Assert.True(Engine.Click("GIVE"));
        Assert.Contains(Player.Instance.inventory, i => i.name == "Pistol");
        Assert.True(Host.Shows("ADDED: Pistol"));

        try
        {
            Toolbox.Instance.allWeapons.ForEach(p => p.weapon.disabled = true);
            Host.NewCity();
            Host.Key(KeyCode.B);
            Assert.True(Engine.Click(">"));
            Assert.True(Host.Shows("NO WEAPONS AVAILABLE"));
        }
        finally
        {
            // The Toolbox is shared by all tests, so finally puts the flags back even when an
            // assertion fails, with only the Shotgun disabled.
            Toolbox.Instance.allWeapons.ForEach(p => p.weapon.disabled = p.name == "Shotgun");
        }
    }

    [Fact]
    public void CrimeAndInvestigationCallsSkippedWhileEnabled_RoutineGoalsOnlyWhenAsked()
    {
        var city = Host.NewCity();
        Assert.True(Host.Citizen(2).routineGoalsGenerated);
        var place = city.gameLocationDirectory[0];
        // Marks reads nine counters that grow when each call in Calls takes effect. Comparing them
        // before and after shows whether each call ran.
        int[] Marks() => new[]
        {
            CasePanelController.Instance.activeCases.Count, MurderController.Instance.victimDiscoveries,
            MurderController.Instance.activeCaseAssignments, CasePanelController.Instance.activeCase == null ? 0 : 1,
            InterfaceController.Instance.murderCaseDisplays, StatusController.Instance.activeStatuses.Count,
            Host.Citizen(2).ai.reactionIndicatorShown ? 1 : 0, GameplayController.Instance.crimeScenes.Count,
            Toolbox.Instance.brassEjected,
        };
        void Calls()
        {
            GameplayController.Instance.NewMurderCaseNotify();
            MurderController.Instance.OnVictimDiscovery();
            MurderController.Instance.AssignActiveCase();
            CasePanelController.Instance.SetActiveCase(new Case());
            InterfaceController.Instance.NewMurderCaseDisplay();
            StatusController.Instance.Pursued();
            Host.Citizen(2).ai.TriggerReactionIndicator();
            place.SetAsCrimeScene(true);
            var eject = true;
            var force = true;
            Toolbox.Instance.Shoot(Host.Citizen(2), ref eject, ref force);
        }

        var before = Marks();
        Calls();
        Assert.Equal(before, Marks());
        GameplayController.Instance.crimeScenes.Add(place);
        place.SetAsCrimeScene(false);
        // Clearing a crime scene still takes effect while the mod is enabled; only setting one is
        // skipped.
        Assert.Empty(GameplayController.Instance.crimeScenes);

        ModConfig.DisableRoutineGoals.Value = true;
        Assert.DoesNotContain(Host.NewCity().citizenDirectory, c => c.routineGoalsGenerated);

        ModConfig.Enabled.Value = false;
        before = Marks();
        Calls();
        // With the mod off, every counter must go up. Both the skipped calls and the routine goals
        // come back.
        Assert.All(Marks().Zip(before), pair => Assert.True(pair.First > pair.Second));
        Assert.True(Host.NewCity().citizenDirectory.All(c => c.routineGoalsGenerated));
    }
}
