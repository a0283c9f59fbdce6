// Stand-in for CitizenFX.Core, FiveM's client API over GTA V: the members the add-ons call, on a flat
// world kept by Host. Peds, vehicles and blips are views of the state kept under their handle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Stubs;

namespace CitizenFX.Core
{
    public enum Control { FrontendCancel }
    public enum BlipColor { White, TrevorOrange }
    public enum BlipSprite { Standard, BigCircle, Ambulance }
    public enum VehicleSeat { Driver = -1, Passenger = 0, RightRear = 2, ExtraSeat1 = 3, ExtraSeat2 = 4, ExtraSeat3 = 5 }
    public enum LeaveVehicleFlags { None = 0, LeaveDoorOpen = 256 }
    public enum WeaponHash { Unarmed, Pistol, PistolMk2, AssaultRifle, AssaultRifleMk2, PumpShotgun, PumpShotgunMk2, SMGMk2 }
    public enum PedHash { RashkovskyCutscene = 1, Prisoner01, Prisoner01SMY, PrisMuscl01SMY, PrisGuard01SMM, ChinGoonCutscene, ChiCold01GMM, ChiGoon01GMM, ChiGoon02GMM, ChiBoss01GMM }
    public enum VehicleHash { PBus = 1, Baller, Baller2, Felon, Felon2, Sultan, Kuruma, Cognoscenti }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        // A point at this distance, in a random direction on the ground plane.
        public Vector3 Around(float distance)
        {
            var angle = Random.Shared.NextDouble() * 2 * Math.PI;
            return new Vector3(X + distance * (float)Math.Cos(angle), Y + distance * (float)Math.Sin(angle), Z);
        }

        public override string ToString() => $"({X:0.0}, {Y:0.0}, {Z:0.0})";
    }

    public abstract class BaseScript
    {
        protected event Func<Task> Tick { add => Host.AddTick(value); remove => Host.RemoveTick(value); }
        public static Task Delay(int msecs) => Host.Delay(msecs);
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Host.Print(message);
    }

    public class Model
    {
        public Model(int hash) { Hash = hash; }
        public Model(uint hash) : this((int)hash) { }
        public int Hash { get; }
        public Task<bool> Request(int timeout) { Host.Loaded.Add(Hash); return Task.FromResult(true); } // streamed in at once
    }

    public abstract class PoolObject
    {
        protected PoolObject(int handle) { Handle = handle; }
        public int Handle { get; }
        internal T Get<T>([CallerMemberName] string name = null) => Host.Entities[Handle].TryGetValue(name, out var value) && value != null ? (T)value : default;
        internal void Set(object value, [CallerMemberName] string name = null) => Host.Entities[Handle][name] = value;
        public bool Exists() => !Get<bool>("Deleted");
        /// <summary>
        /// Delete only sets a flag, so the entry stays in Host.Entities and World.GetAllPeds and
        /// GetAllVehicles still return deleted entities. In the game, a deleted entity leaves its
        /// pool.
        /// </summary>
        public void Delete() => Set(true, "Deleted");
        public override bool Equals(object other) => other is PoolObject o && o.Handle == Handle;
        public override int GetHashCode() => Handle;
    }

    public abstract class Entity : PoolObject
    {
        protected Entity(int handle) : base(handle) { }
        public virtual Vector3 Position { get => Get<Vector3>(); set => Set(value); }
        public Model Model => new Model(Get<int>());
        public bool IsPersistent { get => Get<bool>(); set => Set(value); }
        public Blip AttachedBlip => Get<Blip>();
        public Vector3 GetOffsetPosition(Vector3 offset) => Position + offset; // the stand-in has no headings
        public void MarkAsNoLongerNeeded() => IsPersistent = false;

        public Blip AttachBlip()
        {
            var blip = new Blip(Host.Create("Blip", Position, 0));
            blip.Set(this, "Entity");
            Set(blip, nameof(AttachedBlip));
            return blip;
        }
    }

    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }
        public Tasks Task => new Tasks(this);
        public WeaponCollection Weapons => new WeaponCollection(this);
        public override Vector3 Position { get => CurrentVehicle?.Position ?? base.Position; set => base.Position = value; }
        public Vehicle CurrentVehicle => Get<Vehicle>();
        public VehicleSeat SeatIndex => Get<VehicleSeat>();
        public bool IsPlayer => Get<bool>();
        public bool IsDead => Get<bool>();
        public bool IsBeingStunned { get => Get<bool>(); set => Set(value); }
        public bool AlwaysKeepTask { get => Get<bool>(); set => Set(value); }
        public bool BlockPermanentEvents { get => Get<bool>(); set => Set(value); }
        public int Accuracy { get => Get<int>(); set => Set(value); }
        public int Armor { get => Get<int>(); set => Set(value); }
        public string RelationshipGroup { get => Get<string>(); set => Set(value); }
        public void Kill() => Set(true, nameof(IsDead));
        public void Resurrect() => Set(false, nameof(IsDead));
        public bool IsInVehicle() => CurrentVehicle != null;
        public bool IsInVehicle(Vehicle vehicle) => vehicle.Equals(CurrentVehicle);
        public bool IsInRangeOf(Vector3 position, float range) => Vector3.Distance(Position, position) < range;

        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            Set(vehicle, nameof(CurrentVehicle));
            Set(seat, nameof(SeatIndex));
        }
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }
        /// <summary>
        /// Setting Speed only stores the value and never moves the vehicle, unlike the game, where
        /// it sets the forward speed. Movement here comes only from DriveTo, through Drive.
        /// </summary>
        public float Speed { get => Get<float>(); set => Set(value); }
        public bool IsSirenActive { get => Get<bool>(); set => Set(value); }
        public bool IsSirenSilent { get => Get<bool>(); set => Set(value); }
        public float EngineHealth => Get<float>();
        public bool IsDriveable => !Get<bool>("Undriveable");
        public int? OpenDoor => Get<int?>();
        public int? BurstTyre => Get<int?>();

        // Moves toward the target of its DriveTo at the speed given, for this much game time.
        internal void Drive(int ms)
        {
            if (Get<object>("DriveTo") is not Vector3 target) return;
            var left = Vector3.Distance(Position, target);
            var step = Get<float>("DriveSpeed") * ms / 1000f;
            Position = left <= step ? target : Position + (target - Position) * (step / left);
        }
    }

    public sealed class Blip : PoolObject
    {
        public Blip(int handle) : base(handle) { }
        public Vector3 Position => Get<Entity>("Entity")?.Position ?? Get<Vector3>();
        public BlipSprite Sprite { get => Get<BlipSprite>(); set => Set(value); }
        public BlipColor Color { get => Get<BlipColor>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public float Radius { get => Get<float>(); set => Set(value); }
        public int Alpha { get => Get<int>(); set => Set(value); }
    }

    // What a ped is told to do: the newest call is its current task, and Target what it was aimed at.
    public sealed class Tasks
    {
        readonly Ped ped;
        internal Tasks(Ped ped) { this.ped = ped; }
        public string Current => ped.Get<string>("Task");
        public object Target => ped.Get<object>("Target");

        void Do(object target = null, [CallerMemberName] string task = null)
        {
            ped.Set(task, "Task");
            ped.Set(target, "Target");
        }

        public void ClearAll() => Do(null, null);
        public void ClearAllImmediately() => Do(null, null);
        /// <summary>
        /// The duration is ignored, so the task stays current until another call replaces it, where
        /// the game ends it after the duration.
        /// </summary>
        public void HandsUp(int duration) => Do();
        public void Cower(int duration) => Do();
        public void WanderAround() => Do();
        public void FleeFrom(Ped ped) => Do(ped);
        public void ReactAndFlee(Ped ped) => Do(ped);
        public void FightAgainst(Ped ped) => Do(ped);
        public void VehicleShootAtPed(Ped ped) => Do(ped);
        public void AimAt(Entity target, int duration) => Do(target);
        public void TurnTo(Entity target) => Do(target);
        public void PlayAnimation(string dictionary, string name) => Do(name);

        /// <summary>
        /// The ped is placed at the point at once, where the game has it run there over time.
        /// </summary>
        public void RunTo(Vector3 position)
        {
            Do(position);
            ped.Position = position;
        }

        /// <summary>
        /// Radius and drivingStyle are ignored: Drive moves the vehicle in a straight line and
        /// stops exactly on the target, where the game follows roads and stops within the radius.
        /// </summary>
        public void DriveTo(Vehicle vehicle, Vector3 position, float radius, float speed, int drivingStyle)
        {
            Do(position);
            vehicle.Set(position, "DriveTo");
            vehicle.Set(speed, "DriveSpeed");
        }

        /// <summary>
        /// The ped is seated at once unless dead, where the game has it walk to the door and get in
        /// first.
        /// </summary>
        public void EnterVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            Do(vehicle);
            if (!ped.IsDead) ped.SetIntoVehicle(vehicle, seat);
        }

        public void LeaveVehicle(LeaveVehicleFlags flags = LeaveVehicleFlags.None)
        {
            Do();
            if (!ped.IsInVehicle()) return;
            ped.Position = ped.CurrentVehicle.Position;
            ped.Set(null, nameof(Ped.CurrentVehicle));
        }
    }

    public sealed class WeaponCollection
    {
        readonly Ped ped;
        internal WeaponCollection(Ped ped) { this.ped = ped; }
        public WeaponHash Current => ped.Get<WeaponHash>("Weapon");
        /// <summary>
        /// Ammo, equipNow and isAmmoLoaded are ignored, so the weapon always becomes current, where
        /// the game leaves it unequipped when equipNow is false.
        /// </summary>
        public void Give(WeaponHash weapon, int ammo, bool equipNow, bool isAmmoLoaded) => ped.Set(weapon, "Weapon");
    }

    public static class World
    {
        public static TimeSpan CurrentDayTime { get; set; }
        public static Vector3 GetNextPositionOnStreet(Vector3 position) => position; // the flat world is all street
        public static float GetDistance(Vector3 a, Vector3 b) => Vector3.Distance(a, b);
        public static Ped[] GetAllPeds() => All("Ped").Select(h => new Ped(h)).ToArray();
        public static Vehicle[] GetAllVehicles() => All("Vehicle").Select(h => new Vehicle(h)).ToArray();
        public static Task<Ped> CreatePed(Model model, Vector3 position) => Task.FromResult(new Ped(Host.Create("Ped", position, model.Hash)));
        static IEnumerable<int> All(string kind) => Host.Entities.Where(e => (string)e.Value["Kind"] == kind).Select(e => e.Key);
    }

    public static class Game
    {
        public static Ped PlayerPed => World.GetAllPeds().First(p => p.IsPlayer);
        public static bool IsControlPressed(int index, Control control) => Host.Pressed.Contains(control);
    }
}

namespace CitizenFX.Core.UI
{
    public static class Screen
    {
        public static void ShowNotification(string message) => Host.Print(message);
    }
}

namespace CitizenFX.Core.Native
{
    public enum Hash { REQUEST_MODEL }

    public static class Function
    {
        public static void Call(Hash hash, params object[] arguments) => Host.Loaded.Add((int)arguments[0]); // REQUEST_MODEL, the one hash called
    }

    public static class API
    {
        // A name's hash, by Jenkins' one-at-a-time hash; the name is kept so that its model can be told.
        public static int GetHashKey(string name)
        {
            uint hash = 0;
            foreach (var c in name.ToLowerInvariant()) { hash += c; hash += hash << 10; hash ^= hash >> 6; }
            hash += hash << 3; hash ^= hash >> 11; hash += hash << 15;
            Host.ModelNames[(int)hash] = name;
            return (int)hash;
        }

        /// <summary>
        /// Only names passed through GetHashKey are known, so any other hash gives false here,
        /// where the game checks its own model files.
        /// </summary>
        public static bool IsModelInCdimage(uint model) => Host.ModelNames.ContainsKey((int)model);
        public static bool IsModelAPed(uint model) =>
            Host.ModelNames.TryGetValue((int)model, out var name) && Regex.IsMatch(name, "^(([asgu]|mp)_[mf]_|ig_|cs_|csb_)", RegexOptions.IgnoreCase);

        // As in the game, nothing is created of a model not yet requested: the handle is 0.
        public static int CreateVehicle(uint model, float x, float y, float z, float heading, bool isNetwork, bool netMissionEntity) =>
            Host.Loaded.Contains((int)model) ? Host.Create("Vehicle", new Vector3(x, y, z), (int)model) : 0;

        // Seat -2 is the first free seat, from the driver's on.
        public static int CreatePedInsideVehicle(int vehicle, int pedType, uint model, int seat, bool isNetwork, bool scriptHostPed)
        {
            var car = new Vehicle(vehicle);
            var taken = World.GetAllPeds().Where(p => p.IsInVehicle(car)).Select(p => (int)p.SeatIndex).ToList();
            var ped = new Ped(Host.Create("Ped", car.Position, (int)model));
            ped.SetIntoVehicle(car, (VehicleSeat)(seat == -2 ? Enumerable.Range(-1, 16).First(s => !taken.Contains(s)) : seat));
            return ped.Handle;
        }

        public static void SetVehicleEngineHealth(int vehicle, float health) => new Vehicle(vehicle).Set(health, nameof(Vehicle.EngineHealth));
        public static void SetVehicleDoorOpen(int vehicle, int door, bool loose, bool openInstantly) => new Vehicle(vehicle).Set(door, nameof(Vehicle.OpenDoor));
        public static void SetVehicleTyreBurst(int vehicle, int tyre, bool onRim, float damage) => new Vehicle(vehicle).Set(tyre, nameof(Vehicle.BurstTyre));
        public static void SetVehicleUndriveable(int vehicle, bool toggle) => new Vehicle(vehicle).Set(toggle, "Undriveable");
    }
}
