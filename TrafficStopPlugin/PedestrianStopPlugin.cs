/*
 * Each tick, while the player is performing a traffic stop and is out of their vehicle, forces one
 * "TrafficStop" callout, then re-arms once the stop ends.
 */
using System.Threading.Tasks;
using CitizenFX.Core;
using FivePD.API;
using static CitizenFX.Core.Native.API;

namespace TrafficStopPlugin
{
    internal class TrafficStopCallouts : Plugin
    {
        /// <summary>
        /// Latch that limits the callout to one per stop; it clears only when no stop is in
        /// progress.
        /// </summary>
        private bool offeredCallout;

        internal TrafficStopCallouts()
        {
            Tick += CheckForTrafficStop;
        }

        public async Task CheckForTrafficStop()
        {
            {
                // Exceptions are swallowed so the next tick still runs.
                try
                {
                    if (Utilities.IsPlayerPerformingTrafficStop() == true)
                    {
                        // Returning here leaves the latch unchanged, so the callout waits until
                        // the player is on foot.
                        if (Game.PlayerPed.IsInVehicle())
                            return;
                        if (!offeredCallout)
                        {
                            offeredCallout = true;
                            Utilities.ForceCallout("TrafficStop");
                        }
                    }
                    else if (offeredCallout)
                        offeredCallout = false;
                }
                catch
                {
                }

                await Task.FromResult(0);
            }
        }
    }
}
