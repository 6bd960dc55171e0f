// The game's stand-in: cells, text, logging, keyed strings and defs, written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            string[] parts = s.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]));
        }

        public bool InHorDistOf(IntVec3 other, float maxDist)
        {
            float dx = x - other.x, dz = z - other.z;
            return dx * dx + dz * dz <= maxDist * maxDist;
        }
    }

    public struct Rot4
    {
        public byte rotInt;
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] CardinalDirections =
        {
            new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0),
        };
    }

    // Offsets sorted by distance from the origin.
    public static class GenRadial
    {
        private const int MaxRadius = 40;

        public static readonly IntVec3[] RadialPattern = BuildPattern();

        private static IntVec3[] BuildPattern()
        {
            var cells = new List<IntVec3>();
            for (int x = -MaxRadius; x <= MaxRadius; x++)
                for (int z = -MaxRadius; z <= MaxRadius; z++)
                    if (x * x + z * z <= MaxRadius * MaxRadius) cells.Add(new IntVec3(x, 0, z));
            return cells.OrderBy(c => c.x * c.x + c.z * c.z).ThenBy(c => c.x).ThenBy(c => c.z).ToArray();
        }

        public static int NumCellsInRadius(float radius)
        {
            int n = 0;
            while (n < RadialPattern.Length && RadialPattern[n].InHorDistOf(default, radius)) n++;
            return n;
        }
    }

    public static class Rand
    {
        /// <summary>
        /// The seed is fixed, so every run shuffles the same way, which the game's Rand does not
        /// do.
        /// </summary>
        internal static readonly System.Random Random = new System.Random(42);
    }

    public static class GenList
    {
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.Random.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) => s.NullOrEmpty() ? s : char.ToUpper(s[0]) + s.Substring(1);
        public static string ToStringSafe<T>(this T obj) => obj?.ToString() ?? "null";
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect r, float margin) =>
            new Rect(r.x + margin, r.y + margin, r.width - 2f * margin, r.height - 2f * margin);
    }

    // Keeps and prints what it is sent.
    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static readonly List<string> Errors = new List<string>();

        public static void Message(string text)
        {
            Messages.Add(text);
            Console.WriteLine(text);
        }

        public static void Error(string text)
        {
            Errors.Add(text);
            Console.WriteLine("ERROR " + text);
        }
    }

    public struct TaggedString
    {
        private readonly string rawText;

        public TaggedString(string rawText)
        {
            this.rawText = rawText;
        }

        public string RawText => rawText ?? "";
        /// <summary>
        /// The raw text comes back as it is, while the game's Resolve also processes the tags in
        /// the string.
        /// </summary>
        public string Resolve() => RawText;
        public override string ToString() => RawText;
        public static implicit operator string(TaggedString s) => s.RawText;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;

        public NamedArgument(object arg, string label)
        {
            this.arg = arg;
            this.label = label;
        }

        public static implicit operator NamedArgument(int value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(string value) => new NamedArgument(value, null);
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    // Keyed strings of the loaded language; a missing key comes back as the key.
    public static class Translator
    {
        internal static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>
        {
            { "Priority", "Priority" },
            { "DesignatorZoneExpand", "Expand zone" },
        };

        public static TaggedString Translate(this string key)
        {
            return Keyed.TryGetValue(key, out string text) ? text : key;
        }

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            // Only {0}-style indices and exact {label} placeholders are filled, while the game's
            // formatter also resolves sub-keys such as {PAWN_labelShort}.
            string text = Translate(key);
            for (int i = 0; i < args.Length; i++)
            {
                string value = args[i].arg.ToStringSafe();
                text = text.Replace("{" + i + "}", value);
                if (args[i].label != null) text = text.Replace("{" + args[i].label + "}", value);
            }
            return text;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }

    public class Def
    {
        public string defName;
        public string label;

        public override string ToString() => defName;
    }

    public enum ThingCategory { None, Pawn, Item }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public int stackLimit = 1;
        public List<string> thingCategories = new List<string>();

        public bool EverStorable => category == ThingCategory.Item;
    }

    public class ThingCategoryDef : Def
    {
        public IEnumerable<ThingDef> DescendantThingDefs =>
            DefDatabase<ThingDef>.AllDefs.Where(d => d.thingCategories.Contains(defName));
    }

    public class SoundDef : Def
    {
    }

    public class KeyBindingDef : Def
    {
    }

    public class MessageTypeDef : Def
    {
    }

    public class MapMeshFlagDef : Def
    {
    }

    public class SpecialThingFilterDef : Def
    {
    }

    [DefOf]
    public static class MapMeshFlagDefOf
    {
        public static MapMeshFlagDef Zone;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static IEnumerable<T> AllDefs => defs;

        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);
    }

    // The types of the stand-in and of the loaded mods.
    public static class GenTypes
    {
        internal static readonly List<Assembly> Assemblies = new List<Assembly> { typeof(GenTypes).Assembly };

        public static IEnumerable<Type> AllTypes => Assemblies.SelectMany(a => a.GetTypes());

        // A full name, or a name in the game's namespaces.
        public static Type GetTypeInAnyAssembly(string name) =>
            AllTypes.FirstOrDefault(t => t.FullName == name)
            ?? AllTypes.FirstOrDefault(t => t.Name == name && (t.Namespace == "Verse" || t.Namespace == "RimWorld"));
    }
}
