// A stand-in for the Unity engine, not Unity: the few types the mod calls. Nothing is drawn; clicks and
// scroll views act on Event.current as the host sets it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static int Abs(int value) => Math.Abs(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter, MiddleRight }
    public enum ScaleMode { ScaleToFit }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, Repaint, Used }

    public class Texture
    {
    }

    public class Texture2D : Texture
    {
        private readonly int width;
        private readonly Color[] pixels;
        public FilterMode filterMode;

        /// <summary>
        /// The format and mipChain arguments are ignored and no GPU texture is made here, while
        /// Unity uses them to set the pixel format and whether mipmaps are built.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// This does nothing here, while Unity uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
    }

    /// <summary>
    /// The host sets Event.current: a mouse button at a position, or a repaint with the mouse away.
    /// </summary>
    public class Event
    {
        public static Event current = new Event(EventType.Repaint, 0, new Vector2(-1f, -1f));

        public EventType type;
        public readonly EventType rawType;
        public readonly int button;
        public Vector2 mousePosition;

        public Event(EventType type, int button, Vector2 mousePosition)
        {
            this.type = type;
            rawType = type;
            this.button = button;
            this.mousePosition = mousePosition;
        }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> outerMouse = new Stack<Vector2>();
        public static Color color = Color.white;

        /// <summary>
        /// Inside the view the mouse is given in view coordinates; a mouse outside the visible rect
        /// reaches nothing inside it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Vector2 mouse = Event.current.mousePosition;
            outerMouse.Push(mouse);
            Event.current.mousePosition = position.Contains(mouse)
                ? new Vector2(mouse.x - position.x + scrollPosition.x, mouse.y - position.y + scrollPosition.y)
                : new Vector2(float.MinValue, float.MinValue);
            // The scroll position comes back exactly as passed, since no drag or wheel moves it,
            // and viewRect and both styles are ignored, unlike Unity, which draws scroll bars and
            // returns the updated position.
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Event.current.mousePosition = outerMouse.Pop();
        }

        /// <summary>
        /// This draws nothing, while Unity draws the texture into the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }
    }
}
