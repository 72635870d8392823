// A stand-in for RimWorld's immediate-mode UI, not the game's: nothing is drawn. Every text a window hands
// over is written to standard output, one line each, and buttons, checkboxes and sliders act on a left click
// in Event.current inside their rect.
using System;
using UnityEngine;

namespace Verse
{
    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font;
        public static TextAnchor Anchor;
    }

    public static class Mouse
    {
        public static bool IsOver(Rect rect) => rect.Contains(Event.current.mousePosition);
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - margin * 2f, rect.height - margin * 2f);
    }

    public struct Rot4
    {
        public static Rot4 South => new Rot4();
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// A tooltip shows only while the mouse is over its rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip)
        {
            if (Mouse.IsOver(rect))
            {
                Console.WriteLine(tip);
            }
        }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label)
        {
            if (!string.IsNullOrEmpty(label))
            {
                Console.WriteLine(label);
            }
        }

        public static bool ButtonInvisible(Rect rect, bool doMouseoverSound = true) => Clicked(rect);

        internal static bool Clicked(Rect rect)
        {
            Event current = Event.current;
            if (current.type != EventType.MouseDown || current.button != 0 || !rect.Contains(current.mousePosition))
            {
                return false;
            }
            current.Use();
            return true;
        }

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true)
        {
            scrollPosition = GUI.BeginScrollView(outRect, scrollPosition, viewRect, false, false, GUIStyle.none, GUIStyle.none);
        }

        public static void EndScrollView() => GUI.EndScrollView();

        public static void DrawBoxSolid(Rect rect, Color color)
        {
        }

        public static void DrawBox(Rect rect, int thickness = 1)
        {
        }

        public static void DrawHighlightIfMouseover(Rect rect)
        {
        }

        public static void DrawHighlightSelected(Rect rect)
        {
        }

        public static void DrawMenuSection(Rect rect)
        {
        }

        public static void ThingIcon(Rect rect, Thing thing)
        {
        }

        public static void FillableBar(Rect rect, float fillPercent)
        {
        }
    }

    /// <summary>
    /// Rows run down from the top of the rect handed to Begin: a checkbox 24 px, a slider 30 px (label
    /// on the left half, the bar on the right half), a button 30 px, a gap 12 px.
    /// </summary>
    public class Listing_Standard
    {
        private Rect listingRect;
        private float curY;

        public void Begin(Rect rect)
        {
            listingRect = rect;
            curY = 0f;
        }

        public void End()
        {
        }

        public void Gap(float gapHeight = 12f)
        {
            curY += gapHeight;
        }

        private Rect NextRow(float height)
        {
            Rect row = new Rect(listingRect.x, listingRect.y + curY, listingRect.width, height);
            curY += height;
            return row;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect row = NextRow(24f);
            if (Widgets.Clicked(row))
            {
                checkOn = !checkOn;
            }
            Console.WriteLine((checkOn ? "[x] " : "[ ] ") + label);
            TooltipHandler.TipRegion(row, tooltip);
        }

        public float SliderLabeled(string label, float value, float min, float max)
        {
            Rect row = NextRow(30f);
            Rect bar = new Rect(row.x + row.width / 2f, row.y, row.width / 2f, row.height);
            Console.WriteLine(label);
            if (Widgets.Clicked(bar))
            {
                value = min + (max - min) * Mathf.Clamp01((Event.current.mousePosition.x - bar.x) / bar.width);
            }
            return value;
        }

        public bool ButtonText(string label)
        {
            Rect row = NextRow(30f);
            Console.WriteLine("[" + label + "]");
            return Widgets.Clicked(row);
        }
    }

    public abstract class Window
    {
        public abstract void DoWindowContents(Rect inRect);
    }
}
