/*
 * Maps an index into a fixed list of frame names to an aspect ratio, display label or fraction
 * string. It is reached through a lazily created single instance whose private constructor fills
 * two parallel lists. Positions 0 to 16 pair a name with a "w:h" value, while the last three names
 * have no value and are handled by name. GetAspectRatioInfo is the core lookup, and GetAspectRatio
 * unwraps its number. ParseCustomAspectRatio turns user text into a ratio, and FormatAspectRatio
 * turns a ratio back into the nearest small whole-number fraction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalneTix.Utils
{
    public enum ARSource { Default, Viewport, PType, Custom }

    public class AspectRatioInfo
    {
        public double Value { get; set; }
        public ARSource Source { get; set; }
        public string OriginalType { get; set; }

        public AspectRatioInfo(double value, ARSource source, string originalType = null)
        {
            Value = value;
            Source = source;
            OriginalType = originalType;
        }
    }

    public class AspectRatioManager
    {
        /// <summary>
        /// Lazy builds the instance on first read of Instance, so both lists exist before any
        /// lookup runs.
        /// </summary>
        private static readonly Lazy<AspectRatioManager> instance =
            new Lazy<AspectRatioManager>(() => new AspectRatioManager());

        public static AspectRatioManager Instance => instance.Value;

        public List<string> FrameTypes { get; private set; }
        public List<string> PostTypeValues { get; private set; }

        // Membri statici per mantenere lo stato globale
        public static class GlobalARSettings
        {
            /// <summary>
            /// Starting values match index 0, "Square" at 1:1.
            /// </summary>
            public static string SelectedPostType { get; set; } = "Square";
            public static double SelectedAspectRatio { get; set; } = 1.0;
            public static bool IsViewportAR { get; set; } = false;
        }

        private AspectRatioManager()
        {
            InitializeLists();
        }

        /// <summary>
        /// The two lists must stay aligned by position, because lookups use one index for both and
        /// treat any index past PostTypeValues.Count as a named special case.
        /// </summary>
        private void InitializeLists()
        {
            // FrameTypes contiene i nomi visualizzati
            FrameTypes = new List<string>
            {
                "Square",                   // 0
                "Portrait",                 // 1
                "Portrait/Land",           // 2
                "Story",                    // 3
                "Panorama",                 // 4
                "Widescreen",              // 5
                "Archviz Standard",         // 6
                "Full Frame Post",          // 7
                "Ultra Widescreen",         // 8
                "Classic Cinema",           // 9
                "Banner Post",              // 10
                "Cover Photo",              // 11
                "Archviz Landscape",        // 12
                "LinkedIn Post",           // 13
                "X Post",                   // 14
                "Pinterest Pin",            // 15
                "Blog Feature Image",       // 16
                "Same as source",          // 17
                "Viewport (active)",       // 18
                "Custom A\\R"              // 19
            };

            // PostTypeValues contiene i valori numerici
            PostTypeValues = new List<string>
            {
                "1:1",      // 0
                "4:5",      // 1
                "5:4",      // 2
                "9:16",     // 3
                "2:1",      // 4
                "16:9",     // 5
                "3:2",      // 6
                "4:3",      // 7
                "21:9",     // 8
                "2.35:1",   // 9
                "2:3",      // 10
                "16:10",    // 11
                "1.91:1",   // 12
                "1.85:1",   // 13
                "3:1",      // 14
                "1:2",      // 15
                "5:3"       // 16
            };
        }

        /// <summary>
        /// Index 18 and index 19 return customAR. Indices 0 to 16 parse their pair, so 5 gives
        /// "16:9", that is 1.777.... Index 17, "Same as source", matches no branch and falls
        /// through to the 1.0 Default, as do out-of-range indices.
        /// </summary>
        public AspectRatioInfo GetAspectRatioInfo(int postTypeIndex, double customAR = 1.0)
        {
            // Controlla se l'indice è valido
            if (postTypeIndex >= 0 && postTypeIndex < FrameTypes.Count)
            {
                // Controlla se è Viewport
                if (FrameTypes[postTypeIndex] == "Viewport (active)")
                {
                    return new AspectRatioInfo(customAR, ARSource.Viewport);
                }

                // Controlla se è un PostType standard (indici 0-16)
                else if (postTypeIndex < PostTypeValues.Count)
                {
                    // Invariant culture keeps "2.35" parsing as 2.35 on any system locale, and
                    // requiring h > 0 prevents division by zero.
                    var parts = PostTypeValues[postTypeIndex].Split(':');
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double w) &&
                        double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double h) &&
                        h > 0)
                    {
                        return new AspectRatioInfo(w / h, ARSource.PType, FrameTypes[postTypeIndex]);
                    }
                }
                // Caso speciale per Custom A\R
                else if (FrameTypes[postTypeIndex] == "Custom A\\R")
                {
                    return new AspectRatioInfo(customAR, ARSource.Custom);
                }
            }

            // Fallback per indici non validi o casi non gestiti
            return new AspectRatioInfo(1.0, ARSource.Default);
        }

        /// <summary>
        /// For example, 5 gives "Widescreen (16:9)", while 17 to 19 have no paired value and return
        /// the bare name.
        /// </summary>
        public string GetDisplayName(int postTypeIndex)
        {
            if (postTypeIndex >= 0 && postTypeIndex < FrameTypes.Count)
            {
                if (postTypeIndex < PostTypeValues.Count)
                {
                    return $"{FrameTypes[postTypeIndex]} ({PostTypeValues[postTypeIndex]})";
                }
                return FrameTypes[postTypeIndex];
            }
            return "Invalid Type";
        }

        /// <summary>
        /// Searches numerators and denominators from 1 to 100 for the closest num/den to the
        /// ratio's absolute value, so the sign is dropped. Strict "&lt;" keeps the earliest best
        /// hit, and the loops stop once the error falls below 0.001. For example, 1.5 stops at 3/2.
        /// A ratio of 0 never gets close enough and ends at 1/100, and anything above 100 is capped
        /// at 100/1.
        /// </summary>
        public void GetAspectRatioFraction(double ratio, out int numerator, out int denominator)
        {
            double absRatio = Math.Abs(ratio);
            numerator = 1;
            denominator = 1;

            // Trova la frazione più vicina
            double minError = Math.Abs(numerator / (double)denominator - absRatio);

            for (int num = 1; num <= 100; num++)
            {
                for (int den = 1; den <= 100; den++)
                {
                    double currentRatio = num / (double)den;
                    double error = Math.Abs(currentRatio - absRatio);

                    if (error < minError)
                    {
                        minError = error;
                        numerator = num;
                        denominator = den;
                    }

                    if (minError < 0.001)
                        break;
                }

                if (minError < 0.001)
                    break;
            }

            // Semplifica la frazione
            int gcd = GCD(numerator, denominator);
            if (gcd > 1)
            {
                numerator /= gcd;
                denominator /= gcd;
            }
        }

        private int GCD(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        /// <summary>
        /// Accepts 0 to 19, including the three entries without a paired value.
        /// </summary>
        public bool IsValidPostTypeIndex(int index)
        {
            return index >= 0 && index < FrameTypes.Count;
        }

        public double GetAspectRatio(int postTypeIndex, double customAR = 1.0)
        {
            var info = GetAspectRatioInfo(postTypeIndex, customAR);
            return info.Value;
        }

        // Funzione helper per convertire input dell'utente in valore numerico
        public double ParseCustomAspectRatio(string input, double defaultValue = 1.0)
        {
            if (string.IsNullOrWhiteSpace(input))
                return defaultValue;

            // Prova diversi formati di input
            if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ||
                double.TryParse(input, out value))
                return value;

            // Falls back to "w:h" form, where each side is parsed the same way, so "16:9" gives
            // 1.777.... A zero or negative height, a missing colon, or more than one colon returns
            // defaultValue.
            var parts = input.Split(':');
            if (parts.Length == 2 &&
                (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double w) ||
                 double.TryParse(parts[0], out w)) &&
                (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double h) ||
                 double.TryParse(parts[1], out h)) &&
                h > 0)
            {
                return w / h;
            }

            return defaultValue;
        }

        /// <summary>
        /// For example, 1.777... becomes "16:9" and 2.0 becomes "2:1".
        /// </summary>
        public string FormatAspectRatio(double ratio)
        {
            GetAspectRatioFraction(ratio, out int w, out int h);
            return $"{w}:{h}";
        }
    }
}
