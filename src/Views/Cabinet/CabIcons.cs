/*
 * Turns a short icon name into a square Avalonia control drawn from stored SVG-style path data.
 * Icon looks the name up in Paths, parses the string into a geometry on each call, and wraps it in
 * a Viewbox so that paths drawn in any coordinate range fit the requested size. A missing name or
 * a string that fails to parse gives an empty box of the same size, so layouts keep their spacing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System.Collections.Generic;
using System.Reflection;

namespace TelriRel.Views.Cabinet
{
    // Vector icons (material-style paths) for the cabinet pages.
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal static class CabIcons
    {
        /// <summary>
        /// Keys use the default, case-sensitive comparer, so "Back" would not find "back". Each
        /// value is path mini-language data, and the paths use different coordinate scales.
        /// </summary>
        private static readonly Dictionary<string, string> Paths = new()
        {
            ["wallet"] = "M21,7L21,5c0,-1.1 -0.9,-2 -2,-2L5,3C3.89,3 3,3.9 3,5v14c0,1.1 0.89,2 2,2h14c1.1,0 2,-0.9 2,-2v-2h-9c-1.1,0 -2,-0.9 -2,-2v-4c0,-1.1 0.9,-2 2,-2h9zM12,11h10v4L12,15v-4zM15,12c-0.55,0 -1,0.45 -1,1s0.45,1 1,1 1,-0.45 1,-1 -0.45,-1 -1,-1z",
            ["key"] = "M7,14a5,5 0,1 1,3.9,-8.12L22,5.88L22,10h-2v2h-2v2h-2v2h-5.1A4.98,4.98 0,0 1,7,14zM7,10a2,2 0,1 0,0 4,2 2,0 0,0 0,-4z",
            ["add"] = "M12,2a10,10 0,1 0,0 20,10 10,0 0,0 0,-20zM17,13h-4v4h-2v-4L7,13v-2h4L11,7h2v4h4v2z",
            ["play"] = "M213.333333 789.461333V234.538667C213.333333 168.533333 285.013333 127.530667 341.930667 160.981333l471.68 277.461334c56.106667 32.981333 56.106667 114.133333 0 147.114666L341.930667 863.018667C285.056 896.469333 213.333333 855.466667 213.333333 789.461333z",
            ["notif"] = "M12,22c1.1,0 1.99,-0.9 1.99,-2L10,20c0,1.1 0.9,2 2,2zM18,16v-5c0,-3.07 -1.64,-5.64 -4.5,-6.32L13.5,4c0,-0.83 -0.67,-1.5 -1.5,-1.5S10.5,3.17 10.5,4v0.68C7.64,5.36 6,7.92 6,11v5l-2,2v1h16v-1l-2,-2z",
            ["history"] = "M13,3c-4.97,0 -9,4.03 -9,9L1,12l4,4 4,-4L6,12c0,-3.86 3.14,-7 7,-7s7,3.14 7,7 -3.14,7 -7,7c-1.93,0 -3.68,-0.79 -4.95,-2.05L6.63,18.37A8.96,8.96 0,0 0,13,21c4.97,0 9,-4.03 9,-9s-4.03,-9 -9,-9zM12,8v5l4.25,2.52 0.77,-1.28 -3.52,-2.09L13.5,8L12,8z",
            ["people"] = "M16,11c1.66,0 2.99,-1.34 2.99,-3S17.66,5 16,5s-3,1.34 -3,3 1.34,3 3,3zM8,11c1.66,0 2.99,-1.34 2.99,-3S9.66,5 8,5 5,6.34 5,8s1.34,3 3,3zM8,13c-2.33,0 -7,1.17 -7,3.5L1,19h14v-2.5C15,14.17 10.33,13 8,13zM16,13c-0.29,0 -0.62,0.02 -0.97,0.05 1.16,0.84 1.97,1.97 1.97,3.45L17,19h6v-2.5c0,-2.33 -4.67,-3.5 -7,-3.5z",
            ["help"] = "M12,2a10,10 0,1 0,0 20,10 10,0 0,0 0,-20zM13,19h-2v-2h2v2zM15.07,11.25l-0.9,0.92C13.45,12.9 13,13.5 13,15h-2v-0.5c0,-1.1 0.45,-2.1 1.17,-2.83l1.24,-1.26A1.99,1.99 0,0 0,14,9c0,-1.1 -0.9,-2 -2,-2s-2,0.9 -2,2L8,9a4,4 0,1 1,7.07 2.25z",
            ["person"] = "M12,12c2.21,0 4,-1.79 4,-4s-1.79,-4 -4,-4 -4,1.79 -4,4 1.79,4 4,4zM12,14c-2.67,0 -8,1.34 -8,4v2h16v-2c0,-2.66 -5.33,-4 -8,-4z",
            ["back"] = "M20,11H7.83l5.59,-5.59L12,4l-8,8 8,8 1.41,-1.41L7.83,13H20v-2z",
        };

        /// A monochrome vector icon of the given size and color.
        // An unknown or unparsable icon degrades to an empty box of the
        // same size instead of throwing.
        public static Control Icon(string name, double size, IBrush fill)
        {
            Geometry? g = null;
            try
            {
                // An unknown name leaves g null without throwing; only Parse can reach the catch.
                if (Paths.TryGetValue(name, out var d))
                    g = StreamGeometry.Parse(d);
            }
            catch { g = null; }
            if (g == null)
                return new Border { Width = size, Height = size };
            // The Viewbox scales the path uniformly into a size-by-size square, keeping its aspect
            // ratio whatever the path's own coordinate range.
            return new Viewbox
            {
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                Child = new Avalonia.Controls.Shapes.Path
                {
                    Data = g,
                    Fill = fill,
                    Stretch = Stretch.Uniform,
                },
            };
        }
    }
}
