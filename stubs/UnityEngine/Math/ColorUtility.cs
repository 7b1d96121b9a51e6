// Part of the Unity stand-in (stubs/UnityEngine): ColorUtility, colour <-> HTML hex text.
using System;

namespace UnityEngine
{
    public class ColorUtility
    {
        static int Byte(float f) { return (int)Math.Round(Mathf.Clamp01(f) * 255f); }

        // "RRGGBB", upper-case hex, no '#'.
        public static string ToHtmlStringRGB(Color color)
        {
            return Byte(color.r).ToString("X2") + Byte(color.g).ToString("X2") + Byte(color.b).ToString("X2");
        }
    }
}
