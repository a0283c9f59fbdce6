/*
 * Stages a police callout around a stalled prison transport. The constructor picks a street point
 * near the player, OnAccept spawns the bus, four convicts and a guard there, and OnStart rolls one
 * of four scenarios that set them up. Every scenario reads the ped and vehicle fields that
 * OnAccept fills, so it only works after OnAccept has run. Scenarios One, Three and Four disable
 * the bus in place, while Two has a convict drive it away. Ongoing behaviour in One and Three runs
 * in per-frame Tick handlers, and each handler removes itself once its condition is met.
 */
using System;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.UI;
using static CitizenFX.Core.Native.API;
using FivePD.API;

namespace escaped.net {

   [CalloutProperties("Escaped Convicts", "R. Hale", "2.1.0")]
    public class escaped : Callout {

        /// <summary>
        /// scenarioFour draws one weapon from this pool and gives that same weapon to all five
        /// backup gunmen.
        /// </summary>
        readonly WeaponHash[] breakoutGuns = {WeaponHash.AssaultRifle, WeaponHash.AssaultRifleMk2, WeaponHash.PumpShotgun,
            WeaponHash.PumpShotgunMk2, WeaponHash.PistolMk2, WeaponHash.SMGMk2};
        /// <summary>
        /// scenarioFour picks a single index here, so all five backup peds share one model.
        /// </summary>
        readonly PedHash[] breakoutPeds = {PedHash.ChinGoonCutscene, PedHash.ChiCold01GMM, PedHash.ChiGoon01GMM, PedHash.ChiGoon02GMM,
            PedHash.ChiBoss01GMM};
        /// <summary>
        /// Both backup cars in scenarioFour use the one model drawn from this list.
        /// </summary>
        readonly VehicleHash[] breakoutVehs = {VehicleHash.Baller, VehicleHash.Baller2, VehicleHash.Felon, VehicleHash.Felon2,
            VehicleHash.Sultan, VehicleHash.Kuruma, VehicleHash.Cognoscenti};

        /// <summary>
        /// OnAccept spawns maincon, con1-con3 and guard, and every scenario uses them. Only
        /// scenarioFour spawns bo1-bo5, so they keep their default null otherwise.
        /// </summary>
        private Ped maincon, con1, con2, con3, guard, bo1, bo2, bo3, bo4, bo5;

        /// <summary>
        /// pbus comes from OnAccept. bov1 and bov2 are spawned only in scenarioFour.
        /// </summary>
        private Vehicle pbus, bov1, bov2;

        public escaped() {
            Random r = new Random();
            // Next's upper bound is exclusive, so the X and Y offsets are each 100 to 999 units in
            // the player ped's own frame. The game then snaps that offset point to the nearest
            // street position, which becomes Location.
            InitInfo(World.GetNextPositionOnStreet(Game.PlayerPed.GetOffsetPosition(new Vector3(r.Next(100, 1000), r.Next(100, 1000), 0))));
            ShortName = "Escaped Convicts";
            CalloutDescription = "A breakout has been reported, respond code 3.";
            ResponseCode = 3;
            StartDistance = 100f;
        }
        public async override Task OnAccept() {
            InitBlip(100f, BlipColor.TrevorOrange, BlipSprite.BigCircle, 100);

            // The peds are lined up along X at 4 to 10 units from Location, with the guard
            // farthest at +10. Each spawn is awaited in turn, so every field is set before the
            // notification shows.
            maincon = await SpawnPed(PedHash.RashkovskyCutscene, new Vector3(Location.X + 7f, Location.Y, Location.Z));
            con1 = await SpawnPed(PedHash.Prisoner01, new Vector3(Location.X + 6f, Location.Y, Location.Z));
            con2 = await SpawnPed(PedHash.Prisoner01SMY, new Vector3(Location.X + 4f, Location.Y, Location.Z));
            con3 = await SpawnPed(PedHash.PrisMuscl01SMY, new Vector3(Location.X + 5f, Location.Y, Location.Z));
            guard = await SpawnPed(PedHash.PrisGuard01SMM, new Vector3(Location.X + 10f, Location.Y, Location.Z));

            // The bus sits at (+2, +2) beside the convicts. Scenarios Two and Four seat peds in
            // it, and One, Three and Four disable it.
            pbus = await SpawnVehicle(VehicleHash.PBus, new Vector3(Location.X + 2f, Location.Y + 2f, Location.Z));

            Screen.ShowNotification("~y~[DISPATCH]~w~: A ~p~transport vehicle~w~ has diverted course and has been stationary since. We're reaching out to the ~b~guard~w~. Respond code 3 and investigate.");
        }

        public override void OnStart(Ped player) {
            base.OnStart(player);
            var r = new Random();
            // r.Next(1, 101) yields 1 to 100, and the four ranges cover it with no gap or overlap.
            // The odds are 1–29 for One (29%), 30–60 for Two (31%), 61–70 for Three (10%) and
            // 71–100 for Four (30%). For example, a roll of 65 runs scenarioThree.
            var scenario = r.Next(1, 101);
            if (scenario < 30) {
                scenarioOne(player);
                Debug.WriteLine("Scenario One.");
                return;
            }
            if (scenario >= 30 && scenario <= 60) {
                scenarioTwo(player);
                Debug.WriteLine("Scenario Two.");
                return;
            }
            if (scenario > 60 && scenario <= 70) {
                scenarioThree(player);
                Debug.WriteLine("Scenario Three.");
                return;
            }
            if (scenario > 70 && scenario <= 100) {
                // scenarioFour is async void and awaits its spawns, so OnStart returns before the
                // backup peds and cars exist.
                scenarioFour(player);
                Debug.WriteLine("Scenario Four.");
                return;
            }
        } // These are seperated to make changes over time easier. You don't need to do 4 different scenarios, if those aren't your desires,

        /// <summary>
        /// scenarioThree adds this Tick handler. On every frame it returns at once until the local
        /// player is within 15 units of the guard. It then unsubscribes itself before the dialog,
        /// so the guard's line and the dispatch notice appear only once.
        /// </summary>
        public async Task threeDialogCheck() {
            if (Game.PlayerPed.IsInRangeOf(guard.Position, 15f)) {
                Tick -= threeDialogCheck;
            }
            else return;
            ShowDialog("~b~[GUARD~w~: I'm sure glad you boys are here, they tried to take me out! Help me arrest 'em.", 5000, 15f);
            // The 5000 ms wait matches the dialog's duration, so the dispatch notice follows the
            // guard's line.
            await Delay(5000);
            ShowNetworkedNotification("Arrest the ~r~convicts~w~ while the ~b~guard~w~ has you covered. Consider calling a ~g~tow truck~w~ for the ~p~transport vehicle~w~.", "CHAR_CALL911", "CHAR_CALL911", "Dispatch", "Escaped Convicts", 30f, -1);
        }

        /// <summary>
        /// This Tick handler keeps con1 moving. After a 1 s wait, con1 flees the first assigned
        /// player if within 60 units and wanders otherwise. Every pass then clears con1's task
        /// after 3 s and makes him raise his hands 1 s later, about 5 s of delays in all. A stun
        /// unsubscribes the handler, but the current pass still finishes, so raised hands become
        /// the final state.
        /// </summary>
        public async Task checkDistance1() {
            await Delay(1000);
            if (World.GetDistance(AssignedPlayers[0].Position, con1.Position) <= 60) {
                con1.Task.FleeFrom(AssignedPlayers[0]);
            }
            else if (World.GetDistance(AssignedPlayers[0].Position, con1.Position) > 60) {
                con1.Task.WanderAround();
            }

            if (con1.IsBeingStunned) {
                Tick -= checkDistance1;
            }

            await Delay(3000);
            con1.Task.ClearAllImmediately();
            await Delay(1000);
            con1.Task.HandsUp(-1);
        }
        /// <summary>
        /// Same logic as checkDistance1, applied to con2.
        /// </summary>
        public async Task checkDistance2() {
            await Delay(1000);
            if (World.GetDistance(AssignedPlayers[0].Position, con2.Position) <= 60) {
                con2.Task.FleeFrom(AssignedPlayers[0]);
            }
            else if (World.GetDistance(AssignedPlayers[0].Position, con2.Position) > 60) {
                con2.Task.WanderAround();
            }

            if (con2.IsBeingStunned) {
                Tick -= checkDistance2;
            }

            await Delay(3000);
            con2.Task.ClearAllImmediately();
            await Delay(1000);
            con2.Task.HandsUp(-1);
        }
        /// <summary>
        /// Same logic as checkDistance1, applied to con3.
        /// </summary>
        public async Task checkDistance3() {
            await Delay(1000);
            if (World.GetDistance(AssignedPlayers[0].Position, con3.Position) <= 60) {
                con3.Task.FleeFrom(AssignedPlayers[0]);
            }
            else if (World.GetDistance(AssignedPlayers[0].Position, con3.Position) > 60) {
                con3.Task.WanderAround();
            }

            if (con3.IsBeingStunned) {
                Tick -= checkDistance3;
            }

            await Delay(3000);
            con3.Task.ClearAllImmediately();
            await Delay(1000);
            con3.Task.HandsUp(-1);
        }
        /// <summary>
        /// Same logic as checkDistance1, applied to maincon. scenarioOne subscribes it only when
        /// maincon flees rather than fights.
        /// </summary>
        public async Task checkDistance4() {
            await Delay(1000);
            if (World.GetDistance(AssignedPlayers[0].Position, maincon.Position) <= 60) {
                maincon.Task.FleeFrom(AssignedPlayers[0]);
            }
            else if (World.GetDistance(AssignedPlayers[0].Position, maincon.Position) > 60) {
                maincon.Task.WanderAround();
            }

            if (maincon.IsBeingStunned) {
                Tick -= checkDistance4;
            }

            await Delay(3000);
            maincon.Task.ClearAllImmediately();
            await Delay(1000);
            maincon.Task.HandsUp(-1);
        }

        public async void scenarioOne(Ped player) { // maincon with a pistol, guard dead, 3 non-armed detainees who either surrender or flee.
            var rand = new Random();
            var rand2 = new Random();
            var rand3 = new Random();
            var rand4 = new Random();

            // This block disables the bus: engine health drops to 3.0, door 1 opens, tyre 1
            // bursts, and the bus is marked undriveable. The burst's third argument is true when
            // rand.Next(100) is a multiple of 3, which is 34 of the values 0 to 99. The fourth
            // argument is 500 to 999.
            SetVehicleEngineHealth(pbus.Handle, 3.0f);
            SetVehicleDoorOpen(pbus.Handle, 1, false, false);
            SetVehicleTyreBurst(pbus.Handle, 1, rand.Next(100) % 3 == 0, rand.Next(500, 1000));
            SetVehicleUndriveable(pbus.Handle, true);

            maincon.Weapons.Give(WeaponHash.Pistol, 240, true, true);
            maincon.IsPersistent = true;
            maincon.AlwaysKeepTask = true;
            maincon.BlockPermanentEvents = true;
            // The guard is seated first and killed afterwards, so he dies in the driver's seat.
            guard.SetIntoVehicle(pbus, VehicleSeat.Driver);
            guard.Kill();
            guard.IsPersistent = true;
            guard.BlockPermanentEvents = true;
            con1.IsPersistent = true;
            con1.BlockPermanentEvents = true;
            con2.IsPersistent = true;
            con2.BlockPermanentEvents = true;
            con3.IsPersistent = true;
            con3.BlockPermanentEvents = true;
            // Every armed convict and backup ped in this callout gets this same accuracy of 18.
            maincon.Accuracy = 18;

            // A roll of 1 to 49 (49%) makes maincon attack the local player. A roll of 50 to 100
            // (51%) makes him flee and adds checkDistance4, which also picks the matching dispatch
            // message.
            if (rand.Next(1, 101) < 50) {
                Debug.WriteLine("MainCon, Option 1.");
                maincon.Task.FightAgainst(Game.PlayerPed);
                Screen.ShowNotification("~y~[DISPATCH]~w~ We're receiving calls about ~r~shots fired~w~ in the area the ~p~transport vehicle~w~ was last seen. Remain vigilant.");
            }
            else {
                Debug.WriteLine("MainCon, Option 2.");
                maincon.Task.ReactAndFlee(Game.PlayerPed);
                Tick += checkDistance4;
                Screen.ShowNotification("~y~[DISPATCH]~w~: We're receiving calls about ~r~convicts fleeing~w~ in the area the ~p~transport vehicle~w~ was last seen. Remain vigilant.");
            }
                // Each convict rolls separately. A roll under 30 (29 of 100 values) makes him
                // surrender at once. Otherwise (71%) he gets his own distance-check handler and
                // flees or wanders until stunned.
                if (rand2.Next(1, 101) < 30) {
                    Debug.WriteLine("Con1, Option 1.");
                    con1.Task.HandsUp(-1);
                }
                else {
                    Debug.WriteLine("Con1, Option 2.");
                    Tick += checkDistance1;
                }
                if (rand3.Next(1, 101) < 30) {
                    Debug.WriteLine("Con2, Option 1.");
                    con2.Task.HandsUp(-1);
                }
                else {
                    Debug.WriteLine("Con2, Option 2.");
                    Tick += checkDistance2;
                }
                if(rand4.Next(1, 101) < 30){
                    Debug.WriteLine("Con3, Option 1.");
                    con3.Task.HandsUp(-1);
                }
                else {
                    Debug.WriteLine("Con3, Option 2.");
                    Tick += checkDistance3;
                }
                
        }
        public async void scenarioTwo(Ped player) { // 1 driving, 3 no weapons and not armed, 1 armed. you have time to arrest.
            
            maincon.IsPersistent = true;
            maincon.AlwaysKeepTask = true;
            maincon.BlockPermanentEvents = true;
            con1.IsPersistent = true;
            con1.AlwaysKeepTask = true;
            con1.BlockPermanentEvents = true;
            con2.IsPersistent = true;
            con2.AlwaysKeepTask = true;
            con2.BlockPermanentEvents = true;
            con3.IsPersistent = true;
            con3.AlwaysKeepTask = true;
            con3.BlockPermanentEvents = true;
            guard.IsPersistent = true;
            guard.AlwaysKeepTask = true;
            guard.BlockPermanentEvents = true;

            maincon.Weapons.Give(WeaponHash.Pistol, 500, true, true);
            // All four convicts go into the bus: con1 drives and maincon rides as passenger.
            maincon.SetIntoVehicle(pbus, VehicleSeat.Passenger);
            con1.SetIntoVehicle(pbus, VehicleSeat.Driver);
            con2.SetIntoVehicle(pbus, VehicleSeat.ExtraSeat1);
            con3.SetIntoVehicle(pbus, VehicleSeat.ExtraSeat2);

            // The marker is removed here because in this scenario the bus is driven away from
            // Location.
            Marker.Delete();

            var r2 = new Random();
            // x and y are 100 to 999 and serve as absolute world coordinates, with Z 0, in DriveTo
            // below. They are not offsets from the player as in the constructor.
            float x = r2.Next(100, 1000);
            float y = r2.Next(100, 1000);

            // Each of these rolls is under 50 for 49 of 100 values. con2 and con3, already seated,
            // either react and flee from the first assigned player or raise their hands.
            if (new Random().Next(1, 101) < 50) {
                con2.Task.ReactAndFlee(AssignedPlayers[0]);
            }
            else {
                con2.Task.HandsUp(-1);
            };

            if (new Random().Next(1, 101) < 50) {
                con3.Task.ReactAndFlee(AssignedPlayers[0]);
            }
            else {
                con3.Task.HandsUp(-1);
            };

            // con1 drives the bus toward (x, y, 0), with 1000 as the radius argument and 100 as
            // the speed. The last argument is the driving-style value.
            con1.Task.DriveTo(pbus, new Vector3(x, y, 0), 1000, 100, 524844);

            maincon.Accuracy = 18;
            // maincon either shoots from the bus at the first assigned player (49%) or flees
            // (51%).
            if (new Random().Next(1, 101) < 50 ) {
                maincon.Task.VehicleShootAtPed(AssignedPlayers[0]);
            }
            else {
                maincon.Task.ReactAndFlee(AssignedPlayers[0]);
            };

            if (new Random().Next(1, 101) < 50) { // This is responsible for if the guard will stick around, or if they will cower.
                guard.Task.Cower(-1);
                // Both branches send the same dispatch notice and attach a blip to the bus. They
                // differ only in the guard's fate: he cowers in one and dies in the other.
                ShowNetworkedNotification("We're learning the ~p~transport vehicle~w~ has been hijacked. We're sending you the ~g~GPS feed~w~ now.", "CHAR_CALL911", "CHAR_CALL911", "Dispatch", "Prison Bus", 60, -1);
                pbus.AttachBlip();
            }
            else {
                guard.Kill();
                ShowNetworkedNotification("We're learning the ~p~transport vehicle~w~ has been hijacked. We're sending you the ~g~GPS feed~w~ now.", "CHAR_CALL911", "CHAR_CALL911", "Dispatch", "Prison Bus", 60, -1);
                pbus.AttachBlip();
            }
            
        }
        public async void scenarioThree(Ped player) { // Disabled bus, armed guard holding the convicts at gunpoint.
            // threeDialogCheck carries the rest of this scenario. It fires once the local player
            // comes within 15 units of the guard.
            Tick += threeDialogCheck;

            maincon.IsPersistent = true;
            maincon.AlwaysKeepTask = true;
            maincon.BlockPermanentEvents = true;
            con1.IsPersistent = true;
            con1.AlwaysKeepTask = true;
            con1.BlockPermanentEvents = true;
            con2.IsPersistent = true;
            con2.AlwaysKeepTask = true;
            con2.BlockPermanentEvents = true;
            con3.IsPersistent = true;
            con3.AlwaysKeepTask = true;
            con3.BlockPermanentEvents = true;
            guard.IsPersistent = true;
            guard.AlwaysKeepTask = true;
            guard.BlockPermanentEvents = true;

            // Only maincon, con2 and con3 are told to raise their hands here. con1 gets no task.
            maincon.Task.HandsUp(-1);
            con2.Task.HandsUp(-1);
            con3.Task.HandsUp(-1);

            guard.Weapons.Give(WeaponHash.Pistol, 500, true, true);
            // The guard gets a pistol and aims at maincon with a -1 duration, so he holds the aim
            // indefinitely.
            guard.Task.AimAt(maincon, -1);

            var r5 = new Random();

            // This repeats scenarioOne's bus-disabling block, with its own Random for the tyre
            // arguments.
            SetVehicleEngineHealth(pbus.Handle, 3.0f);
            SetVehicleDoorOpen(pbus.Handle, 1, false, false);
            SetVehicleTyreBurst(pbus.Handle, 1, r5.Next(100) % 3 == 0, r5.Next(500, 1000));
            SetVehicleUndriveable(pbus.Handle, true);
        }
        public async void scenarioFour(Ped player) { // Breakout scenario, guard dead, allied criminals on scene.

            var rand = new Random();
            var rand2 = new Random();

            // One model, one weapon and one vehicle are drawn per run and shared by every backup
            // ped and both cars. Next(Length) returns an index from 0 to Length - 1.
            var chosenPed = breakoutPeds[rand.Next(breakoutPeds.Length)];
            var chosenGun = breakoutGuns[rand.Next(breakoutGuns.Length)];
            var chosenVeh = breakoutVehs[rand.Next(breakoutVehs.Length)];

            SetVehicleEngineHealth(pbus.Handle, 3.0f);
            SetVehicleDoorOpen(pbus.Handle, 1, false, false);
            SetVehicleTyreBurst(pbus.Handle, 1, rand2.Next(100) % 3 == 0, rand2.Next(500, 1000));
            SetVehicleUndriveable(pbus.Handle, true);

           // The five backup peds spawn in sequence at +5 and +7 on X, then the two cars spawn at
           // offsets (15, 10) and (10, 15). The field assignments happen only after each await
           // completes.
           bo1 = await SpawnPed(chosenPed, new Vector3(Location.X + 5f, Location.Y, Location.Z));
           bo2 = await SpawnPed(chosenPed, new Vector3(Location.X + 5f, Location.Y, Location.Z));
           bo3 = await SpawnPed(chosenPed, new Vector3(Location.X + 5f, Location.Y, Location.Z));
           bo4 = await SpawnPed(chosenPed, new Vector3(Location.X + 7f, Location.Y, Location.Z));
           bo5 = await SpawnPed(chosenPed, new Vector3(Location.X + 7f, Location.Y, Location.Z));

           bov1 = await SpawnVehicle(chosenVeh, new Vector3(Location.X + 15f, Location.Y + 10f, Location.Z));
           bov2 = await SpawnVehicle(chosenVeh, new Vector3(Location.X + 10f, Location.Y + 15, Location.Z));

            bo1.Weapons.Give(chosenGun, 500, true, true);
            bo2.Weapons.Give(chosenGun, 500, true, true);
            bo3.Weapons.Give(chosenGun, 500, true, true);
            bo4.Weapons.Give(chosenGun, 500, true, true);
            bo5.Weapons.Give(chosenGun, 500, true, true);

            bo1.Accuracy = 18;
            bo2.Accuracy = 18;
            bo3.Accuracy = 18;
            bo4.Accuracy = 18;
            bo5.Accuracy = 18;

            bo1.Armor = 100;
            bo2.Armor = 100;
            bo3.Armor = 100;
            bo4.Armor = 100;
            bo5.Armor = 100;

            bo1.AlwaysKeepTask = true;
            bo2.AlwaysKeepTask = true;
            bo3.AlwaysKeepTask = true;
            bo4.AlwaysKeepTask = true;
            bo5.AlwaysKeepTask = true;

            bo1.BlockPermanentEvents = true;
            bo2.BlockPermanentEvents = true;
            bo3.BlockPermanentEvents = true;
            bo4.BlockPermanentEvents = true;
            bo5.BlockPermanentEvents = true;

            maincon.IsPersistent = true;
            maincon.AlwaysKeepTask = true;
            maincon.BlockPermanentEvents = true;
            con1.IsPersistent = true;
            con1.AlwaysKeepTask = true;
            con1.BlockPermanentEvents = true;
            con2.IsPersistent = true;
            con2.AlwaysKeepTask = true;
            con2.BlockPermanentEvents = true;
            con3.IsPersistent = true;
            con3.AlwaysKeepTask = true;
            con3.BlockPermanentEvents = true;
            guard.IsPersistent = true;
            guard.AlwaysKeepTask = true;
            guard.BlockPermanentEvents = true;

            // maincon is put into the same relationship group as the backup peds.
            bo1.RelationshipGroup = "AMBIENT_GANG_WEICHENG";
            bo2.RelationshipGroup = "AMBIENT_GANG_WEICHENG";
            bo3.RelationshipGroup = "AMBIENT_GANG_WEICHENG";
            bo4.RelationshipGroup = "AMBIENT_GANG_WEICHENG";
            bo5.RelationshipGroup = "AMBIENT_GANG_WEICHENG";
            maincon.RelationshipGroup = "AMBIENT_GANG_WEICHENG";

            // bov1 carries bo1 to bo3. bov2 carries bo4, bo5 and maincon, who rides in the right
            // rear seat.
            bo1.SetIntoVehicle(bov1, VehicleSeat.Driver);
            bo2.SetIntoVehicle(bov1, VehicleSeat.Passenger);
            bo3.SetIntoVehicle(bov1, VehicleSeat.RightRear);

            bo4.SetIntoVehicle(bov2, VehicleSeat.Driver);
            bo5.SetIntoVehicle(bov2, VehicleSeat.Passenger);
            maincon.SetIntoVehicle(bov2, VehicleSeat.RightRear);

            // con1 to con3 and the guard are seated in the disabled bus and then killed. That
            // leaves maincon and the five backup peds as the only live suspects.
            con1.SetIntoVehicle(pbus, VehicleSeat.Passenger);
            con2.SetIntoVehicle(pbus, VehicleSeat.ExtraSeat1);
            con3.SetIntoVehicle(pbus, VehicleSeat.ExtraSeat3);
            guard.SetIntoVehicle(pbus, VehicleSeat.Driver);

            guard.Kill();

            con1.Kill();
            con2.Kill();
            con3.Kill();

            // Every backup ped fights the first assigned player, while maincon cowers
            // indefinitely.
            bo1.Task.FightAgainst(AssignedPlayers[0]);
            bo2.Task.FightAgainst(AssignedPlayers[0]);
            bo3.Task.FightAgainst(AssignedPlayers[0]);
            bo4.Task.FightAgainst(AssignedPlayers[0]);
            bo5.Task.FightAgainst(AssignedPlayers[0]);
            maincon.Task.Cower(-1);

            ShowNetworkedNotification("We've received reports of an attempted breakout, multiple suspects, heavily armed and dangerous.", "CHAR_CALL911", "CHAR_CALL911", "Dispatch", "Escaped Convicts", 75, -1);
        }
    }
}
