/*
 * Tests of the Escaped Convicts callout that call its OnAccept, OnStart and scenario methods
 * directly, then advance game time with Host.Run and check the world and the log. Every test
 * starts from a fresh world, because xUnit builds a new instance of the class for each Fact and
 * the player field's initializer calls Host.Reset. Parallel runs are switched off because Host
 * keeps all entities, ticks and the log in static state.
 */
using System.Linq;
using CitizenFX.Core;
using Stubs;
using Xunit;
using Convicts = escaped.net.escaped;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The Escaped Convicts callout, driven as FivePD drives it.
public class EscapedTests
{
    readonly Ped player = Host.Reset(new Vector3(100f, 200f, 30f));
    readonly Convicts callout = new Convicts();

    /// <summary>
    /// Single throws when there is no PBus or more than one, so every test that reads Bus also
    /// checks that exactly one bus was spawned.
    /// </summary>
    static Vehicle Bus => World.GetAllVehicles().Single(v => v.Model.Hash == (int)VehicleHash.PBus);
    static Ped Spawned(PedHash model) => World.GetAllPeds().Single(p => p.Model.Hash == (int)model);

    // Accepted, and the player within the callout's start distance, where FivePD starts it.
    void Accept()
    {
        callout.OnAccept().Wait();
        // This puts the player 50 units east of the location, half of the start distance of 100
        // checked in the first test.
        player.Position = callout.Location + new Vector3(50f, 0f, 0f);
    }

    /// <summary>
    /// Checks engine health 3, door 1 open, tyre 1 burst and undriveable in one tuple comparison;
    /// the stub keeps only the last door and tyre set.
    /// </summary>
    static void AssertDisabled(Vehicle bus) =>
        Assert.Equal((3f, 1, 1, false), (bus.EngineHealth, bus.OpenDoor, bus.BurstTyre, bus.IsDriveable));

    [Fact]
    public void IsOfferedCodeThreeAtAPointOffThePlayer()
    {
        var offset = callout.Location - player.Position;
        // Both axes must be 100 to 1000 units off the player at (100, 200), so the location is
        // never within 100 units of the player on either axis.
        Assert.InRange(offset.X, 100f, 1000f);
        Assert.InRange(offset.Y, 100f, 1000f);
        Assert.Equal((3, 100f), (callout.ResponseCode, callout.StartDistance));
    }

    [Fact]
    public void AcceptingSpawnsTheConvictsTheGuardAndTheBusBesideTheLocation()
    {
        callout.OnAccept().Wait();
        var models = new[] { PedHash.RashkovskyCutscene, PedHash.Prisoner01, PedHash.Prisoner01SMY, PedHash.PrisMuscl01SMY, PedHash.PrisGuard01SMM };
        // Every convict, the guard and the bus must lie 1 to 11 units from the location, not on
        // it.
        Assert.All(models.Select(Spawned).Append<Entity>(Bus), e => Assert.InRange(World.GetDistance(e.Position, callout.Location), 1f, 11f));
        Assert.Equal((callout.Location, BlipSprite.BigCircle, 100f), (callout.Marker.Position, callout.Marker.Sprite, callout.Marker.Radius));
        Assert.Contains(Host.Log, l => l.StartsWith("~y~[DISPATCH]") && l.Contains("transport vehicle"));
    }

    [Fact]
    public void StartingRunsOneOfTheFourScenarios()
    {
        Accept();
        callout.OnStart(player);
        // Exactly one log line may announce a scenario, so OnStart runs one scenario and not
        // several.
        Assert.Single(Host.Log, l => l.StartsWith("Scenario "));
        Assert.True(Spawned(PedHash.RashkovskyCutscene).AlwaysKeepTask);
    }

    [Fact]
    public void ScenarioOneLeavesTheGuardDeadAtTheWheelAndChasesFleeingConvictsUntilStunned()
    {
        Accept();
        // The scenario method is called directly, so this test does not depend on which scenario
        // OnStart picks.
        callout.scenarioOne(player);
        AssertDisabled(Bus);
        var guard = Spawned(PedHash.PrisGuard01SMM);
        Assert.True(guard.IsDead && guard.IsInVehicle(Bus) && guard.SeatIndex == VehicleSeat.Driver);
        Assert.Equal(WeaponHash.Pistol, Spawned(PedHash.RashkovskyCutscene).Weapons.Current);

        // Chase handlers are found among the Tick handlers by method name, since that is all the
        // test can see of them.
        int Chases() => Host.Ticks.Count(t => t.Method.Name.StartsWith("checkDistance"));
        var chases = Chases();
        Host.Run(10_000);
        // After ten seconds with nobody stunned the number of chase handlers has not changed.
        Assert.Equal(chases, Chases());
        // IsBeingStunned is only a stored flag in the stub, so setting it stands in for the player
        // tasing every ped that is not the player.
        foreach (var ped in World.GetAllPeds().Where(p => !p.IsPlayer)) ped.IsBeingStunned = true;
        Host.Run(10_000);
        // Ten seconds after every ped is stunned, all chase handlers must have removed themselves.
        Assert.Equal(0, Chases());
    }

    [Fact]
    public void ScenarioTwoHasAConvictDriveTheBusOffWithTheArmedMainConvictAboard()
    {
        Accept();
        callout.scenarioTwo(player);
        var driver = Spawned(PedHash.Prisoner01);
        var main = Spawned(PedHash.RashkovskyCutscene);
        Assert.True(driver.IsInVehicle(Bus) && driver.SeatIndex == VehicleSeat.Driver && driver.Task.Current == "DriveTo");
        Assert.True(main.IsInVehicle(Bus) && main.Weapons.Current == WeaponHash.Pistol);
        // The callout's area marker is gone and the bus carries its own blip; Exists reads only
        // the Deleted flag.
        Assert.True(!callout.Marker.Exists() && Bus.AttachedBlip.Exists());
        Assert.Contains(Host.Log, l => l.Contains("hijacked"));
        var start = Bus.Position;
        // Five seconds is 50 frames, and in each frame Vehicle.Drive moves the bus toward the
        // target of its DriveTo, so its position must change.
        Host.Run(5_000);
        Assert.NotEqual(start, Bus.Position);
    }

    [Fact]
    public void ScenarioThreeHasTheArmedGuardHoldTheConvictsUntilThePlayerComesNear()
    {
        Accept();
        callout.scenarioThree(player);
        AssertDisabled(Bus);
        var guard = Spawned(PedHash.PrisGuard01SMM);
        var main = Spawned(PedHash.RashkovskyCutscene);
        Assert.Equal((WeaponHash.Pistol, "AimAt", (object)main), (guard.Weapons.Current, guard.Task.Current, guard.Task.Target));
        Assert.All(new[] { main, Spawned(PedHash.Prisoner01SMY), Spawned(PedHash.PrisMuscl01SMY) }, p => Assert.Equal("HandsUp", p.Task.Current));

        Host.Run(6_000);
        // At 50 units away the player is still too far for the guard to speak or for dispatch to
        // report.
        Assert.DoesNotContain(Host.Log, l => l.Contains("[GUARD") || l.StartsWith("Dispatch"));
        Assert.Contains(Host.Ticks, t => t.Method.Name == "threeDialogCheck");
        // Five units from the guard is near enough; in the next 12 seconds the guard must speak
        // once, dispatch must report once, and the dialog check must unregister itself.
        player.Position = guard.Position + new Vector3(5f, 0f, 0f);
        Host.Run(12_000);
        Assert.Single(Host.Log, l => l.Contains("[GUARD"));
        Assert.Single(Host.Log, l => l.StartsWith("Dispatch") && l.Contains("Arrest the"));
        Assert.DoesNotContain(Host.Ticks, t => t.Method.Name == "threeDialogCheck");
    }

    [Fact]
    public void ScenarioFourHasArmedGangMembersInTwoCarsFightThePlayerWhileTheBusPassengersLieDead()
    {
        Accept();
        callout.scenarioFour(player);
        AssertDisabled(Bus);
        var main = Spawned(PedHash.RashkovskyCutscene);
        // The main convict is excluded by identity because it may share the gang's relationship
        // group.
        var gang = World.GetAllPeds().Where(p => p.RelationshipGroup == "AMBIENT_GANG_WEICHENG" && !p.Equals(main)).ToList();
        Assert.Equal(5, gang.Count);
        Assert.All(gang, p => Assert.True(p.Weapons.Current != WeaponHash.Unarmed && p.Task.Current == "FightAgainst" && player.Equals(p.Task.Target)));
        // Nulls and the bus are left out, so the gang must occupy exactly two other cars.
        Assert.Equal(2, gang.Select(p => p.CurrentVehicle).Distinct().Count(v => v != null && !v.Equals(Bus)));
        // The main convict cowers inside one of the gang's cars.
        Assert.True(main.Task.Current == "Cower" && gang.Any(p => p.CurrentVehicle.Equals(main.CurrentVehicle)));
        var bus = new[] { PedHash.PrisGuard01SMM, PedHash.Prisoner01, PedHash.Prisoner01SMY, PedHash.PrisMuscl01SMY };
        Assert.All(bus.Select(Spawned), p => Assert.True(p.IsDead && p.IsInVehicle(Bus)));
    }
}
