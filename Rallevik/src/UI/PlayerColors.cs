/*
 * Builds a fixed table of 4096 player colours once, when the class is initialised, and hands them
 * out by index. A LegendEntry pairs a player id and name with such an index and an online flag.
 * CreateColors fills the table in order and records each colour's packed RGB in a set, so that a
 * generated colour matching an earlier one is shifted until it is new.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Rallevik.UI
{
    public static class PlayerColors
    {
        public const int MaximumColors = 4096;
        private static readonly Color[] Colors = CreateColors();

        /// <summary>
        /// Out-of-range indices are clamped rather than rejected: -3 returns entry 0 and 5000
        /// returns entry 4095.
        /// </summary>
        public static Color Get(int colorIndex)
            => Colors[Mathf.Clamp(colorIndex, 0, MaximumColors - 1)];

        private static Color[] CreateColors()
        {
            // Twelve curated hues come first; the rest step around the hue
            // wheel by the golden ratio, nudged until no colour repeats.
            Color32[] curated =
            {
                new Color32(99, 221, 184, 255), new Color32(245, 195, 84, 255),
                new Color32(107, 182, 247, 255), new Color32(245, 132, 130, 255),
                new Color32(187, 153, 244, 255), new Color32(183, 215, 101, 255),
                new Color32(238, 151, 202, 255), new Color32(239, 161, 95, 255),
                new Color32(92, 214, 235, 255), new Color32(155, 187, 153, 255),
                new Color32(143, 151, 229, 255), new Color32(224, 215, 174, 255)
            };
            Color[] colors = new Color[MaximumColors];
            HashSet<int> used = new HashSet<int>();
            for (int i = 0; i < colors.Length; i++)
            {
                Color32 color;
                if (i < curated.Length)
                    color = curated[i];
                else
                {
                    // n counts the generated colours from zero, starting after the curated ones.
                    int n = i - curated.Length;
                    // Adding the golden-ratio fraction at each step spreads the hues widely: n=0
                    // gives hue 0.113, n=1 gives 0.731034, and n=2 wraps to about 0.349.
                    float hue = Mathf.Repeat(0.113f + n * 0.618034f, 1f);
                    // Saturation cycles through 0.57, 0.64 and 0.71 with n, and value cycles
                    // through 0.88, 0.92 and 0.96 every three steps, so n=4 uses 0.64 and 0.92.
                    float saturation = 0.57f + 0.07f * (n % 3);
                    float value = 0.88f + 0.04f * ((n / 3) % 3);
                    color = Color.HSVToRGB(hue, saturation, value);
                    int step = 1;
                    // Keys compare 8-bit channels after conversion to Color32, so near-identical
                    // float colours count as equal. Each retry moves the hue a little further and
                    // raises saturation, capped at 0.82, while value stays the same.
                    while (used.Contains(Key(color)))
                    {
                        color = Color.HSVToRGB(
                            Mathf.Repeat(hue + step * 0.00137f, 1f),
                            Mathf.Clamp(saturation + step * 0.0007f, 0.5f, 0.82f),
                            value);
                        step++;
                    }
                }
                // Curated colours are recorded too, so a generated colour cannot reuse one of
                // them.
                used.Add(Key(color));
                colors[i] = color;
            }
            return colors;
        }

        /// <summary>
        /// Packs red, green and blue into one 24-bit int. Alpha is left out, so colours that differ
        /// only in alpha share a key.
        /// </summary>
        private static int Key(Color32 color)
            => (color.r << 16) | (color.g << 8) | color.b;
    }

    public readonly struct LegendEntry
    {
        public readonly long Id;
        public readonly string Name;
        public readonly int ColorIndex;
        public readonly bool Online;

        public LegendEntry(long id, string name, int colorIndex, bool online)
        {
            Id = id;
            // A null name is stored as empty, so readers of Name need not check for null.
            Name = name ?? string.Empty;
            ColorIndex = colorIndex;
            Online = online;
        }
    }
}
