/*
 * Picks one of six fixed named colours uniformly at random from a static list, drawing from a
 * single shared Random instead of creating a new one on each call.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace PrineRio.Helpers
{
    public class ColorSelector
    {
        private static readonly Random random = new Random();
        private static readonly List<Color> colors = new List<Color>
        {
            Colors.Red,
            Colors.Blue,
            Colors.Green,
            Colors.Purple,
            Colors.Orange,
            Colors.Teal
        };

        public static Color GetRandomColor()
        {
            int index = random.Next(colors.Count);
            return colors[index];
        }
    }
}
