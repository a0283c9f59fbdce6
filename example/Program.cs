// The example: plays FivePD's and the player's part for the three add-ons, on the stand-ins in stubs/.
// What it prints is what the player would have seen.
using System;
using System.Linq;
using System.Reflection;
using CitizenFX.Core;
using FivePD.API;
using Stubs;

var player = Host.Reset(new Vector3(100f, 200f, 30f));
Host.LoadPlugins(typeof(ServicesFivePD.Services).Assembly);
Events.OnDutyStatusChange(true).Wait();

// Two dead peds a few metres from the player; the player calls an ambulance.
foreach (var x in new[] { 4f, 9f }) World.CreatePed(new Model((int)PedHash.Prisoner01), player.Position + new Vector3(x, 3f, 0f)).Result.Kill();
Host.Pick("Ambulance");
Host.Run(600_000, () => World.GetAllVehicles().Any(v => v.AttachedBlip?.Exists() == false));

// A traffic stop, with the player on foot.
Host.TrafficStop = true;
Host.Run(2_000);
Host.TrafficStop = false;

// FivePD offers the Escaped Convicts callout; the player accepts it and drives to it.
var callout = new escaped.net.escaped();
Host.Print($"[FivePD] callout offered: {callout.GetType().GetCustomAttribute<CalloutPropertiesAttribute>().Name}, code {callout.ResponseCode}: {callout.CalloutDescription}");
callout.OnAccept().Wait();
player.Position = callout.Location + new Vector3(callout.StartDistance / 2, 0f, 0f);
callout.OnStart(player);
Host.Run(30_000);

foreach (var ped in World.GetAllPeds())
    Console.WriteLine($"ped {ped.Handle}: at {ped.Position}, {(ped.IsDead ? "dead" : "alive")}, {ped.Task.Current ?? "idle"}, {ped.Weapons.Current}, in vehicle {ped.CurrentVehicle?.Handle}");
foreach (var vehicle in World.GetAllVehicles())
    Console.WriteLine($"vehicle {vehicle.Handle}: at {vehicle.Position}, driveable {vehicle.IsDriveable}, released {!vehicle.IsPersistent}");
