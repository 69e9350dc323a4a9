/*
 * Checks GalneTix data components by placing each in a fresh host, setting inputs as text, solving
 * and comparing outputs as strings. Menu items switch a component's mode before the next solve, so
 * inputs are set after RunMenu. Expected values are worked by hand from the inputs, as traced at
 * each test.
 */
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using GHHost;
using Xunit;

namespace GalneTix.Tests
{
    public class DataTests
    {
        [Fact]
        public void NumberLetterConverterConvertsBothWays()
        {
            var host = TestHost.New();
            var comp = host.Place("Number Letter Converter");
            Host.SetInput(comp, "Input", "0", "2", "27");
            host.Solve();
            Assert.Equal(new[] { "A", "C", "AB" }, TestHost.Out(comp, 0));

            Assert.True(Host.RunMenu(comp, "Letters → Numbers"));
            Host.SetInput(comp, "Input", "A", "c", "AB");
            host.Solve();
            Assert.Equal(new[] { "0", "2", "27" }, TestHost.Out(comp, 0));
        }

        [Fact]
        public void SeriesAdvancedMakesNumbersAndLetters()
        {
            var host = TestHost.New();
            var comp = host.Place("Series Advanced");
            Host.SetInput(comp, "Start", "1");
            Host.SetInput(comp, "Step", "0.5");
            Host.SetInput(comp, "Count", "3");
            host.Solve();
            Assert.Equal(new[] { "1.00", "1.50", "2.00" }, TestHost.Out(comp, 0));

            Assert.True(Host.RunMenu(comp, "Generate Letters"));
            Host.SetInput(comp, "Start", "25");
            Host.SetInput(comp, "Step", "1");
            host.Solve();
            Assert.Equal(new[] { "Z", "AA", "AB" }, TestHost.Out(comp, 0));
        }

        [Fact]
        public void CsvReaderWriterCreatesAppendsAndReads()
        {
            var dir = TestHost.TempDir();
            var host = TestHost.New();
            var comp = host.Place("CSV Reader/Writer");
            Host.SetInput(comp, "FilePath", dir);
            Host.SetInput(comp, "FileName", "data");
            Host.SetInput(comp, "Headers", "a", "b");
            Host.SetInput(comp, "Values", "{0}=1", "{0}=2", "{1}=3", "{1}=4");
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            string file = Path.Combine(dir, "data.csv");
            // The file may start with a byte-order mark, which is trimmed before comparing.
            Assert.Equal(new[] { "a,b", "1,3", "2,4" }, File.ReadAllLines(file).Select(l => l.Trim('\uFEFF')).ToArray());

            Host.SetInput(comp, "Run", "false");
            host.Solve();
            // Append mode, with Run toggled false then true, adds one row 5,6, giving four lines.
            Assert.True(Host.RunMenu(comp, "Append to File"));
            Host.SetInput(comp, "Values", "{0}=5", "{1}=6");
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            Assert.Equal(4, File.ReadAllLines(file).Length);
            Assert.Equal("5,6", File.ReadAllLines(file).Last());

            Host.SetInput(comp, "Run", "false");
            // Read mode takes the full file path; output 1 holds the headers and output 2 the
            // values column by column: 1, 2, 5 from a, then 3, 4, 6 from b.
            Host.SetInput(comp, "FilePath", file);
            host.Solve();
            Assert.True(Host.RunMenu(comp, "Read File"));
            Host.SetInput(comp, "Run", "true");
            host.Solve();
            Assert.Equal(new[] { "a", "b" }, TestHost.Out(comp, 1));
            Assert.Equal(new[] { "1", "2", "5", "3", "4", "6" }, TestHost.Out(comp, 2));
        }

        [Fact]
        public void RandomizerRepeatsItsDrawForAFixedSeed()
        {
            var host = TestHost.New();
            var comp = host.Place("Randomizer");
            Host.SetInput(comp, "Domain", "10 To 20");
            Host.SetInput(comp, "Count", "6");
            Host.SetInput(comp, "Seed", "7");
            host.Solve();
            var first = TestHost.Out(comp, 0);
            Assert.Equal(6, first.Length);
            // Values are parsed with the invariant culture, so the range check holds whatever
            // culture the machine uses.
            Assert.All(first, v => Assert.InRange(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture), 10, 20));
            var again = host.Place("Randomizer");
            Host.SetInput(again, "Domain", "10 To 20");
            Host.SetInput(again, "Count", "6");
            Host.SetInput(again, "Seed", "7");
            host.Solve();
            Assert.Equal(first, TestHost.Out(again, 0));
            // A recompute with the same seed gives the same draw again.
            comp.ExpireSolution(true);
            Assert.Equal(first, TestHost.Out(comp, 0));

            // In shuffle mode a List wins over Domain, as a remark says, and the output is a
            // permutation of the list, compared after sorting.
            Assert.True(Host.RunMenu(comp, "Shuffle Values"));
            Host.SetInput(comp, "List", "1", "2", "3", "4");
            host.Solve();
            Assert.Contains("Both List and Domain provided. List will be used.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            Assert.Equal(new[] { "1", "2", "3", "4" }, TestHost.Out(comp, 0).OrderBy(v => v).ToArray());
            // Shuffle deals each distinct value once, as its remark says.
            Host.SetInput(comp, "List", "1.5", "1.5", "2", "3");
            host.Solve();
            // The list 1.5, 1.5, 2, 3 has three distinct values while Count is still 6, so only
            // three come out.
            Assert.Contains("Count (6) exceeds unique values in list (3). Only 3 values will be returned.", comp.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
            Assert.Equal(new[] { "1.5", "2", "3" }, TestHost.Out(comp, 0).OrderBy(v => v).ToArray());
        }

        [Fact]
        public void RandomizerUniqueValuesDrawsTheCountAskedWithoutRepeats()
        {
            var host = TestHost.New();
            var comp = host.Place("Randomizer");
            Assert.True(Host.RunMenu(comp, "Unique Values"));
            Host.SetInput(comp, "List", "1.2", "3.7", "5", "8.4", "10");
            Host.SetInput(comp, "Count", "4");
            Host.SetInput(comp, "Seed", "7");
            host.Solve();
            var values = TestHost.Out(comp, 0);
            Assert.Equal(4, values.Distinct().Count());
            Assert.All(values, v => Assert.Contains(v, new[] { "1.2", "3.7", "5", "8.4", "10" }));
        }

        [Fact]
        public void GradientDecoderReadsColoursAndGripPositions()
        {
            var host = TestHost.New();
            var comp = host.Place("CZGradDecod");
            Host.SetInput(comp, "CZText", "/* Permalink */", "background: rgb(30,87,153);",
                "background: linear-gradient(to right, rgba(30,87,153,1) 0%,rgba(41,137,216,1) 50%,rgba(125,185,232,1) 100%);");
            host.Solve();
            Assert.Equal(new[] { "0", "0.5", "1" }, TestHost.Out(comp, 1));
            Assert.Equal(3, TestHost.Out(comp, 0).Length);
        }
    }
}
