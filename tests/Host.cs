using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RimRelations;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RimRelations.Tests
{
    /// <summary>
    /// Plays the game's part for the tests: loads the mod once from the repo root, starts games with
    /// colonists on one map and captures what is written to standard output.
    /// </summary>
    public static class Host
    {
        public static readonly string SettingsFolder = Path.Combine(Path.GetTempPath(), "RimRelationsTests" + Environment.ProcessId);
        public static readonly string LoadLog;

        static Host()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "About", "About.xml")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            LoadedModManager.SettingsFolder = SettingsFolder;
            LoadLog = Capture(() => LoadedModManager.LoadMod(root, typeof(RimRelationsMod).Assembly));
        }

        /// <summary>
        /// A new game with default settings, a 40x40 map and the named colonists two cells apart.
        /// </summary>
        public static Pawn[] NewGame(params string[] names)
        {
            RimRelationsSettings defaults = new RimRelationsSettings();
            foreach (FieldInfo field in typeof(RimRelationsSettings).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                field.SetValue(RimRelationsSettingsUtility.Settings, field.GetValue(defaults));
            }
            Rand.Seed = 1;
            Current.Game = new Game();
            Map map = new Map(40, 40);
            Current.Game.Maps.Add(map);
            return names.Select((name, index) => (Pawn)GenSpawn.Spawn(new Pawn(name), new IntVec3(10 + index * 2, 0, 10), map)).ToArray();
        }

        public static string Capture(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        public static T Def<T>(string defName) where T : Def => DefDatabase<T>.GetNamed(defName);

        public static BondProfile Profile(Pawn first, Pawn second) => RimRelationsUtility.Component.TryGet(first, second);
    }
}
