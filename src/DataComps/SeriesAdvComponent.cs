/*
 * Grasshopper component that turns a start value, a step and a count into a list of text items:
 * formatted numbers, spreadsheet-column-style letters, or both paired. Formatting options live in
 * private fields toggled from the right-click menu. Each handler changes a field and calls
 * ExpireSolution, so SolveInstance reruns with the new settings, and BeforeSolveInstance refreshes
 * the short status Message before each solve. SolveInstance reads the inputs by index, computes
 * each value as start plus i times a signed step, and formats it with numeric format strings or
 * NumberToLetters. Write and Read store the same fields under fixed keys, so the chosen options
 * survive saving and reopening a definition.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GalneTix.Properties;
using GH_IO.Serialization;

namespace GalneTix.DataComps
{
    /// <summary>
    /// The option fields belong to each instance, so two copies on the canvas keep independent
    /// settings. They are not inputs and change only through the menu handlers or Read.
    /// </summary>
    public class SeriesAdvComponent : GH_Component
    {
        /// <summary>
        /// Chooses letters over numbers in single-output mode. It is ignored while dualOutput is
        /// set, because SolveInstance checks the dual branch first.
        /// </summary>
        private bool useLetters = false;
        /// <summary>
        /// Picks the base character 'A' or 'a' in NumberToLetters, and so also affects the Let
        /// output in dual mode.
        /// </summary>
        private bool uppercase = true;
        /// <summary>
        /// When set, numbers are rounded to whole values and printed with the D format, so
        /// decimalPlaces has no effect.
        /// </summary>
        private bool zeroPadding = false;
        /// <summary>
        /// Minimum digit count for the D format; the menu offers 2 to 6. For example, 7 with length
        /// 3 prints as 007.
        /// </summary>
        private int paddingLength = 3;
        /// <summary>
        /// Makes the step negative rather than reversing a finished list, so the first item is
        /// still Start.
        /// </summary>
        private bool reverseMode = false;
        private bool dualOutput = false;
        /// <summary>
        /// Gates whether the Pre input is used at all; when off, SolveInstance blanks any wired
        /// text. enableSuffix does the same for Suf.
        /// </summary>
        private bool enablePrefix = false;
        private bool enableSuffix = false;
        /// <summary>
        /// Digits after the point for the F format, used only without zero padding; the menu offers
        /// 0 to 4.
        /// </summary>
        private int decimalPlaces = 2;

        /// <summary>
        /// The description, category and subcategory passed to the base decide where the component
        /// appears on the toolbar. Every option starts from its field initializer.
        /// </summary>
        public SeriesAdvComponent()
          : base("Series Advanced", "LA_SeriesAdv",
              "Generate advanced series of numbers or letters with customizable formatting\n" +
              "Numbers: Support zero-padding (001, 002, 003...)\n" +
              "Letters: Excel-style progression (A, B, C... Z, AA, AB...)\n" +
              "by Example Author",
              "Zallenia", "6.Data")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // SolveInstance relies on this order and reads inputs 0 to 4 by position. Start also
            // serves as a letter position and is rounded to the nearest integer.
            pManager.AddNumberParameter("Start", "S", "Start value (number) or position (integer for letters: 0=A, 1=B...)", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Step", "N", "Step size for each increment (supports decimal values for numbers)", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Count", "C", "Number of items to generate", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Prefix", "Pre", "Optional prefix to add before each item (e.g., 'item_', 'col_')", GH_ParamAccess.item, "");
            pManager.AddTextParameter("Suffix", "Suf", "Optional suffix to add after each item (e.g., '_end', '.txt')", GH_ParamAccess.item, "");

            // Only Prefix and Suffix may stay unwired. If GetData finds no value for Start, Step
            // or Count, SolveInstance returns early.
            pManager[3].Optional = true;
            pManager[4].Optional = true;

            // Locks the nicknames so the displayed abbreviations stay fixed.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Series is always filled. Num and Let get real lists only in dual mode and empty
            // lists otherwise, and indices 0 to 2 match the SetDataList calls.
            pManager.AddTextParameter("Series", "S", "Generated series of numbers or letters", GH_ParamAccess.list);
            pManager.AddTextParameter("Numbers", "Num", "Numerical series (only in Dual Output mode)", GH_ParamAccess.list);
            pManager.AddTextParameter("Letters", "Let", "Letter series (only in Dual Output mode)", GH_ParamAccess.list);

            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        /// <summary>
        /// Runs before each solve, so the status text follows the latest menu choice once
        /// ExpireSolution triggers the recompute. Example: letters mode, reverse and lowercase give
        /// 'Letters↓ | abc'.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;

            // Dual mode shows only the direction, since its menu does not offer case, padding or
            // decimals.
            if (dualOutput)
            {
                string modeInfo = reverseMode ? "↓" : "↑";
                Message = $"Dual {modeInfo}";
            }
            else if (useLetters)
            {
                string caseInfo = uppercase ? "ABC" : "abc";
                string modeInfo = reverseMode ? "↓" : "";
                Message = $"Letters{modeInfo} | {caseInfo}";
            }
            else
            {
                // Example: padding on with length 3 and forward counting gives 'Numbers | Pad3'.
                string padInfo = zeroPadding ? $"Pad{paddingLength}" : "Num";
                string modeInfo = reverseMode ? "↓" : "";
                Message = $"Numbers{modeInfo} | {padInfo}";
            }
        }

        /// <summary>
        /// Rebuilt each time the context menu opens, so which groups appear depends on the current
        /// fields. The numbers/letters choice, case, padding and decimal groups are left out in
        /// dual mode. Each item is created enabled, with its checked state read from a field.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            Menu_AppendSeparator(menu);

            // Single and dual act as a radio pair: exactly one is checked because both read
            // dualOutput.
            var singleOutputItem = Menu_AppendItem(menu, "Single Output Mode", Menu_SingleOutputClicked, true, !dualOutput);
            singleOutputItem.ToolTipText = "Generate either numbers OR letters";

            var dualOutputItem = Menu_AppendItem(menu, "Dual Output Mode", Menu_DualOutputClicked, true, dualOutput);
            dualOutputItem.ToolTipText = "Generate BOTH numbers AND letters simultaneously";

            if (!dualOutput)
            {
                // ===== OUTPUT MODE (solo se NON dual) =====
                Menu_AppendSeparator(menu);

                var numbersMode = Menu_AppendItem(menu, "Generate Numbers", Menu_NumbersClicked, true, !useLetters);
                numbersMode.ToolTipText = "Generate numerical series (0, 1, 2, 3...)";

                var lettersMode = Menu_AppendItem(menu, "Generate Letters", Menu_LettersClicked, true, useLetters);
                lettersMode.ToolTipText = "Generate letter series (A, B, C... Z, AA, AB...)";
            }

            // ===== COUNTING DIRECTION (sempre visibile) =====
            Menu_AppendSeparator(menu);

            var forwardMode = Menu_AppendItem(menu, "Forward ↑ (Ascending)", Menu_ForwardClicked, true, !reverseMode);
            forwardMode.ToolTipText = "Count forward: start → start+step → start+2*step...";

            var reverseModeItem = Menu_AppendItem(menu, "Reverse ↓ (Descending)", Menu_ReverseClicked, true, reverseMode);
            reverseModeItem.ToolTipText = "Count backward: start → start-step → start-2*step...";

            // Case choices appear only in single letters mode, although NumberToLetters applies
            // uppercase to the Let output in dual mode as well.
            if (useLetters && !dualOutput)
            {
                Menu_AppendSeparator(menu);

                var uppercaseMode = Menu_AppendItem(menu, "Uppercase (ABC)", Menu_UppercaseClicked, true, uppercase);
                uppercaseMode.ToolTipText = "Use uppercase letters";

                var lowercaseMode = Menu_AppendItem(menu, "Lowercase (abc)", Menu_LowercaseClicked, true, !uppercase);
                lowercaseMode.ToolTipText = "Use lowercase letters";
            }

            if (!useLetters && !dualOutput)
            {
                Menu_AppendSeparator(menu);

                var noPaddingMode = Menu_AppendItem(menu, "No Zero Padding", Menu_NoPaddingClicked, true, !zeroPadding);
                noPaddingMode.ToolTipText = "Normal numbers (1, 2, 3, 10, 100...)";

                var enablePaddingMode = Menu_AppendItem(menu, "Enable Zero Padding", Menu_EnablePaddingClicked, true, zeroPadding);
                enablePaddingMode.ToolTipText = "Add leading zeros (001, 002, 003...)";

                // The length choices appear only while padding is on; paddingLength keeps its
                // value while padding is off.
                if (zeroPadding)
                {
                    Menu_AppendSeparator(menu);

                    var pad2 = Menu_AppendItem(menu, "Padding: 2 digits (01)", Menu_Pad2Clicked, true, paddingLength == 2);
                    var pad3 = Menu_AppendItem(menu, "Padding: 3 digits (001)", Menu_Pad3Clicked, true, paddingLength == 3);
                    var pad4 = Menu_AppendItem(menu, "Padding: 4 digits (0001)", Menu_Pad4Clicked, true, paddingLength == 4);
                    var pad5 = Menu_AppendItem(menu, "Padding: 5 digits (00001)", Menu_Pad5Clicked, true, paddingLength == 5);
                    var pad6 = Menu_AppendItem(menu, "Padding: 6 digits (000001)", Menu_Pad6Clicked, true, paddingLength == 6);
                }
            }

            // ===== DECIMAL PLACES (per numeri NON usati in modalità lettere) =====
            if (!useLetters && !dualOutput)
            {
                // The decimal choices are shown even when padding is on, but the D format then
                // ignores them.
                Menu_AppendSeparator(menu);

                var dec0 = Menu_AppendItem(menu, "Decimals: 0 (whole numbers)", Menu_Dec0Clicked, true, decimalPlaces == 0);
                dec0.ToolTipText = "Display as integers: 1, 2, 3...";

                var dec1 = Menu_AppendItem(menu, "Decimals: 1 (0.0)", Menu_Dec1Clicked, true, decimalPlaces == 1);
                dec1.ToolTipText = "One decimal place: 0.0, 0.5, 1.0, 1.5...";

                var dec2 = Menu_AppendItem(menu, "Decimals: 2 (0.00)", Menu_Dec2Clicked, true, decimalPlaces == 2);
                dec2.ToolTipText = "Two decimal places: 0.00, 0.25, 0.50...";

                var dec3 = Menu_AppendItem(menu, "Decimals: 3 (0.000)", Menu_Dec3Clicked, true, decimalPlaces == 3);
                dec3.ToolTipText = "Three decimal places: 0.000, 0.125, 0.250...";

                var dec4 = Menu_AppendItem(menu, "Decimals: 4 (0.0000)", Menu_Dec4Clicked, true, decimalPlaces == 4);
                dec4.ToolTipText = "Four decimal places: 0.0000, 0.0625...";
            }

            // ===== PREFIX / SUFFIX MODES (sempre visibili) =====
            Menu_AppendSeparator(menu);

            // These are check toggles, unlike the radio pairs above. Turning one on matters only
            // if the matching Pre or Suf input holds text.
            var enablePrefixItem = Menu_AppendItem(menu, "Enable Prefix", Menu_EnablePrefixClicked, true, enablePrefix);
            enablePrefixItem.ToolTipText = "Add prefix from 'Pre' input (e.g., 'item_001')";

            var enableSuffixItem = Menu_AppendItem(menu, "Enable Suffix", Menu_EnableSuffixClicked, true, enableSuffix);
            enableSuffixItem.ToolTipText = "Add suffix from 'Suf' input (e.g., '001.txt')";

            // ===== INFO E ABOUT =====
            Menu_AppendSeparator(menu);
            // The info and about entries open fixed web addresses through the handlers below.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_Info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_About_DoClick, Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// Each radio-style handler changes its field and expires the solution only when the value
        /// actually changes, so clicking an already-checked item causes no recompute.
        /// ExpireSolution(true) schedules a new solve, which reruns BeforeSolveInstance and
        /// SolveInstance.
        /// </summary>
        private void Menu_SingleOutputClicked(object sender, EventArgs e)
        {
            if (dualOutput)
            {
                dualOutput = false;
                ExpireSolution(true);
            }
        }

        private void Menu_DualOutputClicked(object sender, EventArgs e)
        {
            if (!dualOutput)
            {
                dualOutput = true;
                ExpireSolution(true);
            }
        }

        private void Menu_NumbersClicked(object sender, EventArgs e)
        {
            if (useLetters)
            {
                useLetters = false;
                ExpireSolution(true);
            }
        }

        private void Menu_LettersClicked(object sender, EventArgs e)
        {
            if (!useLetters)
            {
                useLetters = true;
                ExpireSolution(true);
            }
        }

        private void Menu_ForwardClicked(object sender, EventArgs e)
        {
            if (reverseMode)
            {
                reverseMode = false;
                ExpireSolution(true);
            }
        }

        private void Menu_ReverseClicked(object sender, EventArgs e)
        {
            if (!reverseMode)
            {
                reverseMode = true;
                ExpireSolution(true);
            }
        }

        private void Menu_UppercaseClicked(object sender, EventArgs e)
        {
            if (!uppercase)
            {
                uppercase = true;
                ExpireSolution(true);
            }
        }

        private void Menu_LowercaseClicked(object sender, EventArgs e)
        {
            if (uppercase)
            {
                uppercase = false;
                ExpireSolution(true);
            }
        }

        private void Menu_NoPaddingClicked(object sender, EventArgs e)
        {
            if (zeroPadding)
            {
                zeroPadding = false;
                ExpireSolution(true);
            }
        }

        private void Menu_EnablePaddingClicked(object sender, EventArgs e)
        {
            if (!zeroPadding)
            {
                zeroPadding = true;
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// The padding handlers follow the same pattern. The digit count is read only by the D
        /// format in SolveInstance.
        /// </summary>
        private void Menu_Pad2Clicked(object sender, EventArgs e)
        {
            if (paddingLength != 2)
            {
                paddingLength = 2;
                ExpireSolution(true);
            }
        }

        private void Menu_Pad3Clicked(object sender, EventArgs e)
        {
            if (paddingLength != 3)
            {
                paddingLength = 3;
                ExpireSolution(true);
            }
        }

        private void Menu_Pad4Clicked(object sender, EventArgs e)
        {
            if (paddingLength != 4)
            {
                paddingLength = 4;
                ExpireSolution(true);
            }
        }

        private void Menu_Pad5Clicked(object sender, EventArgs e)
        {
            if (paddingLength != 5)
            {
                paddingLength = 5;
                ExpireSolution(true);
            }
        }

        private void Menu_Pad6Clicked(object sender, EventArgs e)
        {
            if (paddingLength != 6)
            {
                paddingLength = 6;
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// The decimal handlers follow the same change-then-expire pattern. Their value feeds the F
        /// format string.
        /// </summary>
        private void Menu_Dec0Clicked(object sender, EventArgs e)
        {
            if (decimalPlaces != 0)
            {
                decimalPlaces = 0;
                ExpireSolution(true);
            }
        }

        private void Menu_Dec1Clicked(object sender, EventArgs e)
        {
            if (decimalPlaces != 1)
            {
                decimalPlaces = 1;
                ExpireSolution(true);
            }
        }

        private void Menu_Dec2Clicked(object sender, EventArgs e)
        {
            if (decimalPlaces != 2)
            {
                decimalPlaces = 2;
                ExpireSolution(true);
            }
        }

        private void Menu_Dec3Clicked(object sender, EventArgs e)
        {
            if (decimalPlaces != 3)
            {
                decimalPlaces = 3;
                ExpireSolution(true);
            }
        }

        private void Menu_Dec4Clicked(object sender, EventArgs e)
        {
            if (decimalPlaces != 4)
            {
                decimalPlaces = 4;
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// Unlike the radio handlers, this flips the flag on every click and always expires the
        /// solution.
        /// </summary>
        private void Menu_EnablePrefixClicked(object sender, EventArgs e)
        {
            enablePrefix = !enablePrefix;
            ExpireSolution(true);
        }

        private void Menu_EnableSuffixClicked(object sender, EventArgs e)
        {
            enableSuffix = !enableSuffix;
            ExpireSolution(true);
        }

        /// <summary>
        /// Hands a fixed web address to Process.Start; no option field or output depends on it.
        /// </summary>
        private void Menu_Info_DoClick(object sender, EventArgs e)
        {
            Process.Start("https://toolkit-blog.example/blog/toolkit/");
        }

        private void Menu_About_DoClick(object sender, EventArgs e)
        {
            Process.Start("https://updates.example/ATkUpdv134");
        }

        /// <summary>
        /// Reads the inputs, validates them, then takes one of three branches: dual, letters or
        /// numbers. Each value is start + i*actualStep, computed from i rather than summed item by
        /// item, so rounding error does not build up along the list. Outputs are set only at the
        /// end of a branch, so an early return leaves them unassigned for this solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Removes earlier runtime messages before the new warnings and remarks are added.
            ClearRuntimeMessages();

            double start = 0;
            double step = 1.0;
            int count = 10;
            string prefix = "";
            string suffix = "";

            // Missing data on a required input ends the solve silently. Prefix and Suffix keep
            // their empty defaults when nothing is read.
            if (!DA.GetData(0, ref start)) return;
            if (!DA.GetData(1, ref step)) return;
            if (!DA.GetData(2, ref count)) return;
            DA.GetData(3, ref prefix);
            DA.GetData(4, ref suffix);

            // A zero or negative Count ends the solve with a warning and sets no outputs.
            if (count <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Count must be greater than 0");
                return;
            }

            // A zero step would repeat Start Count times, so the solve stops here.
            if (step == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Step cannot be 0");
                return;
            }

            // Wired Pre/Suf text is discarded unless the matching menu toggle is on.
            if (!enablePrefix) prefix = "";
            if (!enableSuffix) suffix = "";

            // Direction comes only from reverseMode; the sign of Step is dropped. Example: Start
            // 10 with Step 2 or -2 gives 10, 8, 6 in reverse and 10, 12, 14 forward.
            double actualStep = reverseMode ? -Math.Abs(step) : Math.Abs(step);

            List<string> series = new List<string>();
            List<string> numbersOnly = new List<string>();
            List<string> lettersOnly = new List<string>();

            try
            {
                if (dualOutput)
                {
                    for (int i = 0; i < count; i++)
                    {
                        double currentNumber = start + (i * actualStep);
                        string formattedNumber;

                        // Math.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4, which
                        // D3 prints as 002 and 004. A negative value keeps its sign, so -5 becomes
                        // -005.
                        if (zeroPadding)
                        {
                            int roundedNumber = (int)Math.Round(currentNumber);
                            formattedNumber = roundedNumber.ToString($"D{paddingLength}");
                        }
                        else
                        {
                            // With no format provider, the F format uses the current culture's
                            // decimal separator, so the text may show a comma. Example: 1.5 with 2
                            // places gives 1.50.
                            formattedNumber = currentNumber.ToString($"F{decimalPlaces}");
                        }

                        string numberItem = prefix + formattedNumber + suffix;
                        numbersOnly.Add(numberItem);

                        // The letter comes from the same computed value, rounded the same way, so
                        // each pair shares one index.
                        int letterPosition = (int)Math.Round(currentNumber);
                        // Dual mode uses A for negative positions, which keeps both lists at Count
                        // items. One warning is added for each such index.
                        if (letterPosition < 0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Letter position cannot be negative at index {i}. Using A");
                            letterPosition = 0;
                        }

                        string letterContent = NumberToLetters(letterPosition);
                        string letterItem = prefix + letterContent + suffix;
                        lettersOnly.Add(letterItem);

                        // Example: Start 0, Step 1, padding 3 and i = 2 give '002|C'. Prefix and
                        // suffix appear on both halves.
                        series.Add($"{numberItem}|{letterItem}");
                    }

                    string modeInfo = reverseMode ? " (reversed)" : "";
                    // This remark reports Count, which equals the list length here because no item
                    // is skipped.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Generated {count} items{modeInfo}. Output format: 'Number|Letter'");

                    DA.SetDataList(0, series);
                    DA.SetDataList(1, numbersOnly);
                    DA.SetDataList(2, lettersOnly);
                }
                else if (useLetters)
                {
                    for (int i = 0; i < count; i++)
                    {
                        double currentNumber = start + (i * actualStep);
                        int letterPosition = (int)Math.Round(currentNumber);

                        // Unlike dual mode, letters mode drops negative positions, so reverse
                        // counting from a small Start yields fewer than Count items. The remark
                        // below therefore reports series.Count.
                        if (letterPosition < 0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Letter position cannot be negative. Skipping index {i}");
                            continue;
                        }

                        string letterContent = NumberToLetters(letterPosition);
                        string item = prefix + letterContent + suffix;
                        series.Add(item);
                    }

                    string modeInfo = reverseMode ? " in reverse" : "";
                    string extraInfo = "";
                    if (enablePrefix && !string.IsNullOrEmpty(prefix)) extraInfo += $" with prefix '{prefix}'";
                    if (enableSuffix && !string.IsNullOrEmpty(suffix)) extraInfo += $" with suffix '{suffix}'";

                    // Comparing with Math.Floor catches a fractional step of either sign, such as
                    // 1.5 or -0.5. Example: positions 0, 1.5 and 3 round to 0, 2 and 3, giving A,
                    // C, D.
                    if (step != Math.Floor(step))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Using decimal step with letters: positions are rounded to nearest integer");
                    }

                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Generated {series.Count} letters{modeInfo}{extraInfo}. Position: 0=A, 1=B... 25=Z, 26=AA...");

                    DA.SetDataList(0, series);
                    // Empty lists keep Num and Let defined outside dual mode.
                    DA.SetDataList(1, new List<string>());
                    DA.SetDataList(2, new List<string>());
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        double currentNumber = start + (i * actualStep);
                        string formattedNumber;

                        if (zeroPadding)
                        {
                            int roundedNumber = (int)Math.Round(currentNumber);
                            formattedNumber = roundedNumber.ToString($"D{paddingLength}");
                        }
                        else
                        {
                            formattedNumber = currentNumber.ToString($"F{decimalPlaces}");
                        }

                        string item = prefix + formattedNumber + suffix;
                        series.Add(item);
                    }

                    string modeInfo = reverseMode ? " in reverse" : "";
                    string extraInfo = "";
                    if (enablePrefix && !string.IsNullOrEmpty(prefix)) extraInfo += $" with prefix '{prefix}'";
                    if (enableSuffix && !string.IsNullOrEmpty(suffix)) extraInfo += $" with suffix '{suffix}'";

                    // How the remark is chosen: with padding it always states the digit count.
                    // Without padding, a remark appears when decimals are shown or the step is
                    // fractional. With 0 decimals and a whole step, it appears only when a prefix
                    // or suffix was applied.
                    if (zeroPadding)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Generated {series.Count} numbers{modeInfo} with {paddingLength}-digit zero padding{extraInfo}");

                        if (step != Math.Floor(step))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                $"Decimal step with zero padding: values are rounded to integers");
                        }
                    }
                    else
                    {
                        if (decimalPlaces > 0 || step != Math.Floor(step))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                $"Generated {series.Count} numbers{modeInfo} with {decimalPlaces} decimal places{extraInfo}");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(extraInfo))
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                                    $"Generated {series.Count} numbers{modeInfo}{extraInfo}");
                            }
                        }
                    }

                    DA.SetDataList(0, series);
                    DA.SetDataList(1, new List<string>());
                    DA.SetDataList(2, new List<string>());
                }
            }
            catch (Exception ex)
            {
                // Any exception raised in the branches becomes an error message on the component
                // and does not escape the solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error generating series: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts a zero-based position to spreadsheet-column letters, a base-26 scheme with no
        /// zero digit. Each pass takes number % 26 as the next letter from the right, then divides
        /// and subtracts one, so 26 maps to AA rather than BA. Example: 27 gives remainder 1 (B),
        /// then 27/26-1 = 0 gives A, then -1 stops, so the result is AB. 25 gives Z alone and 701
        /// gives ZZ.
        /// </summary>
        private string NumberToLetters(int number)
        {
            // Negative input returns the first letter. The callers in SolveInstance never pass a
            // negative value.
            if (number < 0) return uppercase ? "A" : "a";

            string result = string.Empty;

            while (number >= 0)
            {
                int remainder = number % 26;
                char baseChar = uppercase ? 'A' : 'a';
                result = ((char)(baseChar + remainder)).ToString() + result;

                number = (number / 26) - 1;

                // The loop ends here once the divide-and-subtract step drops below zero, the same
                // condition the while test checks.
                if (number < 0) break;
            }

            return result;
        }

        /// <summary>
        /// Saves every option field under a fixed key, then the base state. The key names must
        /// match those in Read.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("UseLetters", useLetters);
            writer.SetBoolean("Uppercase", uppercase);
            writer.SetBoolean("ZeroPadding", zeroPadding);
            writer.SetInt32("PaddingLength", paddingLength);
            writer.SetBoolean("ReverseMode", reverseMode);
            writer.SetBoolean("DualOutput", dualOutput);
            writer.SetBoolean("EnablePrefix", enablePrefix);
            writer.SetBoolean("EnableSuffix", enableSuffix);
            writer.SetInt32("DecimalPlaces", decimalPlaces);
            return base.Write(writer);
        }

        /// <summary>
        /// Each key is read only if present, so a file missing a key keeps the field's current
        /// value, which for a new instance is its initializer. Stored values are taken without
        /// range checks.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("UseLetters"))
                useLetters = reader.GetBoolean("UseLetters");
            if (reader.ItemExists("Uppercase"))
                uppercase = reader.GetBoolean("Uppercase");
            if (reader.ItemExists("ZeroPadding"))
                zeroPadding = reader.GetBoolean("ZeroPadding");
            if (reader.ItemExists("PaddingLength"))
                paddingLength = reader.GetInt32("PaddingLength");
            if (reader.ItemExists("ReverseMode"))
                reverseMode = reader.GetBoolean("ReverseMode");
            if (reader.ItemExists("DualOutput"))
                dualOutput = reader.GetBoolean("DualOutput");
            if (reader.ItemExists("EnablePrefix"))
                enablePrefix = reader.GetBoolean("EnablePrefix");
            if (reader.ItemExists("EnableSuffix"))
                enableSuffix = reader.GetBoolean("EnableSuffix");
            if (reader.ItemExists("DecimalPlaces"))
                decimalPlaces = reader.GetInt32("DecimalPlaces");
            return base.Read(reader);
        }

        /// <summary>
        /// Secondary exposure places the component in the second group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Resources.SeriesAdv_icons1_24;
        /// <summary>
        /// The Guid identifies this component type in saved definitions; changing it would stop
        /// existing files from matching this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8F3A5B2C-D4E1-4829-A6B7-C9D8E7F6A5B4");
    }
}
