// Stand-in for the game and Script Hook V .NET (v3 API), not the real ones: only the members that the
// scripts call, a small world, and the host that loads the scripts and feeds them ticks and keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA.Math;
using GTA.Native;

namespace GTA.Math
{
    /// <summary>
    /// Unlike the game, where the scripts' native calls act on the world, this stub prints every
    /// call and keeps no state for any hash but these three. Only a requested asset name, a counter
    /// of started effects and a handle lookup are kept, and every other call returns the default of
    /// T.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new Vector3();

        public float DistanceToSquared(Vector3 other)
            => (X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", X, Y, Z);
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        REQUEST_NAMED_PTFX_ASSET, HAS_NAMED_PTFX_ASSET_LOADED, USE_PARTICLE_FX_ASSET,
        START_PARTICLE_FX_LOOPED_ON_ENTITY, SET_PED_COMPONENT_VARIATION, DOES_ENTITY_EXIST
    }

    public class InputArgument
    {
        private readonly object _value;

        private InputArgument(object value) { _value = value; }

        public static implicit operator InputArgument(string value) => new InputArgument(value);
        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(Entity value) => new InputArgument(value.Handle);

        public override string ToString() => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public static class Function
    {
        private static readonly HashSet<string> Requested = new HashSet<string>(), Loaded = new HashSet<string>();
        private static int _lastFx;

        public static void Call(Hash hash, params InputArgument[] arguments) => Call<object>(hash, arguments);

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            Console.WriteLine(hash + "(" + string.Join(", ", arguments.Select(a => a.ToString())) + ")");
            object result = default(T);
            if (hash == Hash.REQUEST_NAMED_PTFX_ASSET) Requested.Add(arguments[0].ToString());
            if (hash == Hash.HAS_NAMED_PTFX_ASSET_LOADED) result = Loaded.Contains(arguments[0].ToString());
            if (hash == Hash.START_PARTICLE_FX_LOOPED_ON_ENTITY) result = ++_lastFx;
            if (hash == Hash.DOES_ENTITY_EXIST) result = World.Entities.Any(e => e.Handle.ToString() == arguments[0].ToString());
            return (T)result;
        }

        // A frame passes: every requested asset has streamed in.
        internal static void NextFrame() => Loaded.UnionWith(Requested);
    }
}

namespace GTA.UI
{
    public static class Screen
    {
        /// <summary>
        /// The duration is ignored and the text goes to standard output instead of the screen,
        /// while the real call shows the subtitle in game for that many milliseconds.
        /// </summary>
        public static void ShowSubtitle(string message, int duration) => Console.WriteLine("subtitle: " + message);
    }
}

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;
        public event KeyEventHandler KeyDown, KeyUp;

        /// <summary>
        /// Here Yield returns at once after marking every requested asset as loaded, whereas the
        /// real Script.Yield pauses the script until the next game frame.
        /// </summary>
        public static void Yield() => Function.NextFrame();

        internal void OnTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        internal void OnKeyUp(KeyEventArgs e) => KeyUp?.Invoke(this, e);
    }

    public struct Model
    {
        // Jenkins one-at-a-time over the lower-cased name.
        public Model(string name)
        {
            uint hash = 0;
            foreach (char c in name.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            Hash = unchecked((int)hash);
        }

        public int Hash { get; }
    }

    public enum Bone { }

    public class Entity
    {
        private static int _lastHandle;

        public int Handle { get; } = ++_lastHandle;
        public Model Model { get; internal set; }
        public Vector3 Position { get; internal set; }

        private bool _attached;

        public bool Exists() => World.Entities.Contains(this);

        public bool IsAttached() => _attached;

        /// <summary>
        /// Position and rotation are only printed and the rotation is ignored; the real call
        /// attaches the entity to the ped's bone in the game world, while here it only sets the
        /// flag read by IsAttached.
        /// </summary>
        public void AttachTo(PedBone bone, Vector3 position, Vector3 rotation)
        {
            _attached = true;
            Console.WriteLine("attach " + Handle + " to ped " + bone.Owner.Handle + " bone " + (int)bone.Id + " at " + position);
        }
    }

    public class Prop : Entity { }

    public class Ped : Entity
    {
        public PedBoneCollection Bones => new PedBoneCollection { Owner = this };
    }

    public class PedBoneCollection
    {
        internal Ped Owner;

        public PedBone this[Bone id] => new PedBone { Owner = Owner, Id = id };
    }

    public class PedBone
    {
        internal Ped Owner;
        internal Bone Id;
    }

    public class Player
    {
        public Ped Character { get; internal set; }
    }

    public static class Game
    {
        public static int GameTime { get; internal set; }
        public static Player Player { get; } = new Player();
    }

    public static class World
    {
        internal static readonly List<Entity> Entities = new List<Entity>();

        public static Prop[] GetNearbyProps(Vector3 position, float radius) => Nearby<Prop>(position, radius);
        public static Ped[] GetNearbyPeds(Vector3 position, float radius) => Nearby<Ped>(position, radius);

        private static T[] Nearby<T>(Vector3 position, float radius) where T : Entity
            => Entities.OfType<T>().Where(e => e.Position.DistanceToSquared(position) <= radius * radius).ToArray();

        internal static T Add<T>(T entity, string[] words) where T : Entity
        {
            entity.Model = new Model(words[1]);
            var xyz = words.Skip(2).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
            entity.Position = new Vector3(xyz[0], xyz[1], xyz[2]);
            Entities.Add(entity);
            return entity;
        }
    }

    // The host's part: loads the scripts in its own folder, then reads commands from standard input.
    internal static class Host
    {
        private static readonly List<Script> Scripts = new List<Script>();

        private static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(Path.Combine(folder, ".."));
            Game.Player.Character = World.Add(new Ped(), new[] { "ped", "player_zero", "0", "0", "0" });
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
                foreach (var type in Assembly.LoadFrom(file).GetTypes().Where(t => t.IsSubclassOf(typeof(Script)) && !t.IsAbstract))
                    Run(() => Scripts.Add((Script)Activator.CreateInstance(type)));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case "prop": Run(() => Console.WriteLine("prop " + World.Add(new Prop(), words).Handle)); break;
                    case "ped": Run(() => Console.WriteLine("ped " + World.Add(new Ped(), words).Handle)); break;
                    case "wait":
                        Run(() =>
                        {
                            Game.GameTime += int.Parse(words[1]);
                            Function.NextFrame();
                            Scripts.ForEach(s => Run(s.OnTick));
                        });
                        break;
                    case "key":
                        Run(() =>
                        {
                            var e = new KeyEventArgs((Keys)Enum.Parse(typeof(Keys), words[1], true));
                            Scripts.ForEach(s => Run(() => s.OnKeyDown(e)));
                            Scripts.ForEach(s => Run(() => s.OnKeyUp(e)));
                        });
                        break;
                    default: Console.WriteLine("commands: prop MODEL X Y Z, ped MODEL X Y Z, wait MS, key NAME"); break;
                }
            }
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { Console.WriteLine("error: " + (ex.InnerException ?? ex).Message); }
        }
    }
}
