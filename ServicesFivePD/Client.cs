using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FivePD.API;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using FivePD.API.Utils;
using MenuAPI;
using System.Collections;
using System.Collections.Generic;
using static CitizenFX.Core.Native.API;

namespace ServicesFivePD
{
    /// <summary>
    /// Dispatches an ambulance for each service queued by Serv. It drives in, and its doctor
    /// revives dead peds near the player one at a time. The doctor then goes back to a seat and
    /// every spawned entity is released.
    /// </summary>
    [Guid("D57970D3-F9BF-4FB1-BD15-C35C9329CC82")]
    public class Services : Plugin
    {
        Random rnd = new Random();

        bool arrivedDrive = false;
        bool arrivedPed = false;
        bool startSearch = false;
        bool arrivedVictimdb = false;
        bool finishedCPR = false;

        bool doctorinseat = false;
        bool searchdb = true;
        bool restartdb = false;
        bool cprdb = false;

        /// <summary>
        /// Set by the Serv menu when a service is queued. The tick handler clears it before
        /// dispatching, so a pick made during a dispatch raises it again.
        /// </summary>
        public static bool callService = false;
        /// <summary>
        /// Compared with currentlyDispatched.Count to spot new entries; CleanUp sets it back to 0.
        /// </summary>
        public static int count = 0;
        public static bool stopCPR = true;
        /// <summary>
        /// Set when no dead peds are left, which tells the dispatch loop to send the doctor back to
        /// the ambulance. CleanUp clears it.
        /// </summary>
        public static bool restart = false;
        int x = 0;
        /// <summary>
        /// True once the doctor is within 1 unit of the current victim, or after the forced start
        /// in Continuation; CPR starts on it.
        /// </summary>
        public static bool arrivedAtVictim = false;

        /// <summary>
        /// Dead non-player peds found within 50 units of the player. Index 0 is always the next
        /// victim, and each one is removed once revived.
        /// </summary>
        ArrayList nearbyPeds = new ArrayList();

        internal Services()

        {
            FivePD.API.Events.OnDutyStatusChange += Events_OnDutyStatusChange;

            // Defines a temporary variable to activate the execution of the service only once every time the on-duty status is changed
            bool countdb = false; // do not modify

            // Define a function called every tick
            Tick += async () =>
            {

                // countdb stays true across the awaited dispatch, so ticks that run meanwhile do
                // nothing and only one dispatch runs at a time.
                if (!countdb)
                {
                    if (callService) // if a call has been received, callService will be equal to TRUE and the code below will run
                    {
                        callService = false; // putting callService at false
                        countdb = true; // countdb at true

                        // Nothing is dispatched if the list has not changed since the last
                        // dispatch.
                        if (count != Serv.currentlyDispatched.Count)
                        {
                            int diff = Serv.currentlyDispatched.Count - count;
                            if (diff < 2)
                            {
                                int add = count;
                                if (count == 0)
                                { add = count; count = Serv.currentlyDispatched.Count; }
                                else
                                { add = count + 1; }

                                string service = (string)Serv.currentlyDispatched[add]; //gets index right after count, and puts it into service string, this index should be newly added
                                count = Serv.currentlyDispatched.Count; //sets count to current list, so it is ready for new index
                                await DispatchService(service);
                            }
                            else
                            {
                                int add = count;
                                if (count == 0)
                                { add = count; count = Serv.currentlyDispatched.Count; }
                                else
                                { add = count + 1; }

                                string service = (string)Serv.currentlyDispatched[add]; //gets index right after count, and puts it into service string, this index should be newly added
                                count = Serv.currentlyDispatched.Count; //sets count to current list, so it is ready for new index
                                await DispatchService(service);
                            }
                        }

                        countdb = false; // putting countdb at false
                    }

                }
            };
        }

        /// <summary>
        /// Runs one ambulance call from spawn to cleanup. The task ends when the loop below is
        /// left, while victims are handled by tasks that Continuation starts without awaiting.
        /// </summary>
        public async Task DispatchService(string service)
        {
            Vector3 driveto;
            string vehicle, ped;
            uint pedHash, vehicleHash;

            Model model;

            Vehicle ambo;
            Ped doctor;
            Ped newped;

            bool check = false;

            // Only logged, and the run goes on; the ambulance and doctor models below are the same
            // whatever the service name is.
            if (service == "") { Debug.WriteLine("ERROR! NOT VALID SERVICE!"); }

            vehicle = "ambulance"; // vehicle model name
            ped = "s_m_m_doctor_01"; // ped model name
            vehicleHash = (uint)GetHashKey(vehicle); // getting vehicle model hash
            pedHash = (uint)GetHashKey(ped); // getting ped model hash

            model = new Model(pedHash); // creating ped model
            await model.Request(500); // requesting pedHash for loading into client resource files for 0.5 seconds before timeout

            // Nothing is spawned unless the hash names a ped model in the game files.
            if (API.IsModelAPed(pedHash) && API.IsModelInCdimage(pedHash)) // if the model is exisiting
            {

                // Hours 9–13 pick a point 1000–1199 away and hours 15–19 pick 850–969. Every other
                // hour, including 8 and 14, picks 700–849. Next excludes its upper bound.
                if (World.CurrentDayTime.Hours > 8 && World.CurrentDayTime.Hours < 14) // morning spawn times
                {
                    driveto = World.GetNextPositionOnStreet(Game.PlayerPed.Position.Around(rnd.Next(1000, 1200))); // sets random location when ambulance will 'call-in' for a vehicle
                }
                else if (World.CurrentDayTime.Hours > 14 && World.CurrentDayTime.Hours < 20) // afternoon spawn times
                {
                    driveto = World.GetNextPositionOnStreet(Game.PlayerPed.Position.Around(rnd.Next(850, 970))); // sets random location when ambulance will 'call-in' for a vehicle
                }
                else
                {
                    driveto = World.GetNextPositionOnStreet(Game.PlayerPed.Position.Around(rnd.Next(700, 850))); // sets random location when ambulance will 'call-in' for a vehicle
                }

                // 1200–1999 from the player before snapping to a street, beyond every drive-to
                // range above.
                Vector3 spawn = World.GetNextPositionOnStreet(Game.PlayerPed.Position.Around(rnd.Next(1200, 2000))); // sets random location when ambulance will spawn via server
                await new Model(vehicleHash).Request(500); // requesting vehicleHash the same way before the vehicle is created
                ambo = new Vehicle(API.CreateVehicle(vehicleHash, spawn.X, spawn.Y, spawn.Z, 0f, false, false)); // creates an vehicle at location X, Y, Z
                doctor = new Ped(API.CreatePedInsideVehicle(ambo.Handle, 2, pedHash, -2, false, false));

                // This extra ped is released in CleanUp as its driver argument.
                newped = await World.CreatePed(model, spawn.Around(10f)); // spawns a ped around Spawn
                newped.Task.LeaveVehicle();
                newped.AlwaysKeepTask = true;
                newped.BlockPermanentEvents = true;

                ambo.Speed = 50f;
                Blip blip = ambo.AttachBlip(); // creates and attaches an blip to the vehicle

                blip.Sprite = BlipSprite.Ambulance; // the blip will look like an EMTS vehicle
                blip.Name = "Ambulance"; // the text under the blip on the map will be 'Ambulance'

                // 2f is passed as the arrival radius, 10f as the speed and 4 as the driving style.
                doctor.Task.DriveTo(ambo, driveto, 2f, 10f, 4); // makes the Doctor drive the ambulance towards player position
                // restart and searchdb are not in this list because CleanUp resets them at the end
                // of the previous call.
                arrivedDrive = arrivedPed = startSearch = doctorinseat = arrivedAtVictim = cprdb = finishedCPR = false; // reset states of the previous call

                // Left once the ambulance has arrived and the doctor is seated in a vehicle again,
                // which is the normal end after CleanUp, or by the break below.
                while (arrivedDrive == false || !doctor.IsInVehicle()) // 2nd validation which makes sure ambulance has actually arrived and the doctor has exited the ambulance
                {
                    await BaseScript.Delay(1000);

                    // Holding the cancel control at one poll and again 3 s later moves the
                    // ambulance straight to driveto. The distance check below then marks the
                    // arrival. That pass is delayed by the 3 s.
                    if (!arrivedDrive && !check)
                    {
                        check = true;

                        if (Game.IsControlPressed(0, Control.FrontendCancel))
                        {
                            await BaseScript.Delay(3000);

                            if (Game.IsControlPressed(0, Control.FrontendCancel))
                            {
                                ambo.Position = driveto;
                            }

                        }

                        check = false;

                    }

                    // 11 units lets the ambulance count as arrived without reaching the exact
                    // street point.
                    if (!arrivedDrive && Vector3Extension.DistanceTo(ambo.Position, driveto) < 11f)
                    {
                        ambo.IsSirenSilent = true;
                        arrivedDrive = true;

                        doctor.Task.LeaveVehicle(LeaveVehicleFlags.LeaveDoorOpen);
                        doctor.AlwaysKeepTask = true;
                        doctor.BlockPermanentEvents = true;
                        // Runs to within 2 units of where the player stands now; the target is not
                        // updated if the player moves.
                        doctor.Task.RunTo(Game.PlayerPed.Position.Around(2f));
                    }

                    // Runs once per call, so the dead-ped scan below happens only the first time
                    // the doctor gets within 11 units of the player.
                    if (!arrivedPed && Vector3Extension.DistanceTo(doctor.Position, Game.PlayerPed.Position) < 11f)
                    {
                        arrivedPed = true;

                        await BaseScript.Delay(500);

                        Ped[] peds = World.GetAllPeds();
                        foreach (Ped ped2 in peds)
                        {
                            if (!ped2.IsPlayer)
                            {
                                // Only dead peds within 50 units of the player are queued, and
                                // their models are requested.
                                if (ped2.IsDead && (Vector3Extension.DistanceTo(ped2.Position, Game.PlayerPed.Position) < 50))
                                {
                                    nearbyPeds.Add(ped2);
                                    Function.Call(Hash.REQUEST_MODEL, ped2.Model.Hash);
                                }

                            }
                        }

                        // searchdb false lets the block below start the first victim exactly once.
                        searchdb = false;
                        startSearch = true;
                    }

                    await BaseScript.Delay(500);

                    if (startSearch)
                    {
                        if (!searchdb)
                        {
                            searchdb = true;
                            restartdb = false;

                            // Continuation returns once its helpers reach their first wait, so
                            // this loop keeps polling while CPR runs.
                            if (nearbyPeds.Count > 0)
                            {
                                Ped newped1 = (Ped)nearbyPeds[0];
                                await Continuation(doctor, ambo, newped1);
                            }

                            // With no dead peds found, the doctor is sent back to the ambulance
                            // after 2 s.
                            if (nearbyPeds.Count == 0)
                            {
                                doctor.Task.ClearAllImmediately();
                                await BaseScript.Delay(2000);
                                restart = true;
                            }
                        }


                        // Set by CPR after the last victim, or by the empty-list branch above.
                        if (restart == true)
                        {
                            // Tasks are cleared only once, so the enter-vehicle order re-issued on
                            // each pass is not wiped.
                            if (!restartdb)
                            {
                                restartdb = true;
                                doctor.Task.ClearAllImmediately();
                            }
                            doctor.Task.EnterVehicle(ambo, VehicleSeat.Passenger);

                            if (!doctorinseat)
                            {
                                if (doctor.IsInVehicle(ambo))
                                {
                                    doctorinseat = true;
                                }
                                else
                                {
                                    doctorinseat = false;
                                }
                            }

                            // Once seated, CleanUp runs and the while condition is met, so the
                            // loop ends.
                            if (doctorinseat)
                            {
                                CleanUp(newped, doctor, ambo, blip);
                                restartdb = false;
                            }

                            // A doctor not seated at the check above is dismissed after a 20 s
                            // wait, and the loop is left by break.
                            if (!doctorinseat) //after X seconds
                            {
                                await BaseScript.Delay(20000);
                                if (!doctorinseat)
                                {
                                    CleanUp(newped, doctor, ambo, blip); //force dismiss ped, reset states
                                    startSearch = false;
                                    break; // the doctor is dismissed, so the call ends without him in the vehicle
                                }
                            }

                            await BaseScript.Delay(1000);

                        }
                    }

                }
            }

        }

        /// <summary>
        /// Sends the doctor to one victim and starts CPR. Both helpers are started without await,
        /// so this returns at their first wait and the caller does not wait for CPR to finish.
        /// </summary>
        async Task Continuation(Ped doctor, Vehicle ambo, Ped newped)
        {
            bool enable = true;
            bool db = false; //do not modify

            // Checks finishedCPR once, not in a loop. If it is set, it is consumed and the loop in
            // CPRDoneCleanup stops.
            async Task StayIdle()
            {
                if (enable == true)
                {
                    if (finishedCPR)
                    {
                        finishedCPR = false;
                        enable = false;
                    }

                    await BaseScript.Delay(1000);
                }
            }

            // Loops once a second until the doctor has arrived and CPR has been started for this
            // victim.
            async Task CPRDoneCleanup()
            {
                while (enable == true)
                {
                    if (!arrivedAtVictim && Vector3Extension.DistanceTo(doctor.Position, newped.Position) >= 1)
                    {
                        if (!arrivedVictimdb)
                        {
                            arrivedVictimdb = true;
                            await BaseScript.Delay(1000);
                            doctor.Task.RunTo(newped.Position);//added this here so doctor runs to, and simutantiously runs CPR (reated to the next line of code)
                            cprdb = false;
                            finishedCPR = false;

                            // db limits the forced start to once per Continuation call. If the
                            // doctor is not within 1 unit after about 12 s (1 + 10 + 1), CPR
                            // starts where he stands.
                            if (!db)
                            {
                                db = true;
                                await BaseScript.Delay(10000); //forces arrivedAtVictim true in 10s of ran = true
                                if (!arrivedAtVictim)
                                {
                                    await BaseScript.Delay(1000);
                                    Debug.WriteLine("Forcing CPR");
                                    arrivedAtVictim = true;
                                }
                            }

                            await BaseScript.Delay(1000);

                            arrivedVictimdb = false;
                        }
                    }

                    if (!arrivedAtVictim && Vector3Extension.DistanceTo(doctor.Position, newped.Position) < 1)
                    {
                        arrivedAtVictim = true;
                    }

                    // cprdb keeps one Continuation from starting CPR twice, and enable false ends
                    // this loop after the current pass.
                    if (arrivedAtVictim && !cprdb)
                    {
                        cprdb = true;
                        enable = false;

                        // CPR returns at PerformCPR's first wait, so the loop ends without waiting
                        // for the animations.
                        await CPR(doctor, x, ambo, newped);


                    }
                    await BaseScript.Delay(1000);
                }
            }

            // Not awaited, so both run alongside the caller.
            StayIdle();
            CPRDoneCleanup();

        }

        /// <summary>
        /// Plays CPR and revives the victim, then either moves on to the next queued victim or sets
        /// restart.
        /// </summary>
        async Task CPR(Ped doctor, int i, Vehicle ambo, Ped newped)
        {
            bool ran = false;

            async Task PerformCPR()
            {
                // ran keeps one CPR call from playing twice.
                if (arrivedAtVictim && !ran)
                {
                    ran = true;
                    // Per victim: 0.2 + 1 s of setup, six 1.5 s plays (9 s), then 0.5 + 0.5 + 0.5
                    // + 0.2 + 0.3 s. That is about 12.2 s, plus 2 s before the next victim.
                    Debug.WriteLine("Starting CPR");

                    await BaseScript.Delay(200);

                    doctor.Task.TurnTo(newped); //turn Ped to newped

                    await BaseScript.Delay(1000);

                    doctor.Task.ClearAll();
                    stopCPR = false;
                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    doctor.Task.PlayAnimation("mini@cpr@char_a@cpr_def", "cpr_pumpchest_idle"); //set anim cpr
                    await BaseScript.Delay(1500);

                    stopCPR = true;
                    Debug.WriteLine("Finished CPR");

                    await BaseScript.Delay(500);

                    if (x > 0) { Debug.WriteLine("X > 0 " + x); } else { Debug.WriteLine("X <= 0 " + x); }

                    await BaseScript.Delay(500);

                    // Revived before removal, so the list only drops peds that were brought back.
                    newped.Resurrect();

                    await BaseScript.Delay(500);

                    // Remove drops the first matching entry, so index 0 moves on to the next
                    // victim.
                    nearbyPeds.Remove(newped);

                    await BaseScript.Delay(200);

                    nearbyPeds.TrimToSize();

                    await BaseScript.Delay(300);

                    // Each further victim gets a new Continuation, so the calls chain down the
                    // list one victim at a time.
                    if (nearbyPeds.Count >= 1)
                    {
                        finishedCPR = false;
                        arrivedAtVictim = cprdb = false; // the next victim is yet to be reached
                        doctor.Task.ClearAllImmediately();
                        await BaseScript.Delay(2000);
                        Ped newped1 = (Ped)nearbyPeds[0];
                        await Continuation(doctor, ambo, newped1);
                    }
                    else
                    {
                        // finishedCPR and restart hand control back to the dispatch loop, which
                        // seats the doctor and cleans up.
                        finishedCPR = true;
                        doctor.Task.ClearAllImmediately();
                        await BaseScript.Delay(2000);

                        restart = true;
                        Debug.WriteLine("All peds taken care of!");
                    }
                }
            }

            PerformCPR();
        }

        /// <summary>
        /// Resets the shared state for the next call and releases what was spawned.
        /// MarkAsNoLongerNeeded lets the game remove those entities when it chooses.
        /// </summary>
        void CleanUp(Ped driver, Ped doctor, Vehicle ambo, Blip blip)
        {
            restart = false;
            stopCPR = false;
            callService = false;
            count = 0;
            x = 0;

            ambo.IsSirenActive = false;
            driver.MarkAsNoLongerNeeded();
            ambo.MarkAsNoLongerNeeded();
            nearbyPeds.Clear();
            doctor.MarkAsNoLongerNeeded();
            blip.Delete();

            searchdb = false;
            finishedCPR = true;
        }

        /// <summary>
        /// Only toggles Serv.enablemenu; Serv ignores menu picks while it is false.
        /// </summary>
        private async Task Events_OnDutyStatusChange(bool onDuty) //when on duty status is changed
        {
            if (onDuty) Serv.enablemenu = true;
            else Serv.enablemenu = false;
        }
    }
}
