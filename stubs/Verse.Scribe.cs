// The game's stand-in: saving to and loading from XML files in the game's passes (Saving; LoadingVars,
// then ResolvingCrossRefs and PostLoadInit, in which each deep-loaded object's ExposeData runs again).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curParent;
        private static readonly List<KeyValuePair<IExposable, XElement>> loaded = new List<KeyValuePair<IExposable, XElement>>();

        public static void SaveToFile(IExposable root, string path)
        {
            XElement doc = new XElement("savegame");
            try
            {
                mode = LoadSaveMode.Saving;
                Expose(root, doc);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                doc.Save(path);
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
            }
        }

        public static void LoadFromFile(IExposable root, string path)
        {
            loaded.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                ExposeLoaded(root, XElement.Load(path));
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach (KeyValuePair<IExposable, XElement> pair in loaded) Expose(pair.Key, pair.Value);
                }
            }
            finally
            {
                mode = LoadSaveMode.Inactive;
                loaded.Clear();
            }
        }

        internal static void Expose(IExposable obj, XElement node)
        {
            XElement parent = curParent;
            curParent = node;
            try
            {
                obj.ExposeData();
            }
            finally
            {
                curParent = parent;
            }
        }

        internal static void ExposeLoaded(IExposable obj, XElement node)
        {
            loaded.Add(new KeyValuePair<IExposable, XElement>(obj, node));
            Expose(obj, node);
        }

        // Saves obj under a new node, with its class when that isn't the declared one.
        internal static void SaveDeep(object obj, Type declared, XElement node)
        {
            if (obj.GetType() != declared) node.SetAttributeValue("Class", obj.GetType().FullName);
            curParent.Add(node);
            Expose((IExposable)obj, node);
        }

        internal static object LoadDeep(Type declared, XElement node, object[] ctorArgs)
        {
            if (node == null) return null;
            string className = (string)node.Attribute("Class");
            Type type = className != null ? GenTypes.GetTypeInAnyAssembly(className) : declared;
            IExposable obj = (IExposable)Activator.CreateInstance(type, ctorArgs);
            ExposeLoaded(obj, node);
            return obj;
        }

        internal static string ToText(object value) =>
            value is IntVec3 ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object FromText(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue)) Scribe.curParent.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curParent.Element(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(node.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target != null) Scribe.SaveDeep(target, typeof(T), new XElement(label));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                target = (T)Scribe.LoadDeep(typeof(T), Scribe.curParent.Element(label), ctorArgs);
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                XElement node = new XElement(label);
                Scribe.curParent.Add(node);
                XElement parent = Scribe.curParent;
                Scribe.curParent = node;
                try
                {
                    foreach (T item in list)
                    {
                        // Null items are dropped, not written as null entries as the game writes
                        // them, so such a list loads back shorter with its later items moved up.
                        if (item == null) continue;
                        if (lookMode == LookMode.Deep) Scribe.SaveDeep(item, typeof(T), new XElement("li"));
                        else node.Add(new XElement("li", Scribe.ToText(item)));
                    }
                }
                finally
                {
                    Scribe.curParent = parent;
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.curParent.Element(label);
                if (node == null)
                {
                    list = null;
                    return;
                }
                list = new List<T>();
                foreach (XElement li in node.Elements("li"))
                    list.Add(lookMode == LookMode.Deep ? (T)Scribe.LoadDeep(typeof(T), li, ctorArgs) : (T)Scribe.FromText(li.Value, typeof(T)));
            }
        }
    }
}
