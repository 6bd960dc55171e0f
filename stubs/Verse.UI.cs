// The game's stand-in: the UI records what it draws (label, value, tooltip) in Widgets.Drawn, and a
// control whose label is queued in Widgets.QueuedClicks acts as clicked. Gizmos, designators, inspect
// tabs, windows, messages and field edges are kept where a caller can read them. No renderer, no sound.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class DrawnWidget
    {
        public Rect rect;
        public string label;
        public object value;
        public string tooltip;
    }

    public enum GameFont { Small }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
    }

    public static class Widgets
    {
        public static readonly List<DrawnWidget> Drawn = new List<DrawnWidget>();
        public static readonly List<string> QueuedClicks = new List<string>();
        public static readonly Dictionary<string, float> QueuedValues = new Dictionary<string, float>();

        internal static bool Clicked(string label) => QueuedClicks.Remove(label);

        internal static void Record(Rect rect, string label, object value, string tooltip = null) =>
            Drawn.Add(new DrawnWidget { rect = rect, label = label, value = value, tooltip = tooltip });

        /// <summary>
        /// Later rects are not moved into the group's frame as the game's group moves them, so
        /// recorded rects stay exactly as callers pass them.
        /// </summary>
        public static void BeginGroup(Rect rect)
        {
        }

        public static void EndGroup()
        {
        }

        public static bool ButtonText(Rect rect, string label)
        {
            Record(rect, label, null);
            return Clicked(label);
        }

        public static void CheckboxLabeled(Rect rect, string label, ref bool checkOn)
        {
            if (Clicked(label)) checkOn = !checkOn;
            Record(rect, label, checkOn);
        }
    }

    public static class TooltipHandler
    {
        // The tip goes to the control last drawn in the same rect.
        public static void TipRegion(Rect rect, string tip)
        {
            DrawnWidget widget = Widgets.Drawn.LastOrDefault(w => w.rect.Equals(rect));
            if (widget != null) widget.tooltip = tip;
            else Widgets.Record(rect, null, null, tip);
        }
    }

    public class Listing_Standard
    {
        private const float RowHeight = 24f;
        public bool maxOneColumn;
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
        }

        public void End()
        {
        }

        /// <summary>
        /// Rows keep going past the rect's height and never start a new column, as the game's
        /// listing does when a column fills.
        /// </summary>
        private Rect NextRow()
        {
            Rect row = new Rect(rect.x, rect.y + curY, rect.width, RowHeight);
            curY += RowHeight;
            return row;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// No line is drawn, unlike the game's GapLine; only the gap is added to the height.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect row = NextRow();
            Widgets.CheckboxLabeled(row, label, ref checkOn);
            if (tooltip != null) TooltipHandler.TipRegion(row, tooltip);
        }

        public bool ButtonText(string label) => Widgets.ButtonText(NextRow(), label);

        // A queued value for the label is where the player drags the slider, within its bounds.
        public float SliderLabeled(string label, float val, float min, float max, float labelPct = 0.5f, string tooltip = null)
        {
            if (Widgets.QueuedValues.TryGetValue(label, out float dragged))
            {
                Widgets.QueuedValues.Remove(label);
                val = Math.Max(min, Math.Min(max, dragged));
            }
            Widgets.Record(NextRow(), label, val, tooltip);
            return val;
        }
    }

    public class Window
    {
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();

        public void Add(Window window) => Windows.Add(window);
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;

        public FloatMenuOption(string label, Action action)
        {
            Label = label;
            this.action = action;
        }
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;

        public FloatMenu(List<FloatMenuOption> options)
        {
            this.options = options;
        }
    }

    public class LookTargets
    {
        public static readonly LookTargets Invalid = new LookTargets(Enumerable.Empty<Thing>());
        public readonly List<Thing> things;

        public LookTargets(IEnumerable<Thing> things)
        {
            this.things = things.ToList();
        }
    }

    // Keeps and prints what it is sent.
    public static class Messages
    {
        public static readonly List<string> Sent = new List<string>();

        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Sent.Add(text);
            Console.WriteLine("Message: " + text);
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true) =>
            Message(text, LookTargets.Invalid, def, historical);
    }

    public static class GenDraw
    {
        public static readonly List<List<IntVec3>> DrawnFieldEdges = new List<List<IntVec3>>();

        public static void DrawFieldEdges(List<IntVec3> cells, Color color, float? altOffset = null,
            HashSet<IntVec3> ignoreBorderCells = null, int renderQueue = 2900) =>
            DrawnFieldEdges.Add(new List<IntVec3>(cells));
    }

    public static class ContentFinder<T> where T : class, new()
    {
        private static readonly Dictionary<string, T> loaded = new Dictionary<string, T>();

        // The stand-in has no art: every path gives a blank placeholder.
        public static T Get(string itemPath, bool reportFailure = true)
        {
            if (!loaded.TryGetValue(itemPath, out T item)) loaded[itemPath] = item = new T();
            return item;
        }
    }

    public abstract class Gizmo
    {
        public bool Disabled;
        public string disabledReason;

        public void Disable(string reason = null)
        {
            Disabled = true;
            disabledReason = reason;
        }
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture2D icon;
        public Color defaultIconColor = Color.white;
        public KeyBindingDef hotKey;
        public string tutorTag;
    }

    public class Command_Action : Command
    {
        public Action action;
    }

    public abstract class Designator : Command
    {
        public SoundDef soundDragSustain;
        public SoundDef soundDragChanged;
        public SoundDef soundSucceeded;

        public virtual bool Visible => true;
    }

    public class DesignationCategoryDef : Def
    {
        public List<Type> specialDesignatorClasses = new List<Type>();
        public List<Designator> AllResolvedDesignators = new List<Designator>();

        internal void ResolveDesignators() =>
            AllResolvedDesignators = specialDesignatorClasses.Select(t => (Designator)Activator.CreateInstance(t)).ToList();
    }

    public static class DesignatorUtility
    {
        /// <summary>
        /// With no category holding a designator of this type, a new one is returned; the game's
        /// lookup gives null.
        /// </summary>
        public static T FindAllowedDesignator<T>() where T : Designator, new() =>
            DefDatabase<DesignationCategoryDef>.AllDefs.SelectMany(c => c.AllResolvedDesignators).OfType<T>().FirstOrDefault() ?? new T();
    }

    public abstract class InspectTabBase
    {
        public Vector2 size;
        public string labelKey;

        public virtual bool IsVisible => true;

        public virtual void OnOpen()
        {
        }

        public virtual void Notify_ClickOutsideWindow()
        {
        }

        protected abstract void FillTab();

        public void DoTabGUI() => FillTab();
    }

    public abstract class ITab : InspectTabBase
    {
        protected object SelObject => Find.Selector.SingleSelectedObject;
    }

    public static class InspectTabManager
    {
        private static readonly Dictionary<Type, InspectTabBase> shared = new Dictionary<Type, InspectTabBase>();

        public static InspectTabBase GetSharedInstance(Type tabType)
        {
            if (!shared.TryGetValue(tabType, out InspectTabBase tab)) shared[tabType] = tab = (InspectTabBase)Activator.CreateInstance(tabType);
            return tab;
        }
    }

    public class QuickSearchWidget
    {
        public string text = "";
        public bool focused;

        public void Reset() => text = "";

        public void Unfocus() => focused = false;
    }

    // Draws one row a def: the defs the parent allows, less the hidden ones, whose label holds the
    // search text; a click on a row flips that def in the filter.
    public static class ThingFilterUI
    {
        public class UIState
        {
            public QuickSearchWidget quickSearch = new QuickSearchWidget();
        }

        public static void DoThingFilterConfigWindow(Rect rect, UIState state, ThingFilter filter, ThingFilter parentFilter = null,
            int openMask = 1, IEnumerable<ThingDef> forceHiddenDefs = null, IEnumerable<SpecialThingFilterDef> forceHiddenFilters = null)
        {
            // openMask and forceHiddenFilters change nothing here, and special thing filters get
            // no rows.
            var hidden = new HashSet<ThingDef>(forceHiddenDefs ?? Enumerable.Empty<ThingDef>());
            foreach (ThingDef def in parentFilter?.AllowedThingDefs ?? DefDatabase<ThingDef>.AllDefs)
            {
                if (hidden.Contains(def) || def.label.IndexOf(state.quickSearch.text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (Widgets.Clicked(def.label)) filter.SetAllow(def, !filter.Allows(def));
                Widgets.Record(rect, def.label, filter.Allows(def));
            }
        }
    }

    public static class ModsConfig
    {
        public static bool IdeologyActive => ModLister.GetActiveModWithIdentifier("ludeon.rimworld.ideology") != null;
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        // The stand-in has no sound device.
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null)
        {
        }
    }
}

namespace RimWorld.Planet
{
    public static class WorldRendererUtility
    {
        // The stand-in has no world view, so the map is always the view drawn.
        public static bool DrawingMap => true;
    }
}

namespace RimWorld
{
    using Verse;

    public abstract class Designator_ZoneAdd : Designator
    {
        protected Type zoneTypeToPlace;

        protected abstract string NewZoneLabel { get; }

        protected abstract Zone MakeNewZone();

        // Adds the cells to the selected zone of this type, or to a new zone; cells out of the map
        // or held by another zone are skipped.
        public void DesignateMultiCell(IEnumerable<IntVec3> cells)
        {
            Map map = Find.CurrentMap;
            Zone zone = Find.Selector.SelectedZone;
            if (zone != null && zone.GetType() != zoneTypeToPlace) zone = null;
            foreach (IntVec3 c in cells)
            {
                if (!c.InBounds(map) || map.zoneManager.ZoneAt(c) != null) continue;
                if (zone == null)
                {
                    zone = MakeNewZone();
                    map.zoneManager.RegisterZone(zone);
                    Find.Selector.Select(zone);
                }
                zone.AddCell(c);
            }
        }
    }
}
