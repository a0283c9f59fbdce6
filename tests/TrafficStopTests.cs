/*
 * These tests check that a traffic stop reported by the host forces the TrafficStop callout once
 * per stop while the player is on foot, and forces nothing while the player is in a vehicle.
 */
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Stubs;
using Xunit;

// The traffic-stop plugin, loaded as FivePD loads it.
public class TrafficStopTests
{
    readonly Ped player = Host.Reset(new Vector3(0f, 0f, 0f));

    public TrafficStopTests() => Host.LoadPlugins(typeof(ServicesFivePD.Services).Assembly);

    [Fact]
    public void ATrafficStopOnFootForcesTheTrafficStopCalloutOncePerStop()
    {
        Host.TrafficStop = true;
        Host.Run(1_000);
        Assert.Equal(new[] { "TrafficStop" }, Host.Forced);
        Host.TrafficStop = false;
        // Clearing the stop and then setting it again begins a new stop, so a second forced entry
        // is expected.
        Host.Run(1_000);
        Host.TrafficStop = true;
        Host.Run(1_000);
        Assert.Equal(new[] { "TrafficStop", "TrafficStop" }, Host.Forced);
    }

    [Fact]
    public void ATrafficStopInTheCarForcesNothing()
    {
        // The model is requested before the vehicle is created.
        new Model(0).Request(0).Wait();
        player.SetIntoVehicle(new Vehicle(API.CreateVehicle(0, 0f, 0f, 0f, 0f, false, false)), VehicleSeat.Driver);
        Host.TrafficStop = true;
        Host.Run(1_000);
        Assert.Empty(Host.Forced);
    }
}
