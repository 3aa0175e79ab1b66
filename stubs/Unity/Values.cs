// Stand-in for Unity's value types and small services: vectors, colours, rects, bounds, Mathf, Time, Screen, Sprite.
using System;
using System.Globalization;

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

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    // Transforms here have no rotation, so the identity is the only rotation there is.
    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);

        public static Color green => new Color(0f, 1f, 0f, 1f);

        public static Color red => new Color(1f, 0f, 0f, 1f);

        // Hue, saturation and value, each from 0 to 1.
        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = Math.Max(rgbColor.r, Math.Max(rgbColor.g, rgbColor.b));
            float min = Math.Min(rgbColor.r, Math.Min(rgbColor.g, rgbColor.b));
            float delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }

            float sector;
            if (max == rgbColor.r)
            {
                sector = (rgbColor.g - rgbColor.b) / delta;
                if (sector < 0f)
                {
                    sector += 6f;
                }
            }
            else if (max == rgbColor.g)
            {
                sector = 2f + (rgbColor.b - rgbColor.r) / delta;
            }
            else
            {
                sector = 4f + (rgbColor.r - rgbColor.g) / delta;
            }

            H = sector / 6f;
        }
    }

    public static class ColorUtility
    {
        // Reads #RGB, #RRGGBB or #RRGGBBAA.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // A string without a leading '#' gives false in this stub, while Unity also accepts
            // literal colour names such as red.
            if (htmlString == null || !htmlString.StartsWith("#"))
            {
                return false;
            }

            string hex = htmlString.Substring(1);
            // Four hex digits (#RGBA) fall through to the length check and give false here, though
            // Unity reads them as a short form with alpha.
            if (hex.Length == 3)
            {
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }

            if (hex.Length == 6)
            {
                hex += "FF";
            }

            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }

            color = new Color((value >> 24 & 0xFF) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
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

        public float xMin => x;

        public float xMax => x + width;

        public float yMin => y;

        public float yMax => y + height;

        public Vector2 position => new Vector2(x, y);

        public Vector2 size => new Vector2(width, height);

        public Vector2 min => new Vector2(xMin, yMin);

        public Vector2 max => new Vector2(xMax, yMax);

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        /// <summary>
        /// Center and size have no setters in this stub, unlike Unity's Bounds, where both can be
        /// assigned.
        /// </summary>
        public Vector3 center { get; }

        public Vector3 size { get; }

        public Vector3 extents => size * 0.5f;

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Min(float a, float b) => a < b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Max(params float[] values)
        {
            float max = values.Length > 0 ? values[0] : 0f;
            foreach (float value in values)
            {
                max = Max(max, value);
            }

            return max;
        }

        public static int Max(params int[] values)
        {
            int max = values.Length > 0 ? values[0] : 0;
            foreach (int value in values)
            {
                max = Max(max, value);
            }

            return max;
        }

        public static float Abs(float f) => Math.Abs(f);

        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Time
    {
        // The host's clock.
        public static float time { get; set; }

        /// <summary>
        /// Unlike Unity, where both values advance by themselves each frame and cannot be assigned,
        /// here each keeps whatever the host sets, starting at zero, and the two are not linked.
        /// </summary>
        public static float unscaledTime { get; set; }
    }

    public static class Screen
    {
        // The host's screen size.
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    // Named by src/ in a using alias; nothing draws from it.
    public static class Random
    {
    }

    public sealed class Sprite : Object
    {
    }
}
