/*
 * Drives the AlkemycKaballah component and a set of plug-in helpers through the test host,
 * reaching plug-in types only by reflection from the assembly of a placed component. Component
 * tests set inputs by name, solve, and read outputs by index; helper tests call public static
 * methods and read ref or out results back from the argument array that reflection fills in. Code
 * that opens forms or message boxes runs on a separate STA thread whose dialogs the host closes
 * and records, so a test can assert the message texts and still finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GHHost;
using Xunit;

namespace GalneTix.Tests
{
    /// <summary>AlkemycKaballah, its CustomFX numerology, and the ExtraComps helpers without a caller.</summary>
    public class ExtraTests
    {
        // The plug-in is loaded by the host, not referenced: its types are reached by name.
        private static Type PluginType(string name) =>
            TestHost.Loaded.Place("AlkemycKaballah").GetType().Assembly.GetType(name, true);

        /// <summary>
        /// Only public static methods are found, and the args array itself is handed to Invoke, so
        /// ref and out results land back in that array after the call, which is how the bday, pyr
        /// and ess slots below get their values.
        /// </summary>
        private static object Call(string type, string method, params object[] args) =>
            PluginType(type).GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// Places a new component on every call and fills the four inputs as text; the caller must
        /// still call Solve before reading outputs.
        /// </summary>
        private static Grasshopper.Kernel.GH_Component Kaballah(Host host, string lang, string name, string surname, string birth)
        {
            var comp = host.Place("AlkemycKaballah");
            Host.SetInput(comp, "Lang", lang);
            Host.SetInput(comp, "Name", name);
            Host.SetInput(comp, "Surname", surname);
            Host.SetInput(comp, "Birth", birth);
            return comp;
        }

        // The nine levels, outputs 1 to 9.
        private static string[] Levels(Grasshopper.Kernel.GH_Component comp) =>
            Enumerable.Range(1, 9).Select(i => TestHost.Out(comp, i).Single()).ToArray();

        /// <summary>Runs the action on its own UI thread; unless told not to, the host closes every form it opens (message boxes too).</summary>
        private static List<string> RunClosingForms(Action action, bool closeForms = true)
        {
            var seen = new List<string>();
            Exception error = null;
            var thread = new Thread(() =>
            {
                // The host timer closes each dialog after 0.2 and passes its text to seen.Add;
                // with closeForms false no timer starts, so the action must close its own forms or
                // the join below times out.
                var timer = closeForms ? Host.CloseDialogsAfter(0.2, seen.Add) : null;
                // An exception is caught on the worker thread, where it would escape the test, and
                // rethrown on the test thread after the join.
                try { action(); } catch (Exception ex) { error = ex; }
                timer?.Stop();
            });
            // Forms and message boxes are run on a single-threaded apartment thread, as WinForms
            // requires.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The limit turns a dialog that never closes into a failed assertion instead of a hung
            // run.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "a dialog stayed open");
            if (error != null) throw error;
            return seen;
        }

        [Fact]
        public void AlkemycKaballahReadsNameAndSurnameFromTheirOwnInputs()
        {
            var host = TestHost.New();
            var comp = Kaballah(host, "1", "Anna", "Rossi", "1982-05-12");
            host.Solve();
            // Date digits 28, letters 31, Life 59; the surname pyramid (Rossi 9) leads the name pyramid (Anna 14): "914".
            Assert.Equal(new[] { "28", "31", "59", "11", "6", "9", "1", "4", "5" }, Levels(comp));
            // Output 0 carries the same nine levels as outputs 1 to 9, gathered in one list.
            Assert.Equal(new[] { "28", "31", "59", "11", "6", "9", "1", "4", "5" }, TestHost.Out(comp, 0));
            Assert.Equal(6, TestHost.Out(comp, 10).Length);
            Assert.Equal(7, TestHost.Out(comp, 11).Length);
            Assert.Equal(4, TestHost.Out(comp, 12).Length);
            // The recurring-number sentence ends with a newline, and output 14 holds a single
            // item.
            Assert.Equal("THE NUMBERS 1 and 4 OCCUR 3 and 2 TIMES\n", TestHost.Out(comp, 13)[0]);
            Assert.Single(TestHost.Out(comp, 14));

            // The same person typed the other way round gives the reading of "Rossi Anna".
            Host.SetInput(comp, "Name", "Rossi");
            Host.SetInput(comp, "Surname", "Anna");
            host.Solve();
            // Only levels 5 and 6 change (6, 9 becomes 9, 3); the date, letters and total levels
            // and the last three stay, so name order affects just those two.
            Assert.Equal(new[] { "28", "31", "59", "11", "9", "3", "1", "4", "5" }, Levels(comp));
        }

        [Fact]
        public void KaballahNumerologyRules()
        {
            // Lower case and accents read as the plain upper-case letters; Italian texts, same numbers.
            var host = TestHost.New();
            var comp = Kaballah(host, "0", "anna", "RÒssì", "1982-05-12");
            host.Solve();
            Assert.Equal(new[] { "28", "31", "59", "11", "6", "9", "1", "4", "5" }, Levels(comp));
            Assert.Equal("I NUMERI 1 e 4 RICORRONO 3 e 2 VOLTE\n", TestHost.Out(comp, 13)[0]);

            // Digit reduction: 93 gives 12, then 3; one digit stays.
            Assert.Equal(3, Call("GalneTix.Functions.CustomFX", "ReduceOneDigit", 93));
            Assert.Equal(7, Call("GalneTix.Functions.CustomFX", "ReduceOneDigit", 7));
            // InterpRes gives the same one-digit result for 93 as ReduceOneDigit.
            Assert.Equal(3, Call("GalneTix.Functions.CustomFX", "InterpRes", 93));

            // "712" read as a date: digits 7 1 2; pyramid 8 3, summed unreduced: 11.
            var bday = new object[] { "712", 0, null };
            // Fills bday[1] with the digit sum, 7 + 1 + 2 = 10, and bday[2] with the digit list
            // that PyramidalCalc then reads.
            Call("GalneTix.Functions.CustomFX", "BdayAdditionCalc", bday);
            Assert.Equal(10, bday[1]);
            Assert.Equal(new List<int> { 7, 1, 2 }, bday[2]);
            var pyr = new object[] { null, bday[2], 2, 0, null };
            // PyramidalCalc reads the digits from slot 1 and writes the unreduced sum to slot 3
            // and every row, the starting digits included, as spaced text to slot 4.
            Call("GalneTix.Functions.CustomFX", "PyramidalCalc", pyr);
            Assert.Equal(11, pyr[3]);
            Assert.Equal(new List<string> { "7 1 2", "8 3" }, pyr[4]);

            // Essence: the total of the list reduced to one digit (24 -> 6).
            var ess = new object[] { new List<int> { 4, 5, 9, 4, 2 }, 0, null };
            // Slot 2 gets each reduction step, 4+5+9+4+2 = 24 then 2+4 = 6, and slot 1 the final
            // digit.
            Call("GalneTix.Functions.CustomFX", "EssenceCalcfromNumList", ess);
            Assert.Equal(6, ess[1]);
            Assert.Equal(new List<int> { 24, 6 }, ess[2]);

            // A key missing from a table gives an empty text (table 6 has keys 1 to 4 only).
            var table = new Dictionary<int, string> { { 1, "one" }, { 4, "four" } };
            // 13 reduces to 1 + 3 = 4, a key of the table, so its text comes back; 7 is already
            // one digit and is not a key.
            Assert.Equal("four", Call("GalneTix.Functions.CustomFX", "InterpCheck", 13, table, 1, 5, true));
            Assert.Equal("", Call("GalneTix.Functions.CustomFX", "InterpCheck", 7, table, 1, 5, true));
        }

        [Fact]
        public void EasterEggRegistryFindsSeedAndThicknessEggs()
        {
            const string registry = "GalneTix.ExtraComps.EasterEggRegistry";
            object found = null;
            // The pair 1.618 and 42 matches both a thickness egg and a seed egg, so three boxes
            // appear in this order and the call returns true.
            var boxes = RunClosingForms(() => found = Call(registry, "CheckForEasterEggs", 1.618, 42));
            Assert.Equal(true, found);
            Assert.Equal(new[] { "The Answer to Everything! 🌌", "Golden Ratio Detected! ✨", "Ultimate Easter Egg!" }, boxes);

            boxes = RunClosingForms(() => found = Call(registry, "CheckForEasterEggs", 5.0, 123));
            Assert.Equal(false, found);
            Assert.Empty(boxes);

            // The seed table has 28 entries and the thickness list 10; the first thickness entry
            // is the 1.618 message shown above.
            var seeds = (Dictionary<int, string>)Call(registry, "GetAllSeedEasterEggs");
            Assert.Equal(28, seeds.Count);
            Assert.Equal("The Answer to Everything! 🌌", seeds[42]);
            var thickness = (List<Tuple<double, string>>)Call(registry, "GetAllThicknessEasterEggs");
            Assert.Equal(10, thickness.Count);
            Assert.Equal(Tuple.Create(1.618, "Golden Ratio Detected! ✨"), thickness[0]);
        }

        [Fact]
        public void SpecialCodeHelperMakesHashAndEncryptedData()
        {
            // All other arguments stay fixed, so only the code and the key differ between entries.
            Func<string, string, string> entry = (code, key) =>
                (string)Call("GalneTix.ExtraComps.SpecialCodeHelper", "CreateRegistryEntry", code, 2, "Ann", "hi", "https://example.org", key);
            string a = entry("SNOW-123", "k1");
            // Equal inputs must give an equal entry, so the encrypted half is repeatable for the
            // same key.
            Assert.Equal(a, entry("SNOW-123", "k1"));
            string[] parts = a.Split('|');
            Assert.Equal(2, parts.Length);
            using (var sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("SNOW-123"))).Replace("-", "").ToLower(), parts[0]);

            // Changing only the key keeps the hash half and changes the encrypted half; changing
            // the code changes the hash half.
            string otherKey = entry("SNOW-123", "k2");
            Assert.Equal(parts[0], otherKey.Split('|')[0]);
            Assert.NotEqual(parts[1], otherKey.Split('|')[1]);
            Assert.NotEqual(parts[0], entry("FROST-9", "k1").Split('|')[0]);
        }

        [Fact]
        public void FrostTouchEventFormShowsTheEventAndClosesWithItsButton()
        {
            // The '+' is how reflection names a type nested inside LicenseControlManager.
            var eventType = PluginType("GalneTix.ExtraComps.LicenseControlManager+FrostTouchEvent");
            var evt = Activator.CreateInstance(eventType);
            eventType.GetProperty("Category").SetValue(evt, "");
            eventType.GetProperty("MaxArms").SetValue(evt, 26);
            eventType.GetProperty("EndDate").SetValue(evt, new DateTime(2027, 1, 6));

            string[] texts = null;
            bool closed = false;
            RunClosingForms(() =>
            {
                // closeForms is false because the form's own button must close it; each DoEvents
                // lets the show and the click be processed before the texts are read and
                // IsDisposed is checked.
                var form = (Form)Activator.CreateInstance(PluginType("GalneTix.ExtraComps.FrostTouchEventForm"), evt, "A winter gift.");
                form.Show();
                Application.DoEvents();
                texts = form.Controls.Cast<Control>().Select(c => c.Text).ToArray();
                form.Controls.OfType<Button>().Single().PerformClick();
                Application.DoEvents();
                closed = form.IsDisposed;
            }, closeForms: false);
            Assert.Contains("❄️ Eternal Frost ❄️", texts);
            Assert.Contains("A winter gift.", texts);
            Assert.Contains("❄️ Random generation: up to 26 arms unlocked!", texts);
            // The expiry line is matched by its prefix and the year only, since the rest of the
            // date text depends on formatting not set here.
            Assert.Contains(texts, t => t.StartsWith("⏰ This blessing expires:") && t.Contains("2027"));
            Assert.True(closed);
        }
    }
}
