// Stand-in for FivePD.API, the host program that loads these add-ons: callouts, plugins, the duty
// event and the traffic-stop utilities, as far as the add-ons use them. The player's state that FivePD
// would report (on duty, performing a traffic stop) is set by Host.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CitizenFX.Core;
using static CitizenFX.Core.Native.API;
using Stubs;

namespace FivePD.API
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutPropertiesAttribute : Attribute
    {
        public CalloutPropertiesAttribute(string name, string author, string version) { Name = name; }
        public string Name { get; }
    }

    public abstract class Plugin : BaseScript { }

    public abstract class Callout : BaseScript
    {
        public Vector3 Location { get; private set; }
        public List<Ped> AssignedPlayers { get; } = new List<Ped>();
        public string ShortName { get; protected set; }
        public string CalloutDescription { get; protected set; }
        public int ResponseCode { get; protected set; }
        public float StartDistance { get; protected set; }
        public Blip Marker { get; private set; }

        /// <summary>
        /// Both dialog helpers only print their text, the notification with its sender and subject,
        /// and ignore duration, range, picture, icon and color, where FivePD shows them on screen.
        /// </summary>
        protected Action<string, int, float> ShowDialog = (text, duration, range) => Host.Print(text);
        protected Action<string, string, string, string, string, float, int> ShowNetworkedNotification =
            (text, picture, icon, sender, subject, seconds, color) => Host.Print($"{sender} - {subject}: {text}");

        public virtual Task OnAccept() => Task.CompletedTask;
        public virtual void OnStart(Ped closest) { }

        protected void InitInfo(Vector3 location)
        {
            Location = location;
            AssignedPlayers.Add(Game.PlayerPed);
        }

        protected void InitBlip(float radius, BlipColor color, BlipSprite sprite, int alpha) =>
            Marker = new Blip(Host.Create("Blip", Location, 0)) { Radius = radius, Color = color, Sprite = sprite, Alpha = alpha };

        protected Task<Ped> SpawnPed(PedHash model, Vector3 position) => World.CreatePed(new Model((int)model), position);

        protected async Task<Vehicle> SpawnVehicle(VehicleHash model, Vector3 position)
        {
            await new Model((int)model).Request(1000);
            return new Vehicle(CreateVehicle((uint)model, position.X, position.Y, position.Z, 0f, true, false));
        }
    }

    public static class Events
    {
        public static Func<bool, Task> OnDutyStatusChange;
    }

    public static class Utilities
    {
        public static bool IsPlayerPerformingTrafficStop() => Host.TrafficStop;

        // The callout forced is another product's; its name is kept.
        public static void ForceCallout(string callout)
        {
            Host.Print($"[FivePD] forcing callout {callout}");
            Host.Forced.Add(callout);
        }
    }
}

namespace FivePD.API.Utils
{
    public static class Vector3Extension
    {
        public static float DistanceTo(this Vector3 from, Vector3 to) => Vector3.Distance(from, to);
    }
}
