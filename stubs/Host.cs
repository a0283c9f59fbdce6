// Stand-in for the game itself (FiveM's client over GTA V) and the player at it: the game clock and
// frames that drive every Tick handler and BaseScript.Delay, the entities kept under their handles,
// what the player presses, and the console where all that the player would see is written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CitizenFX.Core;
using FivePD.API;
using MenuAPI;

namespace Stubs
{
    public static class Host
    {
        public const int FrameMs = 100;
        public static long Now { get; private set; }
        public static readonly List<string> Log = new List<string>();
        public static readonly HashSet<Control> Pressed = new HashSet<Control>();
        public static bool TrafficStop;
        public static readonly List<string> Forced = new List<string>();

        internal static readonly SortedDictionary<int, Dictionary<string, object>> Entities = new SortedDictionary<int, Dictionary<string, object>>();
        internal static readonly Dictionary<int, string> ModelNames = new Dictionary<int, string>();
        internal static readonly HashSet<int> Loaded = new HashSet<int>();
        static readonly List<Func<Task>> ticks = new List<Func<Task>>();
        static readonly Dictionary<Func<Task>, Task> running = new Dictionary<Func<Task>, Task>();
        static readonly PriorityQueue<TaskCompletionSource, (long, long)> delays = new PriorityQueue<TaskCompletionSource, (long, long)>();
        static readonly Queue<Action> posted = new Queue<Action>();
        static readonly Frames context = new Frames();
        static long sequence;
        static int lastHandle;

        public static IEnumerable<Func<Task>> Ticks => ticks;

        // A new world with only the player in it, at the given position.
        public static Ped Reset(Vector3 player)
        {
            Now = 0;
            Entities.Clear(); ticks.Clear(); running.Clear(); delays.Clear(); posted.Clear();
            Log.Clear(); Loaded.Clear(); Pressed.Clear(); Forced.Clear(); MenuController.Menus.Clear();
            TrafficStop = false;
            Events.OnDutyStatusChange = null;
            World.CurrentDayTime = TimeSpan.FromHours(22);
            var ped = new Ped(Create("Ped", player, 0));
            ped.Set(true, nameof(Ped.IsPlayer));
            return ped;
        }

        // FivePD's part: every Plugin in the assembly is created, through its non-public constructor.
        public static List<Plugin> LoadPlugins(Assembly assembly) =>
            assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Plugin)) && !t.IsAbstract)
                .Select(t => (Plugin)Activator.CreateInstance(t, true)).ToList();

        // The player's part: picks the item with this text in the last menu that holds one.
        public static void Pick(string text)
        {
            var menu = MenuController.Menus.Last(m => m.Items.Any(i => i.Text == text));
            Print($"[player] picks {menu.Name} > {text}");
            menu.Select(menu.Items.First(i => i.Text == text));
        }

        // Runs frames until `until` holds or `ms` of game time have passed; says whether it holds.
        public static bool Run(int ms, Func<bool> until = null)
        {
            for (long end = Now + ms; Now < end && until?.Invoke() != true;) Frame();
            return until?.Invoke() ?? true;
        }

        public static void Frame()
        {
            var outer = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Now += FrameMs;
                while (delays.TryPeek(out _, out var due) && due.Item1 <= Now) delays.Dequeue().SetResult();
                Drain();
                foreach (var vehicle in World.GetAllVehicles()) vehicle.Drive(FrameMs);
                foreach (var tick in ticks.ToArray())
                {
                    if (!ticks.Contains(tick) || running.TryGetValue(tick, out var previous) && !previous.IsCompleted) continue;
                    if (previous?.IsFaulted == true) Print(previous.Exception.InnerException.ToString());
                    try { running[tick] = tick(); }
                    catch (Exception e) { Print(e.ToString()); }
                    Drain();
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(outer); }
        }

        public static void Print(string line)
        {
            Log.Add(line);
            Console.WriteLine($"[{Now / 1000.0,7:0.0}s] {line}");
        }

        internal static Task Delay(int ms)
        {
            var delay = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            delays.Enqueue(delay, (Now + ms, sequence++));
            return delay.Task;
        }

        internal static void AddTick(Func<Task> tick) => ticks.Add(tick);
        internal static void RemoveTick(Func<Task> tick) => ticks.Remove(tick);

        internal static int Create(string kind, Vector3 position, int model)
        {
            Entities[++lastHandle] = new Dictionary<string, object> { ["Kind"] = kind, ["Position"] = position, ["Model"] = model, ["IsPersistent"] = true };
            return lastHandle;
        }

        static void Drain()
        {
            while (posted.TryDequeue(out var work))
            {
                try { work(); }
                catch (Exception e) { Print(e.ToString()); }
            }
        }

        // The game's one script thread: what an await resumes is run by the frames, in order.
        sealed class Frames : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
        }
    }
}
