// A stand-in for RimWorld's Verse namespace, not the game: defs, the game with its maps, pawns and things,
// translation, messages and the log, written from what the mod and its host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
    }

    public class ThingDef : Def
    {
    }

    public class MentalStateDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
    }

    public class JobDef : Def
    {
        public Type driverClass;
    }

    public class MainButtonDef : Def
    {
        public Type tabWindowClass;
        public int order;
        private MainTabWindow tabWindow;

        public MainTabWindow TabWindow => tabWindow ??= (MainTabWindow)Activator.CreateInstance(tabWindowClass);
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly Dictionary<string, T> defsByName = new Dictionary<string, T>();

        public static IEnumerable<T> AllDefs => defsByName.Values;

        public static void Add(T def)
        {
            defsByName[def.defName] = def;
        }

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            if (defsByName.TryGetValue(defName, out T def))
            {
                return def;
            }
            if (errorOnFail)
            {
                Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute
    {
    }

    public static class Log
    {
        /// <summary>
        /// All three levels only write the text to the console; RimWorld's Log keeps its entries in
        /// the in-game log window.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine(text);
        public static void Error(string text) => Console.WriteLine(text);
    }

    public static class Messages
    {
        /// <summary>
        /// Both overloads only print the text and ignore the target, the message type and the
        /// historical flag, while RimWorld shows the message on screen.
        /// </summary>
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Console.WriteLine(text);
        public static void Message(string text, TargetInfo lookTargets, MessageTypeDef def, bool historical = true) => Console.WriteLine(text);
    }

    public static class Rand
    {
        private static System.Random random = new System.Random();

        public static int Seed
        {
            set => random = new System.Random(value);
        }

        public static float Value => (float)random.NextDouble();

        public static bool Chance(float chance) => Value < chance;

        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    }

    public static class Current
    {
        public static Game Game;
    }

    public static class Find
    {
        public static TickManager TickManager => Current.Game?.tickManager;
        public static List<Map> Maps => Current.Game == null ? new List<Map>() : Current.Game.Maps;
    }

    public interface IExposable
    {
        void ExposeData();
    }

    /// <summary>
    /// A new game makes one of each GameComponent subclass through its (Game) constructor. Only the tick
    /// count and the components are saved; maps stay with the host.
    /// </summary>
    public class Game : IExposable
    {
        public readonly TickManager tickManager = new TickManager();
        public readonly List<Map> Maps = new List<Map>();
        public readonly List<GameComponent> components;

        public Game()
        {
            components = GenTypes.AllTypes
                .Where(type => type.IsSubclassOf(typeof(GameComponent)) && !type.IsAbstract)
                .Select(type => (GameComponent)Activator.CreateInstance(type, this))
                .ToList();
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void ExposeData()
        {
            int ticks = tickManager.TicksGame;
            Scribe_Values.Look(ref ticks, "ticksGame");
            tickManager.TicksGame = ticks;
            foreach (GameComponent component in components)
            {
                Scribe.LookExisting(component, component.GetType().FullName);
            }
        }
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick()
        {
        }

        public virtual void ExposeData()
        {
        }
    }

    public class TickManager
    {
        public int TicksGame { get; internal set; }

        /// <summary>
        /// Advances the count and ticks the game components only, while RimWorld's tick manager
        /// also ticks maps, the world and their things.
        /// </summary>
        public void DoSingleTick()
        {
            TicksGame++;
            foreach (GameComponent component in Current.Game.components)
            {
                component.GameComponentTick();
            }
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x;
        public int y;
        public int z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 cell, Map map) => cell.x >= 0 && cell.z >= 0 && cell.x < map.Size.x && cell.z < map.Size.z;
        /// <summary>
        /// Checks bounds alone, while RimWorld's Standable also requires a walkable cell without
        /// impassable things.
        /// </summary>
        public static bool Standable(this IntVec3 cell, Map map) => cell.InBounds(map);
    }

    public class Map
    {
        public readonly IntVec3 Size;
        public readonly MapPawns mapPawns = new MapPawns();
        public readonly ListerThings listerThings = new ListerThings();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
    }

    public struct TargetInfo
    {
        public readonly IntVec3 Cell;
        public readonly Map Map;

        public TargetInfo(IntVec3 cell, Map map)
        {
            Cell = cell;
            Map = map;
        }
    }

    public struct LocalTargetInfo
    {
        public readonly Thing Thing;

        public LocalTargetInfo(Thing thing)
        {
            Thing = thing;
        }

        public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo(thing);
    }

    public struct DamageInfo
    {
        public readonly float Amount;
        public readonly Thing Instigator;

        public DamageInfo(float amount, Thing instigator)
        {
            Amount = amount;
            Instigator = instigator;
        }
    }

    public class DamageWorker
    {
        public class DamageResult
        {
            public float totalDamageDealt;
        }
    }

    public class Thing
    {
        private static int nextId = 1;
        public readonly int thingIDNumber = nextId++;
        public ThingDef def;
        public int HitPoints = 100;
        public IntVec3 Position;
        public Map Map;

        public bool Spawned => Map != null;

        /// <summary>
        /// Deals what the hit points can take; a thing at 0 hit points absorbs the rest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DamageWorker.DamageResult TakeDamage(DamageInfo dinfo)
        {
            // Damage comes straight off hit points, rounded and capped at what is left, with no
            // armor, health or death handling as in RimWorld.
            int dealt = Math.Min(HitPoints, Mathf.RoundToInt(Math.Max(0f, dinfo.Amount)));
            HitPoints -= dealt;
            return new DamageWorker.DamageResult { totalDamageDealt = dealt };
        }

        public void DeSpawn()
        {
            Map.listerThings.AllThings.Remove(this);
            if (this is Pawn pawn)
            {
                Map.mapPawns.AllPawnsSpawned.Remove(pawn);
            }
            Map = null;
        }
    }

    public class ThingWithComps : Thing
    {
    }

    public class Projectile : ThingWithComps
    {
        protected Thing launcher;

        public void Launch(Thing launcher)
        {
            this.launcher = launcher;
        }

        public void Impact(Thing hitThing, float damage)
        {
            hitThing.TakeDamage(new DamageInfo(damage, this));
        }
    }

    public enum PawnRole { Colonist, Slave, Prisoner, Stranger }

    public class RaceProperties
    {
        public bool Humanlike;
        public bool Animal => !Humanlike;
    }

    public class Pawn : ThingWithComps
    {
        public readonly string Name;
        public PawnRole role;
        public readonly RaceProperties RaceProps;
        public bool Dead;
        public bool Downed;
        public MentalStateDef MentalStateDef;
        public readonly Pawn_RelationsTracker relations;
        public readonly Pawn_SkillTracker skills;
        public readonly Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public readonly Pawn_CarryTracker carryTracker;
        public readonly Pawn_JobTracker jobs;

        public Pawn(string name, PawnRole role = PawnRole.Colonist, bool humanlike = true)
        {
            Name = name;
            this.role = role;
            RaceProps = new RaceProperties { Humanlike = humanlike };
            relations = new Pawn_RelationsTracker(this);
            skills = new Pawn_SkillTracker(this);
            carryTracker = new Pawn_CarryTracker(this);
            jobs = new Pawn_JobTracker(this);
        }

        public string LabelShortCap => Name;
        public bool IsColonist => role == PawnRole.Colonist;
        public bool IsSlaveOfColony => role == PawnRole.Slave;
        public bool IsPrisonerOfColony => role == PawnRole.Prisoner;
        public bool DeadOrDowned => Dead || Downed;
        public bool InMentalState => MentalStateDef != null;
        public JobDef CurJobDef => jobs.curJob?.def;
    }

    public enum ThingPlaceMode { Direct, Near }

    public class Pawn_CarryTracker
    {
        private readonly Pawn pawn;

        public Pawn_CarryTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        public Thing CarriedThing { get; private set; }

        public void TryStartCarry(Thing thing)
        {
            if (thing.Spawned)
            {
                thing.DeSpawn();
            }
            CarriedThing = thing;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = CarriedThing;
            // The placement mode is ignored and the thing lands exactly on dropLoc, while
            // RimWorld's drop looks for a free cell near it.
            if (resultingThing == null || pawn.Map == null || !dropLoc.InBounds(pawn.Map))
            {
                resultingThing = null;
                return false;
            }
            CarriedThing = null;
            GenSpawn.Spawn(resultingThing, dropLoc, pawn.Map);
            return true;
        }
    }

    public enum WipeMode { Vanish }

    public static class GenSpawn
    {
        /// <summary>
        /// wipeMode is ignored, while RimWorld's spawn can clear things already standing there.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            newThing.Position = loc;
            newThing.Map = map;
            map.listerThings.AllThings.Add(newThing);
            if (newThing is Pawn pawn)
            {
                map.mapPawns.AllPawnsSpawned.Add(pawn);
            }
            return newThing;
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// Always makes a plain Thing, while RimWorld builds the def's own thing class.
        /// </summary>
        public static Thing MakeThing(ThingDef def) => new Thing { def = def };
    }

    public static class CellFinder
    {
        /// <summary>
        /// Tests only distance, bounds and the validator, and gives back root on a miss, while
        /// RimWorld's version also wants a standable cell reachable from root.
        /// </summary>
        public static bool TryRandomClosewalkCellNear(IntVec3 root, Map map, int radius, out IntVec3 result, Predicate<IntVec3> extraValidator = null)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                IntVec3 cell = new IntVec3(root.x + Rand.RangeInclusive(-radius, radius), 0, root.z + Rand.RangeInclusive(-radius, radius));
                if (cell.DistanceTo(root) <= radius && cell.InBounds(map) && (extraValidator == null || extraValidator(cell)))
                {
                    result = cell;
                    return true;
                }
            }
            result = root;
            return false;
        }
    }

    public struct NamedArgument
    {
        public readonly object arg;
        public readonly string label;

        public NamedArgument(object arg, string label)
        {
            this.arg = arg;
            this.label = label;
        }
    }

    public struct TaggedString
    {
        private readonly string text;

        public TaggedString(string text)
        {
            this.text = text;
        }

        public override string ToString() => text ?? string.Empty;
        public static implicit operator string(TaggedString taggedString) => taggedString.ToString();
        public static implicit operator TaggedString(string text) => new TaggedString(text);
    }

    /// <summary>
    /// Keyed strings from the loaded mods' Languages/English/Keyed files; a missing key comes back as
    /// the key itself.
    /// </summary>
    public static class Translator
    {
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static TaggedString Translate(this string key)
        {
            return Keyed.TryGetValue(key, out string text) ? text : key;
        }

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = key.Translate();
            foreach (NamedArgument arg in args)
            {
                text = text.Replace("{" + arg.label + "}", Convert.ToString(arg.arg, System.Globalization.CultureInfo.InvariantCulture));
            }
            return text;
        }

        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string text) => string.IsNullOrEmpty(text);
        public static string CapitalizeFirst(this string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        public static string ToCommaList(this IEnumerable<string> items) => string.Join(", ", items);
    }

    public static class GenCollection
    {
        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source)
        {
            List<T> items = source.ToList();
            for (int i = items.Count - 1; i > 0; i--)
            {
                int j = Rand.RangeInclusive(0, i);
                (items[i], items[j]) = (items[j], items[i]);
            }
            return items;
        }
    }
}
