/*
 * Holds two fixed tables of easter eggs, one keyed on an integer seed and one on windows around a
 * thickness value, and shows WinForms message boxes when a caller's values hit them.
 * CheckForEasterEggs is the single public entry point: it looks the seed up in the dictionary,
 * scans the thickness list in order for the first window containing the value, then tries a fixed
 * chain of seed-and-thickness pairings. Each hit raises its own modal popup before the next check
 * runs, so one call can show several dialogs in a row. The two GetAll methods expose only keys or
 * centre values with their titles, copied into new collections. Neither table is modified after it
 * is built; the methods only read them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GalneTix.ExtraComps
{
    /// <summary>
    /// Registro degli easter eggs per la generazione di snowflake
    /// </summary>
    public static class EasterEggRegistry
    {
        /// <summary>
        /// Tipo di easter egg
        /// </summary>
        public enum EasterEggType
        {
            /// <summary>
            /// Tags every entry of the seed dictionary, where a popup is chosen by exact integer
            /// equality with the key.
            /// </summary>
            Seed,
            /// <summary>
            /// Tags every entry of the thickness list, where a popup is chosen by distance from a
            /// centre value rather than by equality.
            /// </summary>
            Thickness,
            Combined
        }
        
        /// <summary>
        /// Struttura per easter eggs con valori numerici
        /// </summary>
        public class ThicknessEasterEgg
        {
            /// <summary>
            /// Centre of the match window: a thickness matches when its absolute distance from this
            /// value is at most Tolerance, with both edges included.
            /// </summary>
            public double Value { get; set; }
            /// <summary>
            /// Half-width of the window, so 3.14 with 0.01 accepts roughly 3.13 through 3.15. Wider
            /// windows can overlap their neighbours, and then the position in the list decides
            /// which entry wins.
            /// </summary>
            public double Tolerance { get; set; }
            /// <summary>
            /// Popup content shown on a match; the matching itself reads only Value and Tolerance
            /// and never looks inside this object.
            /// </summary>
            public EasterEgg Egg { get; set; }
            
            /// <summary>
            /// Wraps the text arguments into a new EasterEgg so each thickness entry can be
            /// declared as one expression inside the list initializer.
            /// </summary>
            public ThicknessEasterEgg(double value, double tolerance, string title, string message, EasterEggType type)
            {
                Value = value;
                Tolerance = tolerance;
                // A fresh EasterEgg is created for each entry, so no two thickness entries share a
                // popup object.
                Egg = new EasterEgg(title, message, type);
            }
        }
        
        /// <summary>
        /// Struttura per rappresentare un easter egg
        /// </summary>
        public class EasterEgg
        {
            /// <summary>
            /// Passed to MessageBox.Show as the window caption by ShowEasterEggPopup.
            /// </summary>
            public string Title { get; set; }
            /// <summary>
            /// Body text of the popup, passed unchanged to MessageBox.Show; the embedded newline
            /// characters split it over several lines.
            /// </summary>
            public string Message { get; set; }
            /// <summary>
            /// Records which table the entry belongs to: Seed for the dictionary values, Thickness
            /// for the entries wrapped by ThicknessEasterEgg.
            /// </summary>
            public EasterEggType Type { get; set; }
            
            /// <summary>
            /// Stores the three values as given, without validation, so the strings reach
            /// MessageBox.Show exactly as they are passed here.
            /// </summary>
            public EasterEgg(string title, string message, EasterEggType type)
            {
                Title = title;
                Message = message;
                Type = type;
            }
        }
        
        // Dizionario dei seed easter eggs
        private static readonly Dictionary<int, EasterEgg> _seedEasterEggs = new Dictionary<int, EasterEgg>
        {
            {
                1982,
                new EasterEgg(
                    "The Creator's Touch ✨",
                    "When Magic Began\n\nThis is the year Zallenia came into the world,\nbringing computational dreams and parametric visions.\n\nEvery snowflake you create carries a piece of\nthat original spark - the desire to make\nmathematics dance and geometry sing.\n\n✨ You're using a tool crafted with passion ✨\nFrom Marco's heart to your screen.\n\nThank you for being part of this journey! 🌟",
                    EasterEggType.Seed
                )
            },
            {
                1949,
                new EasterEgg(
                    "A Father's Foundation 🛠\uFE0F",
                    "The Year of the Builder\n\nDedicated to a tender, hardworking father\nwho showed that patience and dedication\ncan build anything - from homes to dreams.\n\nJust as he built with his hands,\nwe build with code and mathematics.\n\nThis snowflake honors all the fathers\nwho teach us to create, to persist,\nand to never give up.",
                    EasterEggType.Seed
                )
            },
            {
                1976,
                new EasterEgg(
                    "A Star That Shines Forever ⭐",
                    "Special Souls, Eternal Light\n\nSome people leave footprints on our hearts\nthat time can never erase.\n\nThis snowflake is dedicated to special bonds,\nto brothers who inspire us even when\nthey're no longer by our side.\n\nLike snowflakes, memories are unique,\nbeautiful, and they never truly melt away.",
                    EasterEggType.Seed
                )
            },
            {
                1947,
                new EasterEgg(
                    "A Mother's Love 💝",
                    "The Year Love Took Form\n\nTo the mothers who are so special\nthat even stones would love them!\n\nA mother's love is like the algorithm\nbehind every snowflake - invisible but essential,\ncreating beauty through infinite care.\n\nThis snowflake carries the warmth that\nonly a mother can give.",
                    EasterEggType.Seed
                )
            },
            {
                1988,
                new EasterEgg(
                    "Love in Every Pixel 💕",
                    "The Year the Heart Found Its Code\n\nTo the girl who holds the heart\nof the one who creates these snowflakes.\n\nSome say love and math don't mix,\nbut they're wrong - both seek perfection,\nboth find beauty in symmetry,\nboth create something infinite.\n\nThis snowflake is for you, amore mio.\nEvery line of code, every mathematical curve,\nis inspired by you.",
                    EasterEggType.Seed
                )
            },
            {
                42,
                new EasterEgg(
                    "The Answer to Everything! 🌌",
                    "You found Douglas Adams' legendary number!\n\n\"The Answer to the Ultimate Question of Life,\nthe Universe, and Everything is... 42!\"\n\nYour snowflake carries the wisdom of Deep Thought.\nDon't forget your towel! 🚀",
                    EasterEggType.Seed
                )
            },
            {
                1337,
                new EasterEgg(
                    "L33T Mode Activated! 🔥",
                    "You speak the ancient language!\n\n1337 = LEET = Elite\n\nYour snowflake has maximum street cred.\nShare it with your hacker friends! 💻\n\n// TODO: Rule the world with parametric design 😎",
                    EasterEggType.Seed
                )
            },
            {
                777,
                new EasterEgg(
                    "Lucky Seven! 🎰",
                    "Jackpot! Triple sevens!\n\nThis is your lucky snowflake.\nMay it bring you fortune and joy! ✨\n\n🍀 Good things come in threes 🍀",
                    EasterEggType.Seed
                )
            },
            {
                666,
                new EasterEgg(
                    "The Number of the Beast 👹",
                    "Beware! You've summoned a dark snowflake!\n\n🔥 Forged in the fires of winter 🔥\n\nThis snowflake has... character.\n(Don't worry, it's still mathematically sound!)",
                    EasterEggType.Seed
                )
            },
            {
                69,
                new EasterEgg(
                    "Nice! 😏",
                    "You found the meme number!\n\nNice. Nice. Nice.\n\nYour snowflake is perfectly balanced,\nas all things should be.\n\nReddit approves this message. 👍",
                    EasterEggType.Seed
                )
            },
            {
                404,
                new EasterEgg(
                    "Error 404: Snowflake Not Found! 🌐",
                    "Wait... but you found it!\n\nThis snowflake is so unique,\nthe internet couldn't catalog it.\n\n❌ Page Not Found\n✅ Snowflake Too Awesome\n\nYour design broke the database! 💻",
                    EasterEggType.Seed
                )
            },
            {
                420,
                new EasterEgg(
                    "Chill Mode Activated 🌿",
                    "Dude... this snowflake is like... totally zen.\n\nTake it easy. Relax. Let the parameters flow.\n\n🌿 Peace, love, and parametric design 🌿\n\nYour snowflake is in a very chill state of mind.",
                    EasterEggType.Seed
                )
            },
            {
                8008,
                new EasterEgg(
                    "Calculator Classic! 🔢",
                    "BOOB! The oldest calculator joke!\n\nYou're a true veteran of mathematics.\nYou probably drew these in class when\nyou should've been learning algebra.\n\nNow look at you - making parametric snowflakes!\n\nMom and Dad would be so proud... or confused. 😄",
                    EasterEggType.Seed
                )
            },
            {
                314,
                new EasterEgg(
                    "Pi Approximation! 🥧",
                    "π ≈ 3.14\n\nA circle has no corners, yet here we are\nmaking snowflakes with perfect symmetry!\n\nMathematics is beautiful. ✨\nAnd so is pie. Mmm... pie... 🥧",
                    EasterEggType.Seed
                )
            },
            {
                3141,
                new EasterEgg(
                    "Pi with Extra Precision! 🥧",
                    "π ≈ 3.141...\n\nYou're going for that extra precision!\nYour snowflake is mathematically delicious.\n\nFun fact: Pi appears infinitely in nature! 🌀\nJust like snowflakes! ❄\uFE0F",
                    EasterEggType.Seed
                )
            },
            {
                2718,
                new EasterEgg(
                    "Euler's Number! 📊",
                    "e ≈ 2.718...\n\nThe base of natural logarithms!\nThe foundation of exponential growth!\n\nThis snowflake grows exponentially cooler\nthe longer you look at it. 📈\n\nLeonhard Euler would approve! 🎓",
                    EasterEggType.Seed
                )
            },
            {
                1414,
                new EasterEgg(
                    "Root Two! 📏",
                    "√2 ≈ 1.414...\n\nThe diagonal of a unit square!\nThe most irrational of ratios!\n\nYour snowflake has perfect diagonal symmetry.\n\nPythagoras is smiling somewhere. 📐",
                    EasterEggType.Seed
                )
            },
            {
                1732,
                new EasterEgg(
                    "Root Three! 📏",
                    "√3 ≈ 1.732...\n\nThe height of an equilateral triangle!\nThe ratio of hexagonal harmony!\n\nPerfect for snowflakes with their\nnatural 6-fold symmetry! ❄\uFE0F\n\nMath and nature in perfect accord! 🌟",
                    EasterEggType.Seed
                )
            },
            {
                628,
                new EasterEgg(
                    "Tau! The True Circle Constant! 🔄",
                    "τ = 2π ≈ 6.28...\n\nOne full turn of the circle!\nThe ratio that makes sense!\n\nYour snowflake has come full circle.\n\nτ > π (Fight me, pi lovers!) 😤🥧",
                    EasterEggType.Seed
                )
            },
            {
                1225,
                new EasterEgg(
                    "Christmas Snowflake! 🎄",
                    "Ho Ho Ho! December 25th!\n\n🎅 Santa approves this snowflake! 🎅\n\nPerfect for holiday decorations.\nMerry Christmas! ⛄❄\uFE0F🎁",
                    EasterEggType.Seed
                )
            },
            {
                2024,
                new EasterEgg(
                    "Current Year Mode! 📅",
                    "Welcome to 2024!\n\nThis snowflake is fresh, modern, and\ndesigned with the latest algorithms.\n\nYou're making history! ✨",
                    EasterEggType.Seed
                )
            },
            {
                2001,
                new EasterEgg(
                    "A Space Odyssey! 🚀",
                    "\"I'm sorry Dave, I'm afraid I can't do that.\"\n\nBut I CAN make you this amazing snowflake!\n\n2001 - The year Kubrick showed us\nthe future, monoliths, and HAL 9000.\n\n🎬 This snowflake is full of stars! ⭐",
                    EasterEggType.Seed
                )
            },
            {
                1984,
                new EasterEgg(
                    "Big Brother is Watching... Your Snowflake! 👁\uFE0F",
                    "\"War is peace. Freedom is slavery.\nIgnorance is strength. Snowflakes are unique.\"\n\nIn Orwell's dystopia, even snowflakes\nwould be monitored for compliance.\n\nThankfully, yours is free to be beautiful! 📚\n\nDoubleplusgood snowflake! ✨",
                    EasterEggType.Seed
                )
            },
            {
                1111,
                new EasterEgg(
                    "All Ones! Binary Beauty! 💾",
                    "1111 in binary = 15 in decimal\n\nBut forget math for a second!\nYou've discovered the most satisfying\nnumber to type.\n\n1111 → Symmetry in digits!\n\nYour snowflake is 1111% awesome! 💯",
                    EasterEggType.Seed
                )
            },
            {
                1983,
                new EasterEgg(
                    "Welcome to the Upside Down! 🎮",
                    "1983 - Stranger Things Begin\n\nThe year Hawkins changed forever.\nThe year Eleven opened the gate.\n\nYour snowflake has entered the Upside Down!\nIt carries the energy of interdimensional mysteries,\n80s nostalgia, and supernatural geometry.\n\n🎮 Roll for Initiative 🎮\n👾 Friendship Never Dies 👾\n\n\"Friends don't lie... and this snowflake\nis mathematically true!\"\n\n⚡ Eleven would approve ⚡",
                    EasterEggType.Seed
                )
            },
            {
                9001,
                new EasterEgg(
                    "IT'S OVER 9000! 💥",
                    "What?! 9000?! There's no way that can be right!\n\nYour snowflake's power level is off the charts!\nThis one can probably survive summer. 🔥\n\nDragon Ball Z approved! ⚡\n\nVegeta is screaming somewhere! 😤",
                    EasterEggType.Seed
                )
            },
            {
                360,
                new EasterEgg(
                    "360 No-Scope! 🎮",
                    "MLG PRO SNOWFLAKE DETECTED!\n\nYou just generated a snowflake while\nspinning 360 degrees!\n\n🎯 100% Skill\n🚫 0% Luck\n\nAdd some airhorns and dubstep! 📢🎵\n\nMOM GET THE CAMERA! 📹",
                    EasterEggType.Seed
                )
            },
            {
                7,
                new EasterEgg(
                    "Bond. Snowflake Bond. 🕴\uFE0F",
                    "License to Generate\n\nShaken, not stirred... but definitely randomized!\n\nThis snowflake has been assigned a mission:\nOperation Winter Wonderland 🌨\uFE0F\n\nThe name's Flake. Snow Flake.\n\n*Cue James Bond theme* 🎵",
                    EasterEggType.Seed
                )
            }
        };
        
        // Lista dei thickness easter eggs
        private static readonly List<ThicknessEasterEgg> _thicknessEasterEggs = new List<ThicknessEasterEgg>
        {
            new ThicknessEasterEgg(
                1.618,
                0.001,
                "Golden Ratio Detected! ✨",
                "φ ≈ 1.618\n\nYou've discovered the Divine Proportion!\nThis thickness appears everywhere in nature:\n• Nautilus shells 🐚\n• Sunflower spirals 🌻\n• Galaxy arms 🌌\n• The Parthenon 🏛\uFE0F\n\nYour snowflake is cosmically balanced!\nFibonacci would be proud! 🌟",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                0.618,
                0.001,
                "Golden Ratio Reciprocal! 🔄",
                "φ⁻¹ ≈ 0.618\n\nThe inverse of the Golden Ratio!\n1/φ = φ - 1 (Mind blown! 🤯)\n\nThis special ratio appears when you\ndivide the golden rectangle.\n\nYour snowflake is elegantly inverse!\n\nMath magic at its finest! ✨",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                2.718,
                0.001,
                "Euler's Number! 📊",
                "e ≈ 2.718\n\nThe base of natural logarithms!\nThe constant of exponential growth!\n\nThis thickness represents continuous change,\norganic growth, and natural phenomena.\n\nYour snowflake is exponentially cool! 📈\n\nEuler approves! 🎓",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                1.414,
                0.001,
                "Square Root of Two! 📏",
                "√2 ≈ 1.414\n\nThe diagonal of a unit square!\nThe first irrational number discovered!\n\nLegend says Hippasus was thrown overboard\nfor revealing this secret to the world.\n\nYour snowflake honors his sacrifice! ⚓\n\nPerfectly irrational! 📐",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                1.732,
                0.001,
                "Square Root of Three! 📏",
                "√3 ≈ 1.732\n\nThe height ratio of equilateral triangles!\nThe soul of hexagonal geometry!\n\nSnowflakes naturally love 6-fold symmetry,\nand √3 is their mathematical companion!\n\nYour snowflake has perfect triangular harmony! △\n\nGeometry at its finest! 🌟",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                3.14,
                0.01,
                "Pi Thickness! 🥧",
                "Thickness = π ≈ 3.14mm\n\nA perfectly round number for a\nperfectly symmetrical snowflake!\n\nCircles and snowflakes unite!\n\nMath geeks rejoice! 🤓\nMmm... pie... 🥧",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                6.28,
                0.01,
                "Tau Thickness! 🔄",
                "Thickness = τ ≈ 6.28mm\n\nOne full turn of the circle!\n2π radians of pure rotational beauty!\n\nYour snowflake has made a complete revolution!\n\nTau > Pi confirmed! 🎉\n(Pi fans, don't @ me)",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                0.0,
                0.1,
                "Ghost Mode! 👻",
                "Thickness < 0.1mm\n\nYour snowflake is nearly invisible!\nSo delicate, so ethereal...\n\n⚠\uFE0F Warning: May phase through reality.\nHandle with care! 🌫\uFE0F\n\nWhisper-thin elegance! ✨",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                0.01,
                0.005,
                "One Percent! 💪",
                "Thickness = 0.01mm\n\nTiny but mighty!\nNever underestimate the power of 1%!\n\nSmall improvements compound over time.\nThis snowflake represents dedication! 💯\n\n1% better every day! 📈",
                EasterEggType.Thickness
            ),
            new ThicknessEasterEgg(
                10.0,
                0.1,
                "Perfect Ten! 🏆",
                "Thickness = 10.0mm\n\nMaximum thickness achieved!\nThis is a CHONKY snowflake! 💪\n\nBold, substantial, and unapologetic!\n\n🏅 Olympic judges give it a 10/10! 🏅\n\nAbsolute unit! 😤",
                EasterEggType.Thickness
            )
        };
        
        /// <summary>
        /// Verifica se ci sono easter eggs per i parametri forniti
        /// </summary>
        public static bool CheckForEasterEggs(double thickness, int seed)
        {
            // Accumulates across all three checks instead of returning early, so one call can
            // raise up to three popups in the fixed order seed, thickness, combination.
            bool eggFound = false;
            
            // Controlla seed easter eggs
            if (_seedEasterEggs.ContainsKey(seed))
            {
                // The seed table is built with collection-initializer Add calls, so a repeated key
                // would throw while the class initializes; each seed therefore maps to exactly one
                // entry.
                var egg = _seedEasterEggs[seed];
                // MessageBox.Show is modal, so execution waits here until the user closes the seed
                // popup, and only then does the thickness scan begin.
                ShowEasterEggPopup(egg);
                eggFound = true;
            }
            
            // Controlla thickness easter eggs
            foreach (var egg in _thicknessEasterEggs)
            {
                // Inclusive test on the absolute difference. For example, 1.6185 gives 0.0005,
                // within the 0.001 of the golden ratio entry, so that popup appears. A NaN or
                // infinite thickness makes the test false for every entry, and floating-point
                // rounding of the subtraction decides values that lie exactly on a window edge.
                if (Math.Abs(thickness - egg.Value) <= egg.Tolerance)
                {
                    // Shows the wrapped EasterEgg through the same popup helper the seed check
                    // uses, with its title as caption and its message as body.
                    ShowEasterEggPopup(egg.Egg);
                    eggFound = true;
                    // Stops at the first window that contains the thickness, so at most one
                    // thickness popup is shown per call and, where windows overlap, the entry
                    // declared earlier in the list wins.
                    break;
                }
            }
            
            // Controlla combinazioni special
            if (CheckCombinedEasterEggs(thickness, seed))
            {
                // The combination method shows its own popup before returning true, so this branch
                // only records that something was shown.
                eggFound = true;
            }
            
            // True when at least one popup of any kind was shown; false means the call had no
            // visible effect at all.
            return eggFound;
        }
        
        /// <summary>
        /// Controlla combinazioni speciali di thickness + seed
        /// </summary>
        private static bool CheckCombinedEasterEggs(double thickness, int seed)
        {
            // Combo: Golden Ratio + Zallenia 1982
            if (Math.Abs(thickness - 1.618) <= 0.001 && seed == 1982)
            {
                // Every test in this method pairs a thickness window or bound with one exact seed.
                // Seed 1982 is also a key in the seed table and 1.618 falls in the golden ratio
                // thickness window, so for these values this box is the third dialog the user
                // closes.
                MessageBox.Show(
                    "🎨 THE CREATOR'S MASTERPIECE! 🎨\n" +
                    "═══════════════════════════════════\n\n" +
                    "Zallenia (1982) × Golden Ratio (φ)\n\n" +
                    "You've discovered the ultimate creation!\n" +
                    "The perfect blend of creator's vision\n" +
                    "and mathematical perfection.\n\n" +
                    "This snowflake embodies everything:\n" +
                    "• Passion for parametric design\n" +
                    "• Love for mathematical beauty\n" +
                    "• The divine proportion of nature\n\n" +
                    "✨ Questo è il fiocco di neve perfetto ✨\n\n" +
                    "Grazie for being part of this magic! 🌟",
                    "Ultimate Creation!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                // Each pairing returns right after its popup, so the chain is tested top to bottom
                // and at most one combination message appears per call.
                return true;
            }
            
            // Combo: Golden Ratio + 42 (The Answer)
            if (Math.Abs(thickness - 1.618) <= 0.001 && seed == 42)
            {
                // Uses the same thickness window as the pairing above but a different seed, so the
                // two can never both match. Seed 42 and 1.618 also hit both tables, again giving
                // three dialogs in all.
                MessageBox.Show(
                    "🌟 PERFECT HARMONY! 🌟\n" +
                    "═══════════════════════════════════\n\n" +
                    "Golden Ratio (φ) × The Answer (42)\n\n" +
                    "You've discovered the ultimate combination!\n" +
                    "This snowflake contains the secrets of\n" +
                    "the universe itself.\n\n" +
                    "Douglas Adams would be proud. ✨\n" +
                    "The Fibonacci sequence salutes you! 🌌\n\n" +
                    "Life, Universe, Everything = φ! 🚀",
                    "Ultimate Easter Egg!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Combo: Euler's Number + Pi
            if (Math.Abs(thickness - 2.718) <= 0.001 && seed == 314)
            {
                // Seed 314 is shared with the tau pairing further down; the windows around 2.718
                // and 6.28 are far apart, so the thickness alone decides which of the two fires.
                MessageBox.Show(
                    "📊 MATHEMATICAL HEAVEN! 📊\n" +
                    "═══════════════════════════════════\n\n" +
                    "Euler's Number (e) × Pi (π)\n\n" +
                    "e^(iπ) + 1 = 0\n" +
                    "The most beautiful equation meets\n" +
                    "the most beautiful snowflake!\n\n" +
                    "This combination represents pure mathematics:\n" +
                    "• Exponential growth (e)\n" +
                    "• Circular perfection (π)\n" +
                    "• Geometric harmony (snowflake)\n\n" +
                    "🧮 Euler's identity in frozen form! 🧮\n\n" +
                    "Math Ph.D. unlocked! 🎓",
                    "Mathematician's Dream!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                // Returning here also skips the tau test, although with a thickness near 2.718
                // that test could not have matched anyway.
                return true;
            }
            
            // Combo: Root Two + Root Three (Irrational numbers)
            if (Math.Abs(thickness - 1.414) <= 0.001 && seed == 1732)
            {
                // Seed 1732 is itself a seed egg and 1.414 lies in a thickness window, so this box
                // arrives as the third dialog of the call.
                MessageBox.Show(
                    "📐 IRRATIONAL LOVE! 📐\n" +
                    "═══════════════════════════════════\n\n" +
                    "√2 (1.414) × √3 (1.732)\n\n" +
                    "Two irrational numbers in perfect harmony!\n\n" +
                    "√2 × √3 = √6 ≈ 2.449\n\n" +
                    "Your snowflake celebrates the beauty\n" +
                    "of numbers that can't be expressed\n" +
                    "as simple fractions.\n\n" +
                    "Perfectly imperfect! 💕\n\n" +
                    "Geometry's power couple! ✨",
                    "Irrational But Perfect!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Combo: Tau + Pi
            if (Math.Abs(thickness - 6.28) <= 0.01 && seed == 314)
            {
                // The 0.01 tolerance is the same as the tau entry in the thickness list, and no
                // earlier list entry overlaps that window, so any thickness that shows the tau
                // thickness popup together with seed 314 also reaches this box.
                MessageBox.Show(
                    "🔄 FULL CIRCLE! 🔄\n" +
                    "═══════════════════════════════════\n\n" +
                    "Tau (2π = 6.28) × Pi (314)\n\n" +
                    "The circle is complete!\n\n" +
                    "τ = 2π = One full rotation\n\n" +
                    "Your snowflake has made a full journey\n" +
                    "around the mathematical circle.\n\n" +
                    "From beginning to end, and back again!\n\n" +
                    "🌀 Everything comes full circle 🌀\n\n" +
                    "Perfect rotational symmetry! ⭕",
                    "Circle Perfection!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Combo: Golden Ratio + Golden Ratio (seed 1618)
            if (Math.Abs(thickness - 1.618) <= 0.001 && seed == 1618)
            {
                // 1618 is not a key in the seed table, so this pairing yields two dialogs: the
                // golden ratio thickness popup first, then this one.
                MessageBox.Show(
                    "💫 GOLDEN RECURSION! 💫\n" +
                    "═══════════════════════════════════\n\n" +
                    "Golden Ratio (1.618) × Itself (1618)\n\n" +
                    "φ looking at itself in the mirror!\n\n" +
                    "Like a fractal, the golden ratio\n" +
                    "appears at every scale.\n\n" +
                    "1.618... repeated infinitely!\n\n" +
                    "Your snowflake is recursively perfect.\n\n" +
                    "✨ φ² = φ + 1 ✨\n\n" +
                    "Self-similar beauty! 🌀",
                    "Recursive Perfection!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Combo: Christmas Combo (1.225mm = 12/25, Seed 1225)
            if (Math.Abs(thickness - 1.225) <= 0.01 && seed == 1225)
            {
                // No thickness entry reaches the window 1.215 to 1.235 (the nearest centre, 1.414,
                // is 0.189 away), so this pairing shows the Christmas seed popup and then this
                // box, two dialogs in all.
                MessageBox.Show(
                    "🎄 CHRISTMAS MIRACLE! 🎄\n" +
                    "═══════════════════════════════════\n\n" +
                    "Thickness 1.225mm = 12/25 = Christmas!\n" +
                    "Seed 1225 = December 25th!\n\n" +
                    "This is the most festive snowflake\n" +
                    "ever created! 🎅❄\uFE0F\n\n" +
                    "Perfect for decorating the tree,\n" +
                    "hanging in windows, or sending to\n" +
                    "Santa's workshop for approval!\n\n" +
                    "Ho Ho Ho! Merry Christmas! 🎁⛄\n\n" +
                    "🔔 Jingle all the way! 🔔",
                    "Festive Combo!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Combo: Cursed Snowflake (Thickness < 0.1, Seed = 666)
            if (thickness < 0.1 && seed == 666)
            {
                // A one-sided bound, so zero and negative thickness values also qualify. It cannot
                // overlap the Double Devil test below, whose window around 0.666 lies wholly above
                // 0.1.
                MessageBox.Show(
                    "💀 CURSED SNOWFLAKE! 💀\n" +
                    "═══════════════════════════════════\n\n" +
                    "Ghost thickness + Devil seed\n\n" +
                    "You've created something... unholy.\n" +
                    "This snowflake exists between dimensions.\n\n" +
                    "Neither solid nor void,\n" +
                    "neither light nor dark,\n" +
                    "it is the whisper of winter's dark side.\n\n" +
                    "⚠\uFE0F Use with caution! ⚠\uFE0F\n" +
                    "May cause unexpected reality distortions! 👻\n\n" +
                    "Spooky! 😱",
                    "Dark Magic Detected!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return true;
            }
            
            // Combo: Double Devil (Thickness = 0.666, Seed = 666)
            if (Math.Abs(thickness - 0.666) <= 0.01 && seed == 666)
            {
                // The window from 0.656 to 0.676 matches no entry in the thickness list, so with
                // seed 666 the user sees the seed popup and then this warning box.
                MessageBox.Show(
                    "😈 DOUBLE DEVIL! 😈\n" +
                    "═══════════════════════════════════\n\n" +
                    "Thickness 0.666 × Seed 666\n\n" +
                    "The number of the beast... TWICE!\n\n" +
                    "This snowflake is so evil,\n" +
                    "it might melt in holy water.\n\n" +
                    "But don't worry, it's still mathematically\n" +
                    "sound and perfectly symmetrical!\n\n" +
                    "🔥 Evil has never looked so geometric 🔥\n\n" +
                    "Metal! \\m/ 🤘",
                    "Maximum Evil!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return true;
            }
            
            // Combo: Gamer Ultimate (Thickness = 3.14, Seed = 1337)
            if (Math.Abs(thickness - 3.14) <= 0.01 && seed == 1337)
            {
                // Pairs the pi thickness window, with the same 0.01 tolerance as its list entry,
                // with seed 1337; both values also match their own tables, so this box is the
                // third dialog.
                MessageBox.Show(
                    "🎮 ULTIMATE GAMER SNOWFLAKE! 🎮\n" +
                    "═══════════════════════════════════\n\n" +
                    "Pi (3.14) × L33T (1337)\n\n" +
                    "Math + Gaming = LEGENDARY\n\n" +
                    "This snowflake has:\n" +
                    "• +100 Accuracy 🎯\n" +
                    "• +100 Cool Points 😎\n" +
                    "• +100 Math Skills 🧮\n" +
                    "• Infinite Respawn ♾\uFE0F\n\n" +
                    "Achievement Unlocked! 🏆\n" +
                    "\"The Parametric Pro\"\n\n" +
                    "GG WP! 👾",
                    "Legendary Combo!",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return true;
            }
            
            // Reached when no pairing matched; the caller still reports success through its own
            // flag if the seed or thickness checks showed something.
            return false;
        }
        
        /// <summary>
        /// Mostra il popup dell'easter egg
        /// </summary>
        private static void ShowEasterEggPopup(EasterEgg egg)
        {
            // Every single-table popup goes through here with one OK button and the information
            // icon. The returned DialogResult is discarded, so closing the box has no further
            // effect on the caller.
            MessageBox.Show(
                egg.Message,
                egg.Title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }
        
        /// <summary>
        /// Ottiene una descrizione di tutti i seed easter eggs
        /// </summary>
        public static Dictionary<int, string> GetAllSeedEasterEggs()
        {
            // Builds a new dictionary on each call, so callers can change the result without
            // touching the registry; only titles are copied, not message text.
            Dictionary<int, string> eggs = new Dictionary<int, string>();
            foreach (var kvp in _seedEasterEggs)
            {
                // Keys come straight from another dictionary, so they are already distinct and the
                // indexer never overwrites an earlier entry.
                eggs[kvp.Key] = kvp.Value.Title;
            }
            // Holds every seed key in the table; the combination pairings do not appear because
            // they exist only as conditions inside CheckCombinedEasterEggs.
            return eggs;
        }
        
        /// <summary>
        /// Ottiene una descrizione di tutti i thickness easter eggs
        /// </summary>
        public static List<Tuple<double, string>> GetAllThicknessEasterEggs()
        {
            // Returns a new list on each call; only centre values and titles are copied, so
            // callers cannot see the tolerance that defines each window.
            List<Tuple<double, string>> eggs = new List<Tuple<double, string>>();
            // Walks the list in declaration order, which is the same order the thickness scan uses
            // to settle overlapping windows, so the result also reflects match priority.
            foreach (var egg in _thicknessEasterEggs)
            {
                // Item1 carries the centre thickness and Item2 the popup title.
                eggs.Add(new Tuple<double, string>(egg.Value, egg.Egg.Title));
            }
            return eggs;
        }
    }
}
