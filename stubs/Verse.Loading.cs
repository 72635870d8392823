// A stand-in for RimWorld's mod loading and saving, not the game's: it reads a mod folder as the game does
// (keyed strings, defs, Mod classes, static constructors) and saves IExposable objects to XML and back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }

    public enum LookMode { Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        private static XmlElement curNode;
        private static List<IExposable> loadedObjects;

        public static void SaveToFile(IExposable root, string path, string rootName)
        {
            XmlDocument document = new XmlDocument();
            curNode = document.CreateElement(rootName);
            document.AppendChild(curNode);
            mode = LoadSaveMode.Saving;
            try
            {
                root.ExposeData();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                document.Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        /// <summary>
        /// Reads every value in one pass, then runs ExposeData once more in PostLoadInit on the root and on
        /// each object the load made.
        /// </summary>
        public static void LoadFromFile(IExposable root, string path)
        {
            XmlDocument document = new XmlDocument();
            document.Load(path);
            curNode = document.DocumentElement;
            loadedObjects = new List<IExposable>();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                root.ExposeData();
                // The game runs a ResolvingCrossRefs pass between LoadingVars and PostLoadInit,
                // but this stub has no such mode, so nothing saved as a reference by ID is ever
                // resolved.
                mode = LoadSaveMode.PostLoadInit;
                foreach (IExposable loaded in loadedObjects)
                {
                    loaded.ExposeData();
                }
                root.ExposeData();
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        internal static XmlElement Child(string label) => curNode.ChildNodes.OfType<XmlElement>().FirstOrDefault(element => element.Name == label);

        internal static XmlElement AddChild(string label, string text = null)
        {
            XmlElement element = curNode.OwnerDocument.CreateElement(label);
            if (text != null)
            {
                element.InnerText = text;
            }
            curNode.AppendChild(element);
            return element;
        }

        internal static bool IsNull(XmlElement element) => element == null || element.GetAttribute("IsNull") == "True";

        internal static void Inside(XmlElement element, Action action)
        {
            XmlElement parent = curNode;
            curNode = element;
            try
            {
                action();
            }
            finally
            {
                curNode = parent;
            }
        }

        internal static T MakeDeep<T>(XmlElement element)
        {
            if (IsNull(element))
            {
                return default;
            }
            // This always makes an instance of T itself, and SaveDeep writes no Class attribute,
            // while the game records the runtime type in a Class attribute and makes that subclass
            // on load.
            T target = (T)Activator.CreateInstance(typeof(T), true);
            Inside(element, ((IExposable)target).ExposeData);
            loadedObjects.Add((IExposable)target);
            return target;
        }

        internal static void SaveDeep(string label, IExposable target)
        {
            XmlElement element = AddChild(label);
            if (target == null)
            {
                element.SetAttribute("IsNull", "True");
                return;
            }
            Inside(element, target.ExposeData);
        }

        /// <summary>
        /// Saves or fills an object the caller already holds, under its own node.
        /// </summary>
        internal static void LookExisting(IExposable target, string label)
        {
            if (mode == LoadSaveMode.Saving)
            {
                SaveDeep(label, target);
            }
            else if (mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Child(label);
                if (element != null)
                {
                    Inside(element, target.ExposeData);
                }
            }
            else if (mode == LoadSaveMode.PostLoadInit)
            {
                target.ExposeData();
            }
        }
    }

    internal static class ParseHelper
    {
        internal static object FromString(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public static class Scribe_Values
    {
        /// <summary>
        /// A value equal to its default is not written, and a missing one loads as the default.
        /// </summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // A null value writes nothing here, so it loads back as defaultValue, while the game
            // writes an element marked IsNull and loads null. This stub also has no forceSave
            // argument to write a value equal to the default.
            if (Scribe.mode == LoadSaveMode.Saving && value != null && !EqualityComparer<T>.Default.Equals(value, defaultValue))
            {
                Scribe.AddChild(label, ParseHelper.ToText(value));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.Child(label);
                value = element == null ? defaultValue : (T)ParseHelper.FromString(element.InnerText, typeof(T));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                Scribe.SaveDeep(label, target);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = Scribe.MakeDeep<T>(Scribe.Child(label));
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                XmlElement element = Scribe.AddChild(label);
                if (list == null)
                {
                    element.SetAttribute("IsNull", "True");
                    return;
                }
                List<T> items = list;
                Scribe.Inside(element, () =>
                {
                    foreach (T item in items)
                    {
                        if (lookMode == LookMode.Deep)
                        {
                            Scribe.SaveDeep("li", (IExposable)item);
                        }
                        else
                        {
                            Scribe.AddChild("li", ParseHelper.ToText(item));
                        }
                    }
                });
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement element = Scribe.Child(label);
                list = Scribe.IsNull(element) ? null : element.ChildNodes.OfType<XmlElement>()
                    .Select(item => lookMode == LookMode.Deep ? Scribe.MakeDeep<T>(item) : (T)ParseHelper.FromString(item.InnerText, typeof(T)))
                    .ToList();
            }
        }
    }

    public static class GameDataSaveLoader
    {
        public static void SaveGame(string path) => Scribe.SaveToFile(Current.Game, path, "savegame");

        /// <summary>
        /// Starts a new game and loads the saved ticks and components into it.
        /// </summary>
        public static void LoadGame(string path)
        {
            Current.Game = new Game();
            Scribe.LoadFromFile(Current.Game, path);
        }
    }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly string PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            string about = Path.Combine(rootDir, "About", "About.xml");
            if (!File.Exists(about))
            {
                PackageId = Path.GetFileName(rootDir);
                return;
            }
            XmlDocument document = new XmlDocument();
            document.Load(about);
            // The id is kept as written, while the game lower-cases the package id of a mod.
            PackageId = document.DocumentElement["packageId"]?.InnerText;
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        protected Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                if (File.Exists(modSettings.FilePath))
                {
                    Scribe.LoadFromFile(modSettings, modSettings.FilePath);
                }
            }
            return (T)modSettings;
        }

        public void WriteSettings() => modSettings?.Write();

        public virtual string SettingsCategory() => string.Empty;

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;

        internal string FilePath => Path.Combine(LoadedModManager.SettingsFolder, "Mod_" + Mod.Content.PackageId + "_" + GetType().Name + ".xml");

        public virtual void ExposeData()
        {
        }

        public void Write() => Scribe.SaveToFile(this, FilePath, "SettingsBlock");
    }

    /// <summary>
    /// Loads the stand-in's own Core folder, then the mod, in the game's order: keyed strings, Mod
    /// classes, defs, DefOf fields, static constructors. The game finds a mod's assemblies in its
    /// Assemblies folder; here the host hands them in.
    /// </summary>
    public static class LoadedModManager
    {
        public static string SettingsFolder = Path.Combine(Path.GetTempPath(), "RimWorldStandIn", "Config");
        internal static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(Game).Assembly };
        private static readonly List<Mod> mods = new List<Mod>();

        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();

        public static void LoadMod(string rootDir, Assembly assembly)
        {
            Assemblies.Add(assembly);
            List<(ModContentPack content, Assembly assembly)> packs = new List<(ModContentPack, Assembly)>
            {
                (new ModContentPack(Path.Combine(AppContext.BaseDirectory, "Core")), typeof(Game).Assembly),
                (new ModContentPack(rootDir), assembly)
            };
            foreach ((ModContentPack content, Assembly _) in packs)
            {
                foreach (string file in XmlFiles(Path.Combine(content.RootDir, "Languages", "English", "Keyed")))
                {
                    foreach (XmlElement entry in Load(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        Translator.Keyed[entry.Name] = entry.InnerText;
                    }
                }
            }
            foreach ((ModContentPack content, Assembly modAssembly) in packs)
            {
                foreach (Type type in modAssembly.GetTypes().Where(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract))
                {
                    mods.Add((Mod)Activator.CreateInstance(type, content));
                }
            }
            foreach ((ModContentPack content, Assembly _) in packs)
            {
                foreach (string file in XmlFiles(Path.Combine(content.RootDir, "Defs")))
                {
                    foreach (XmlElement element in Load(file).DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        Type defType = GenTypes.GetTypeInAnyAssembly(element.Name);
                        typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("Add").Invoke(null, new[] { FromXml(element, defType) });
                    }
                }
            }
            foreach (Type defOf in GenTypes.AllTypes.Where(type => type.IsDefined(typeof(DefOf))))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    field.SetValue(null, typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamed").Invoke(null, new object[] { field.Name, true }));
                }
            }
            // Static constructors run only for marked types in the mod's own assembly, while the
            // game runs every type marked StaticConstructorOnStartup in all loaded assemblies.
            foreach (Type type in assembly.GetTypes().Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        private static IEnumerable<string> XmlFiles(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories).OrderBy(file => file) : Enumerable.Empty<string>();
        }

        private static XmlDocument Load(string file)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return document;
        }

        /// <summary>
        /// Each child element sets the public field of its name; a list takes one li per item.
        /// </summary>
        private static object FromXml(XmlElement element, Type type)
        {
            if (type == typeof(Type))
            {
                return GenTypes.GetTypeInAnyAssembly(element.InnerText);
            }
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
            {
                return ParseHelper.FromString(element.InnerText, type);
            }
            // A field of a Def type gets a new def filled from the element's children, while the
            // game reads the element's text as a defName and resolves it to the def already in the
            // database.
            object result = Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                foreach (XmlElement item in element.ChildNodes.OfType<XmlElement>())
                {
                    ((System.Collections.IList)result).Add(FromXml(item, type.GetGenericArguments()[0]));
                }
                return result;
            }
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                // An unknown field throws here and stops the whole load, while the game logs an
                // XML error for that element and goes on.
                FieldInfo field = type.GetField(child.Name) ?? throw new InvalidOperationException(type.Name + " has no field " + child.Name);
                field.SetValue(result, FromXml(child, field.FieldType));
            }
            return result;
        }
    }

    internal static class GenTypes
    {
        internal static IEnumerable<Type> AllTypes => LoadedModManager.Assemblies.Distinct().SelectMany(assembly => assembly.GetTypes());

        internal static Type GetTypeInAnyAssembly(string name)
        {
            return AllTypes.FirstOrDefault(type => type.FullName == name)
                ?? AllTypes.FirstOrDefault(type => type.Name == name && (type.Namespace == "Verse" || type.Namespace == "Verse.AI" || type.Namespace == "RimWorld"));
        }
    }
}
