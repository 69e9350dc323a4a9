/*
 * Grasshopper component that outputs a list of numbers picked at random, either from an input
 * number list or from an interval domain, so that the same seed repeats the same output.
 * Right-click menu options are kept in private fields, and each click handler changes one field,
 * refreshes the status label under the component and expires the solution so SolveInstance runs
 * again. SolveInstance reads the inputs, chooses the list or the domain as the source, then takes
 * one of three paths (shuffle, unique or plain random draws) and sorts the result unless
 * shuffling. A single Random held in _rand is rebuilt from the seed at the start of each solve,
 * and every helper draws from it, so the order of draws decides the output. A small attributes
 * class at the end stores one flag passed to its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneTix.Properties;

public class RandomizerComponent : GH_Component
{
    /// <summary>
    /// Shared generator: it is null until InitializeRandom runs inside SolveInstance, and every
    /// helper below that draws numbers relies on that call having happened first.
    /// </summary>
    private Random _rand;
    /// <summary>
    /// Builds the compact label from the options, checking unique before shuffle. For example, with
    /// shuffle on, integers on, Descending sort and no repeats chosen, the result is "Shuf Int Des
    /// NoRep", since Substring(0, 3) of "Descending" is "Des".
    /// </summary>
    private string GetStatusMessage()
    {
        string numberType = _useIntegers ? "Int" : "Dec";
        string valueMode = _uniqueValues ? "Uniq" : _shuffleValues ? "Shuf" : "Rnd";
        string sortMode = _sortType != SortType.None ? $" {_sortType.ToString().Substring(0, 3)}" : "";
        string avoidMode = _avoidConsecutive ? " NoRep" : "";
        return $"{valueMode} {numberType}{sortMode}{avoidMode}";
    }

    // Component options
    private bool _useIntegers = false;
    /// <summary>
    /// The Unique and Shuffle click handlers clear each other before toggling, so at most one of
    /// these two flags is true.
    /// </summary>
    private bool _uniqueValues = false;
    private bool _shuffleValues = false;
    /// <summary>
    /// Honored only on the plain random paths in SolveInstance, not when shuffling or drawing
    /// unique values.
    /// </summary>
    private bool _avoidConsecutive = false;
    public enum SortType { None, Ascending, Descending };
    private SortType _sortType = SortType.None;

    public RandomizerComponent()
      : base("Randomizer", "LA_Randomizer",
          "Generates or shuffles random numbers from either a list or domain.\n" +
          "by Dana Example",
          "Zallenia", "6.Data")
    {
        // Sets the label at construction so it is visible before the first solve.
        UpdateMessage();
    }

    /// <summary>
    /// SolveInstance reads these parameters by index 0 to 4, so their order must stay fixed. Count
    /// and Seed are not optional, and if either one is missing the solve returns with no output.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("List", "L", "Input number list to process", GH_ParamAccess.list);
        pManager.AddIntervalParameter("Domain", "D", "Random numbers domain", GH_ParamAccess.item);
        pManager.AddNumberParameter("Step", "N", "Value increment step (optional, for integers or stepped decimals)", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Count", "C", "Number of random values to generate", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Seed", "S", "Seed randomness", GH_ParamAccess.item);

        pManager[0].Optional = true;
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("Values", "V", "Processed values", GH_ParamAccess.list);
    }

    /// <summary>
    /// Check marks mirror the current fields. The "Sort Output" item is added disabled and acts
    /// only as a header, while the three entries under it work as a radio group because each one
    /// sets _sortType rather than toggling it.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        Menu_AppendItem(menu, "Use Integer Numbers",
            IntegerNumbers_Click, true, _useIntegers);
        Menu_AppendItem(menu, "Unique Values",
            UniqueValues_Click, true, _uniqueValues);
        Menu_AppendItem(menu, "Shuffle Values",
            ShuffleValues_Click, true, _shuffleValues);
        Menu_AppendItem(menu, "Avoid Consecutive Repeats",
            AvoidConsecutive_Click, true, _avoidConsecutive);
        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "Sort Output", null, false);
        Menu_AppendItem(menu, "  No Sort",
            NoSort_Click, true, _sortType == SortType.None);
        Menu_AppendItem(menu, "  Ascending",
            SortAsc_Click, true, _sortType == SortType.Ascending);
        Menu_AppendItem(menu, "  Descending",
            SortDesc_Click, true, _sortType == SortType.Descending);

        Menu_AppendSeparator(menu);
        Menu_AppendItem(menu, "ZalleniaDEV", Menu_Info_DoClick, Resources.Zallenia_DEV_logo_24);
        Menu_AppendItem(menu, "About this component", Menu_About_DoClick, Resources.AboutComp_icon1_24);
    }

    private void Menu_Info_DoClick(object sender, EventArgs e)
    {
        System.Diagnostics.Process.Start("https://toolkit-author.example/blog/toolkit/");
    }
    private void Menu_About_DoClick(object sender, EventArgs e)
    {
        System.Diagnostics.Process.Start("https://links-author.example/ATkUpdv134");
    }

    /// <summary>
    /// Each option handler follows the same pattern: it changes the field, refreshes the label,
    /// then calls ExpireSolution(true) so the outputs are recomputed with the new setting.
    /// </summary>
    private void IntegerNumbers_Click(object sender, EventArgs e)
    {
        _useIntegers = !_useIntegers;
        UpdateMessage();
        ExpireSolution(true);
    }

    /// <summary>
    /// If Shuffle is on, clicking Unique turns Shuffle off and Unique on. If Unique is already on,
    /// the click turns it off.
    /// </summary>
    private void UniqueValues_Click(object sender, EventArgs e)
    {
        if (_shuffleValues)
            _shuffleValues = false;
        _uniqueValues = !_uniqueValues;
        UpdateMessage();
        ExpireSolution(true);
    }

    /// <summary>
    /// Mirror of the Unique handler: Shuffle takes over from Unique or turns itself off.
    /// </summary>
    private void ShuffleValues_Click(object sender, EventArgs e)
    {
        if (_uniqueValues)
            _uniqueValues = false;
        _shuffleValues = !_shuffleValues;
        UpdateMessage();
        ExpireSolution(true);
    }

    private void AvoidConsecutive_Click(object sender, EventArgs e)
    {
        _avoidConsecutive = !_avoidConsecutive;
        UpdateMessage();
        ExpireSolution(true);
    }

    /// <summary>
    /// The sort handlers assign a value instead of flipping one, so clicking the current choice
    /// again leaves it unchanged.
    /// </summary>
    private void NoSort_Click(object sender, EventArgs e)
    {
        _sortType = SortType.None;
        UpdateMessage();
        ExpireSolution(true);
    }

    private void SortAsc_Click(object sender, EventArgs e)
    {
        _sortType = SortType.Ascending;
        UpdateMessage();
        ExpireSolution(true);
    }

    private void SortDesc_Click(object sender, EventArgs e)
    {
        _sortType = SortType.Descending;
        UpdateMessage();
        ExpireSolution(true);
    }

    private void UpdateMessage()
    {
        Message = GetStatusMessage();
    }
    /// <summary>
    /// Refreshes the label at the start of every solve so it always matches the current options.
    /// </summary>
    protected override void BeforeSolveInstance()
    {
        UpdateMessage();
    }

    private void InitializeRandom(int seed)
    {
        // A new generator on every solve, so the same seed always gives the same values.
        _rand = new Random(seed);
    }
    /// <summary>
    /// Works on a copy, so the caller's list is never reordered. In integer mode, values are
    /// rounded and duplicates dropped before shuffling, so the result can be shorter than the
    /// input. With Math.Round's default to-even rounding, [2.5, 1.6, 2.0] becomes [2, 2, 2] and
    /// then just [2].
    /// </summary>
    private List<double> ShuffleInputList(List<double> inputList)
    {
        List<double> shuffledList = new List<double>(inputList);

        // For integer mode, ensure we're working with distinct integers only
        if (_useIntegers)
        {
            shuffledList = shuffledList
                .Select(x => Math.Round(x))
                .Distinct()
                .ToList();
        }

        // Fisher-Yates shuffle algorithm
        int n = shuffledList.Count;
        // Fisher-Yates: it walks n down from the last index and swaps slot n with a random slot k
        // in 0..n. For three items it draws k from {0,1,2}, then from {0,1}. Lists of zero or one
        // item come back unchanged.
        while (n > 1)
        {
            n--;
            int k = _rand.Next(n + 1);
            double value = shuffledList[k];
            shuffledList[k] = shuffledList[n];
            shuffledList[n] = value;
        }

        return shuffledList;
    }
    /// <summary>
    /// With a positive step, it picks a whole number of steps from 0 to stepCount with equal chance
    /// and returns min plus that many steps, without rounding. For domain 0..10 with step 3,
    /// stepCount is floor(3.33) = 3, so the result is one of 0, 3, 6 or 9. If step is larger than
    /// the range, stepCount is 0 and min is always returned.
    /// </summary>
    private double GenerateRandomValue(double min, double max, double step = 0)
    {
        if (step > 0)
        {
            // Calculate how many steps fit in the range
            int stepCount = (int)Math.Floor((max - min) / step);

            // Generate a random number of steps (0 to stepCount)
            int randomSteps = _rand.Next(stepCount + 1);

            // Calculate final value based on steps
            return min + (randomSteps * step);
        }
        else
        {
            // Standard random generation when no step is provided
            double randomValue = _rand.NextDouble() * (max - min) + min;
            // NextDouble is in [0, 1), so the unrounded value lies in [min, max). Rounding in
            // integer mode can still reach max, for example 9.7 becomes 10 in domain 0..10.
            return _useIntegers ? Math.Round(randomValue) : randomValue;
        }
    }
    /// <summary>
    /// Turns the domain into a finite pool of candidate values, shuffles it and keeps the first
    /// count items. Take returns fewer items when the pool is smaller than count.
    /// </summary>
    private List<double> ShuffleFromDomain(double min, double max, double step, int count)
    {
        List<double> domainValues;

        if (step > 0)
        {
            // Generate values based on custom step
            domainValues = new List<double>();
            // The +1 includes min itself. For 0..10 with step 3 this gives 4 candidates, and the
            // value <= max test guards the last one.
            int valueCount = (int)Math.Floor((max - min) / step) + 1;

            for (int i = 0; i < valueCount; i++)
            {
                double value = min + (i * step);
                if (value <= max)
                {
                    // Rounding here can create duplicates, which ShuffleInputList then removes in
                    // integer mode.
                    domainValues.Add(_useIntegers ? Math.Round(value) : value);
                }
            }
        }
        else if (_useIntegers)
        {
            // Generate all integers in the range without any step
            int startInt = (int)Math.Ceiling(min);
            int endInt = (int)Math.Floor(max);
            // Covers every whole number within the domain. For 0.2..0.8, startInt is 1 and endInt
            // is 0, so the count is 0 and the pool is empty.
            domainValues = Enumerable.Range(startInt, endInt - startInt + 1)
                .Select(x => (double)x)
                .ToList();
        }
        else
        {
            // For decimal mode without step, generate a reasonable number of values
            int steps = 100; // Arbitrary number of steps
            // Spreads 100 values evenly from min to max, both ends included. For 0..99 the spacing
            // is exactly 1.
            double stepCalc = (max - min) / (steps - 1);
            domainValues = Enumerable.Range(0, steps)
                .Select(i => min + (i * stepCalc))
                .ToList();
        }

        // Shuffle the domain values
        List<double> shuffledValues = ShuffleInputList(domainValues);

        // Return the requested number of values
        return shuffledValues.Take(count).ToList();
    }
    /// <summary>
    /// Sorting returns a new list, while None returns the same list instance.
    /// </summary>
    private List<double> ApplySorting(List<double> values)
    {
        switch (_sortType)
        {
            case SortType.Ascending:
                return values.OrderBy(x => x).ToList();
            case SortType.Descending:
                return values.OrderByDescending(x => x).ToList();
            default:
                return values;
        }
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Declare all variables at the beginning
        List<double> inputList = new List<double>();
        Interval rangeDomain = new Interval();
        int maxCount = 0;
        int seed = 0;
        double step = 0;  // Initialize with default value

        // Get input data
        bool hasInputList = DA.GetDataList(0, inputList);
        bool hasDomain = DA.GetData(1, ref rangeDomain);
        DA.GetData(2, ref step);  // Note: step is optional, so we don't check the return value
        if (!DA.GetData(3, ref maxCount)) return;
        if (!DA.GetData(4, ref seed)) return;

        // Validate inputs
        if (hasInputList && hasDomain)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Both List and Domain provided. List will be used.");
            hasDomain = false;
        }
        else if (!hasInputList && !hasDomain)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Either List or Domain must be provided.");
            return;
        }

        // Validate step in relation to integer mode
        if (_useIntegers && step > 0 && step != Math.Floor(step))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Step value ({step}) will be rounded to {Math.Round(step)} because 'Use Integer Numbers' is active.");
            step = Math.Round(step);
        }
        // Check if step is valid with respect to the domain < (max-min)
        if (step > 0 & hasDomain && step >= rangeDomain.Max - rangeDomain.Min)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Step ({step}) is larger than or equal to domain range ({rangeDomain.Max - rangeDomain.Min}). Only one or no values will be available.");
        }

        // Add warning if Shuffle is active, and the user adjusts the Sort Options
        if (_shuffleValues && _sortType != SortType.None)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Sort option is ignored when Shuffle mode is active.");
        }

        // Initialize random generator
        InitializeRandom(seed);

        List<double> values;

        if (hasInputList)
        {
            // Add messages to inform Avoid Consecutive Repeats in case of no possibility to alternate
            if (_avoidConsecutive && !_shuffleValues && !_uniqueValues)
            {
                // Distinct values are counted the same way the plain random path compares them,
                // rounded first in integer mode.
                int uniqueCount = _useIntegers ? inputList.Select(x => Math.Round(x)).Distinct().Count() : inputList.Distinct().Count();
                if (uniqueCount == 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                        "Avoid Consecutive Repeats cannot be applied: only one unique value in the list.");
                }
            }
            // Generate from input list
            if (_shuffleValues)
            {
                // Get unique values (rounded first in integer mode)
                List<double> uniqueValues = _useIntegers
                    ? inputList.Select(x => Math.Round(x)).Distinct().ToList()
                    : inputList.Distinct().ToList();

                // Add warning if count exceeds unique values
                if (maxCount > uniqueValues.Count)
                {
                    // Only distinct values can be shuffled, so with duplicates in the list the
                    // output is capped below the list length.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Count ({maxCount}) exceeds unique values in list ({uniqueValues.Count}). Only {uniqueValues.Count} values will be returned.");
                }

                // Shuffle the list
                values = ShuffleInputList(uniqueValues).Take(maxCount).ToList();
            }
            else if (_uniqueValues)
            {
                // Get unique values (rounded first in integer mode)
                List<double> uniqueValues = _useIntegers
                    ? inputList.Select(x => Math.Round(x)).Distinct().ToList()
                    : inputList.Distinct().ToList();

                // Check if we have enough unique values
                if (uniqueValues.Count < maxCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Not enough unique values in the input list ({uniqueValues.Count} available, {maxCount} requested)");
                }

                // Generate unique random values
                values = new List<double>();
                List<double> availableValues = new List<double>(uniqueValues);

                // Min caps the loop at the pool size, taken once before RemoveAt shrinks the pool.
                // RemoveAt removes each picked value so it cannot be drawn again.
                int pickCount = Math.Min(maxCount, availableValues.Count);
                for (int i = 0; i < pickCount; i++)
                {
                    int randomIndex = _rand.Next(availableValues.Count);
                    values.Add(availableValues[randomIndex]);
                    availableValues.RemoveAt(randomIndex);
                }
            }
            else
            {
                // Generate random values 
                values = new List<double>();
                // MinValue is only a starting value; the values.Count > 0 test ensures the first
                // draw is never retried.
                double previousValue = double.MinValue;

                for (int i = 0; i < maxCount; i++)
                {
                    // Try to generate a new value
                    int randomIndex = _rand.Next(inputList.Count);
                    double newValue = inputList[randomIndex];
                    if (_useIntegers)
                        newValue = Math.Round(newValue);

                    // Avoid consecutive repeats when there is more than one item to pick from
                    if (_avoidConsecutive && values.Count > 0 && Math.Abs(newValue - previousValue) < 1e-10 && inputList.Count > 1)
                    {
                        // Keep trying until we get a different value
                        int attempts = 0;
                        // Retries are capped at twice the list length, and if every retry matches,
                        // the repeat is kept. For [5, 5, 5, 7] after a 5, up to 8 redraws can
                        // happen. Values within 1e-10 of each other count as equal.
                        while (Math.Abs(newValue - previousValue) < 1e-10 && attempts < inputList.Count * 2)
                        {
                            randomIndex = _rand.Next(inputList.Count);
                            newValue = inputList[randomIndex];
                            if (_useIntegers)
                                newValue = Math.Round(newValue);
                            attempts++;
                        }
                    }

                    values.Add(newValue);
                    previousValue = newValue;
                }
            }
        }
        else
        {
            // Generate from domain
            if (_shuffleValues)
            {
                // Calculate domain size
                int domainSize = 0;
                // This pool size is computed only for the remark and mirrors the pools in
                // ShuffleFromDomain. For example, 0..10 with step 3 gives 4, and integers in
                // 0.5..4.2 give 4 - 1 + 1 = 4.
                if (step > 0)
                {
                    domainSize = (int)Math.Floor((rangeDomain.Max - rangeDomain.Min) / step) + 1;
                }
                else if (_useIntegers)
                {
                    domainSize = (int)Math.Floor(rangeDomain.Max) - (int)Math.Ceiling(rangeDomain.Min) + 1;
                }
                else
                {
                    domainSize = 100; // Arbitrary for continuous domains
                }

                // Warning if count exceeds domain size
                if (maxCount > domainSize)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Count ({maxCount}) exceeds available values ({domainSize}). Only {domainSize} values will be returned.");
                }

                values = ShuffleFromDomain(rangeDomain.Min, rangeDomain.Max, step, maxCount);
            }
            else if (_uniqueValues)
            {
                // For integer mode, check the feasibility of the request
                if (_useIntegers)
                {
                    // Calculate domain size to check feasibility
                    int domainSize = (int)Math.Floor(rangeDomain.Max) - (int)Math.Ceiling(rangeDomain.Min) + 1;
                    if (step > 0)
                        domainSize = (int)Math.Floor((rangeDomain.Max - rangeDomain.Min) / step) + 1;

                    // Warns when more than 80% of a pool under 1000 is requested. For a pool of
                    // 10, a count of 9 triggers the message.
                    if (maxCount > domainSize * 0.8 && domainSize < 1000)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                            $"Requesting {maxCount} unique integers from a pool of {domainSize}. Generation may take a moment.");
                    }
                }

                // Collect unique values until the count is reached or attempts run out
                HashSet<double> uniqueSet = new HashSet<double>();

                // Set a reasonable limit on attempts
                int maxAttempts = 10000;
                int attempts = 0;

                while (uniqueSet.Count < maxCount && attempts < maxAttempts)
                {
                    double newValue = GenerateRandomValue(rangeDomain.Min, rangeDomain.Max, step);
                    uniqueSet.Add(newValue);
                    attempts++;
                }

                if (uniqueSet.Count < maxCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Could only generate {uniqueSet.Count} unique values out of {maxCount} requested. Try increasing domain range or using a larger step value.");
                }

                // Output order follows the set's enumeration, not necessarily the draw order.
                values = uniqueSet.ToList();
            }
            else
            {
                // Generate random values from the entire domain without shuffling
                values = new List<double>();
                double previousValue = double.MinValue;

                for (int i = 0; i < maxCount; i++)
                {
                    double newValue = GenerateRandomValue(rangeDomain.Min, rangeDomain.Max, step);

                    // Try to avoid consecutive repeats
                    if (_avoidConsecutive && values.Count > 0 &&
                        Math.Abs(newValue - previousValue) < 1e-10)
                    {
                        // Generate a new value until it's different from the previous one
                        int attempts = 0;
                        // Up to 100 redraws are made. With a step larger than the range, every
                        // draw returns min, so all retries fail and the repeat is kept.
                        while (Math.Abs(newValue - previousValue) < 1e-10 && attempts < 100)
                        {
                            newValue = GenerateRandomValue(rangeDomain.Min, rangeDomain.Max, step);
                            attempts++;
                        }
                    }

                    values.Add(newValue);
                    previousValue = newValue;
                }
            }
        }

        // Apply sorting only if not shuffling
        if (!_shuffleValues)
        {
            values = ApplySorting(values);
        }

        // Output values
        DA.SetDataList(0, values);
    }
    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override System.Drawing.Bitmap Icon => Resources.randomizer_icons1_24;
    /// <summary>
    /// Grasshopper identifies this component type in saved definitions by this GUID, so changing it
    /// stops existing files from matching it.
    /// </summary>
    public override Guid ComponentGuid => new Guid("55705FD3-34F1-48BA-892B-45FB8B594C43");

}

/// <summary>
/// Keeps the flag passed at construction in a readonly field; drawing and mouse handling come from
/// the base attributes class.
/// </summary>
public class CustomComponentAttributes : Grasshopper.Kernel.Attributes.GH_ComponentAttributes
{
    private readonly bool isProcessing;
    public CustomComponentAttributes(Grasshopper.Kernel.GH_Component owner, bool isProcessing)
        : base(owner)
    {
        this.isProcessing = isProcessing;
    }
}
