// The game's stand-in, the host's part: loads a mod folder the game's way (About, assemblies, the Mod
// classes with their settings, keyed strings, the host's defs with the mod's patches applied, DefOf
// fields, designators, then the static constructors), and keeps mod settings in the config folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Xml.XPath;
using UnityEngine;

namespace Verse
{
    public class ModMetaData
    {
        public string Name;
        public string PackageId;
    }

    public class ModContentPack
    {
        public string RootDir;
        public ModMetaData meta;
        public List<Assembly> assemblies = new List<Assembly>();

        public string FolderName => Path.GetFileName(RootDir.TrimEnd(Path.DirectorySeparatorChar));
    }

    public static class ModLister
    {
        internal static readonly List<ModMetaData> Active = new List<ModMetaData>();

        // ignorePostfix drops a "_steam" or "_copy" ending from the active ids.
        public static ModMetaData GetActiveModWithIdentifier(string identifier, bool ignorePostfix = false) =>
            Active.FirstOrDefault(m => string.Equals(ignorePostfix ? m.PackageId.Replace("_steam", "").Replace("_copy", "") : m.PackageId,
                identifier, StringComparison.OrdinalIgnoreCase));
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "ColonyGameConfig");
    }

    public abstract class ModSettings : IExposable
    {
        public virtual void ExposeData()
        {
        }
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public Mod(ModContentPack content)
        {
            Content = content;
        }

        public ModContentPack Content { get; }

        private string SettingsFile => Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.FolderName + "_" + GetType().Name + ".xml");

        // Read back from the settings file when one exists.
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                if (File.Exists(SettingsFile)) Scribe.LoadFromFile(modSettings, SettingsFile);
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            if (modSettings != null) Scribe.SaveToFile(modSettings, SettingsFile);
        }

        public virtual string SettingsCategory() => "";

        public virtual void DoSettingsWindowContents(Rect inRect)
        {
        }
    }

    public static class LoadedModManager
    {
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        // The host's defs, which the mods' patches change.
        private const string HostDefs = @"<Defs>
  <ThingCategoryDef><defName>Corpses</defName><label>corpses</label></ThingCategoryDef>
  <ThingDef><defName>Steel</defName><label>steel</label><category>Item</category><stackLimit>75</stackLimit></ThingDef>
  <ThingDef><defName>Silver</defName><label>silver</label><category>Item</category><stackLimit>500</stackLimit></ThingDef>
  <ThingDef><defName>MedicineIndustrial</defName><label>medicine</label><category>Item</category><stackLimit>25</stackLimit></ThingDef>
  <ThingDef><defName>Wastepack</defName><label>wastepack</label><category>Item</category><stackLimit>5</stackLimit></ThingDef>
  <ThingDef><defName>Corpse_Human</defName><label>human corpse</label><thingClass>Corpse</thingClass><category>Item</category><thingCategories><li>Corpses</li></thingCategories></ThingDef>
  <ThingDef><defName>Human</defName><label>human</label><thingClass>Pawn</thingClass><category>Pawn</category></ThingDef>
  <SoundDef><defName>Designate_DragAreaAdd</defName></SoundDef>
  <SoundDef><defName>Designate_DragZone_Changed</defName></SoundDef>
  <SoundDef><defName>Designate_ZoneAdd_Stockpile</defName></SoundDef>
  <SoundDef><defName>Tick_High</defName></SoundDef>
  <KeyBindingDef><defName>Misc4</defName></KeyBindingDef>
  <KeyBindingDef><defName>Misc5</defName></KeyBindingDef>
  <KeyBindingDef><defName>Misc6</defName></KeyBindingDef>
  <MessageTypeDef><defName>NeutralEvent</defName></MessageTypeDef>
  <MapMeshFlagDef><defName>Zone</defName></MapMeshFlagDef>
  <DesignationCategoryDef><defName>Zone</defName><label>zone</label><specialDesignatorClasses /></DesignationCategoryDef>
</Defs>";

        // Loads the mod in the folder once; later calls give the pack already loaded.
        public static ModContentPack LoadMod(string rootDir)
        {
            rootDir = Path.GetFullPath(rootDir);
            ModContentPack loaded = RunningMods.FirstOrDefault(m => m.RootDir == rootDir);
            if (loaded != null) return loaded;

            XElement about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            var pack = new ModContentPack
            {
                RootDir = rootDir,
                meta = new ModMetaData { Name = (string)about.Element("name"), PackageId = (string)about.Element("packageId") },
            };
            RunningMods.Add(pack);
            ModLister.Active.Add(pack.meta);

            string assemblies = Path.Combine(rootDir, "Assemblies");
            foreach (string file in Directory.Exists(assemblies) ? Directory.GetFiles(assemblies, "*.dll") : new string[0])
                pack.assemblies.Add(LoadAssembly(file));
            GenTypes.Assemblies.AddRange(pack.assemblies);
            foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(type, pack));

            string keyed = Path.Combine(rootDir, "Languages", "English", "Keyed");
            foreach (string file in Directory.Exists(keyed) ? Directory.GetFiles(keyed, "*.xml") : new string[0])
                foreach (XElement entry in XElement.Load(file).Elements())
                    Translator.Keyed[entry.Name.LocalName] = entry.Value;

            // Only the host's defs, with the patches applied, are loaded here, and the mod's own
            // Defs folder is not read, while the game loads each mod's Defs too.
            LoadDefs(XDocument.Parse(HostDefs), Path.Combine(rootDir, "Patches"));

            foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return pack;
        }

        // The copy the program already references, else the file.
        private static Assembly LoadAssembly(string file)
        {
            try
            {
                return Assembly.Load(AssemblyName.GetAssemblyName(file));
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(file);
            }
        }

        // Applies each PatchOperationAdd, then loads the defs, fills the DefOf fields and resolves
        // the designators.
        private static void LoadDefs(XDocument defs, string patchFolder)
        {
            foreach (string file in Directory.Exists(patchFolder) ? Directory.GetFiles(patchFolder, "*.xml") : new string[0])
                foreach (XElement op in XElement.Load(file).Elements("Operation"))
                {
                    // Any other operation class throws here, while the game also runs replace,
                    // remove, conditional and other patch operations.
                    if ((string)op.Attribute("Class") != "PatchOperationAdd") throw new NotSupportedException((string)op.Attribute("Class"));
                    foreach (XElement target in defs.XPathSelectElements((string)op.Element("xpath")).ToList())
                        target.Add(op.Element("value").Elements());
                }

            foreach (XElement node in defs.Root.Elements())
            {
                Type type = GenTypes.GetTypeInAnyAssembly(node.Name.LocalName);
                Def def = (Def)Activator.CreateInstance(type);
                foreach (XElement field in node.Elements())
                {
                    FieldInfo info = type.GetField(field.Name.LocalName);
                    info.SetValue(def, FieldValue(info.FieldType, field));
                }
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
            }

            foreach (Type defOf in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                    field.SetValue(null, typeof(DefDatabase<>).MakeGenericType(field.FieldType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { field.Name }));

            foreach (DesignationCategoryDef category in DefDatabase<DesignationCategoryDef>.AllDefs) category.ResolveDesignators();
        }

        private static object FieldValue(Type type, XElement node)
        {
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(node.Value);
            if (type == typeof(string)) return node.Value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (XElement li in node.Elements("li")) list.Add(FieldValue(type.GetGenericArguments()[0], li));
                return list;
            }
            return Scribe.FromText(node.Value, type);
        }
    }
}
