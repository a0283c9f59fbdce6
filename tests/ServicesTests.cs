/*
 * These tests drive the services plugin through a stub host. Each test builds a fresh world with
 * the player at a fixed point and loads the plugin assembly, sets duty through the duty event, and
 * picks "Ambulance" from the menu. It then advances simulated time with Host.Run and checks the
 * world's vehicles and peds. Ambulances are found by model hash. A call counts as finished when
 * the newest ambulance's blip no longer exists.
 */
using System;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using FivePD.API;
using Stubs;
using Xunit;

// The services menu and the ambulance it calls, loaded as FivePD loads them and picked by the player.
public class ServicesTests
{
    /// <summary>
    /// Field initializers run before the constructor body, so the world is reset before the plugins
    /// load into it.
    /// </summary>
    readonly Ped player = Host.Reset(new Vector3(100f, 200f, 30f));

    public ServicesTests() => Host.LoadPlugins(typeof(ServicesFivePD.Services).Assembly);

    /// <summary>
    /// This is evaluated again on each access, so it reflects the world at that moment.
    /// </summary>
    static Vehicle[] Ambulances => World.GetAllVehicles().Where(v => v.Model.Hash == API.GetHashKey("ambulance")).ToArray();

    Ped DeadPed(float x, float y)
    {
        // The offset is from the player's position with z unchanged, so (4, 3) puts the ped 5
        // units away.
        var ped = World.CreatePed(new Model(0), player.Position + new Vector3(x, y, 0f)).Result;
        ped.Kill();
        return ped;
    }

    // Picks Ambulance and runs the call to its end, when the ambulance's blip is deleted.
    static Vehicle Call()
    {
        // The count is taken before the pick, so a new ambulance is detected even while earlier
        // ones remain in the world.
        var calls = Ambulances.Length;
        Host.Pick("Ambulance");
        Assert.True(Host.Run(600_000, () => Ambulances.Length > calls && !Ambulances.Last().AttachedBlip.Exists()));
        return Ambulances.Last();
    }

    /// <summary>
    /// Each row gives an hour and the range of distances from the player that the stop point must
    /// fall in.
    /// </summary>
    [Theory]
    [InlineData(10, 1000f, 1200f)]
    [InlineData(17, 850f, 970f)]
    [InlineData(22, 700f, 850f)]
    public void OnDutyAnAmbulanceDrivesToAStopPointThatFollowsTheTimeOfDay(int hour, float min, float max)
    {
        // The time is set before going on duty and picking, so the stop point is chosen for that
        // hour.
        World.CurrentDayTime = TimeSpan.FromHours(hour);
        Events.OnDutyStatusChange(true).Wait();
        Host.Pick("Ambulance");
        Host.Run(1_000);
        var ambulance = Assert.Single(Ambulances);
        var doctor = Assert.Single(World.GetAllPeds(), p => p.IsInVehicle(ambulance));
        // The tuple checks the seat and the current task in one assertion.
        Assert.Equal((VehicleSeat.Driver, "DriveTo"), (doctor.SeatIndex, doctor.Task.Current));
        Assert.Equal((BlipSprite.Ambulance, "Ambulance"), (ambulance.AttachedBlip.Sprite, ambulance.AttachedBlip.Name));
        // The cast is needed to measure the target as a position.
        var stop = (Vector3)doctor.Task.Target;
        Assert.InRange(World.GetDistance(stop, player.Position), min, max);
        var left = World.GetDistance(ambulance.Position, stop);
        Host.Run(5_000);
        // The remaining distance must shrink within 5 seconds, which shows the ambulance is
        // driving toward the stop.
        Assert.True(World.GetDistance(ambulance.Position, stop) < left);
        Assert.True(Host.Run(600_000, () => !ambulance.AttachedBlip.Exists()));
    }

    [Fact]
    public void OffDutyPickingAmbulanceDispatchesNothing()
    {
        Events.OnDutyStatusChange(true).Wait();
        // Going off duty after being on makes the check cover a real change of status.
        Events.OnDutyStatusChange(false).Wait();
        Host.Pick("Ambulance");
        Host.Run(5_000);
        Assert.Empty(Ambulances);
    }

    [Fact]
    public void TheDoctorRevivesEachDeadPedNearThePlayerThenGetsBackInAndTheAmbulanceLeaves()
    {
        Events.OnDutyStatusChange(true).Wait();
        // The near peds are 5 and about 9.5 units from the player, and the far ped is 60 units
        // away.
        var near = new[] { DeadPed(4f, 3f), DeadPed(9f, 3f) };
        var far = DeadPed(60f, 0f);
        var ambulance = Call();
        Assert.All(near, p => Assert.False(p.IsDead));
        Assert.True(far.IsDead);
        var doctor = Assert.Single(World.GetAllPeds(), p => p.IsInVehicle(ambulance));
        Assert.Equal(API.GetHashKey("s_m_m_doctor_01"), doctor.Model.Hash);
        // Every ped with the doctor's model, and the ambulance too, must end up non-persistent.
        Assert.All(World.GetAllPeds().Where(p => p.Model.Hash == doctor.Model.Hash).Append<Entity>(ambulance), e => Assert.False(e.IsPersistent));
    }

    [Fact]
    public void ASecondCallAfterAFinishedOneRunsToItsEndTheSameWay()
    {
        Events.OnDutyStatusChange(true).Wait();
        DeadPed(4f, 3f);
        Call();
        var victim = DeadPed(-5f, 2f);
        var ambulance = Call();
        Assert.False(victim.IsDead);
        Assert.Single(World.GetAllPeds(), p => p.IsInVehicle(ambulance));
    }

    [Fact]
    public void WithNoDeadPedNearTheAmbulanceLeavesAndALaterCallStillWorks()
    {
        Events.OnDutyStatusChange(true).Wait();
        Assert.False(Call().IsPersistent);
        Assert.False(Call().IsPersistent);
    }

    [Fact]
    public void WhenTheDoctorCannotGetBackInTheCallIsDismissedAndALaterCallStillWorks()
    {
        Events.OnDutyStatusChange(true).Wait();
        Host.Pick("Ambulance");
        // The test waits until an ambulance's siren is silenced, then finds the doctor by its
        // RunTo task.
        Assert.True(Host.Run(600_000, () => Ambulances.Any(a => a.IsSirenSilent)));
        var doctor = World.GetAllPeds().Single(p => p.Task.Current == "RunTo");
        Assert.True(Host.Run(5_000, () => doctor.Task.Current == null));
        // The doctor is killed once its task has ended, so it cannot get back in.
        doctor.Kill();
        Assert.True(Host.Run(60_000, () => !Ambulances[0].AttachedBlip.Exists()));
        Assert.False(doctor.IsInVehicle());
        Assert.False(Call().IsPersistent);
    }

    [Fact]
    public void HoldingBackspaceBringsTheAmbulanceToItsStopPointLongBeforeItsDriveWould()
    {
        Events.OnDutyStatusChange(true).Wait();
        // The control stays pressed for the whole test, from the pick on.
        Host.Pressed.Add(Control.FrontendCancel);
        Host.Pick("Ambulance");
        // The bound here is 10 seconds, against 600 seconds elsewhere.
        Assert.True(Host.Run(10_000, () => Ambulances.Any(a => a.IsSirenSilent)));
        Assert.True(Host.Run(600_000, () => !Ambulances[0].AttachedBlip.Exists()));
    }
}
