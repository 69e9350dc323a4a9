/*
 * Converts each item of an input list between whole numbers and spreadsheet-column-style letter
 * codes (A…Z, AA, AB…), in either direction, as a Grasshopper component. Three private flags
 * choose the direction, the letter case, and whether counting starts at 0 or 1. The context menu
 * flips these flags and expires the solution, BeforeSolveInstance shows them in the component
 * message, and Write/Read store them with the document. SolveInstance sends each item either
 * through ExtractNumber and NumberToLetters, or through a letter filter and LettersToNumber. Both
 * helpers work zero-based, and the one-based offset is applied around them. An item that fails
 * becomes "?", so the Output list stays aligned with the Input list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GalneTix.Properties;
using Grasshopper.GUI;
using System.Windows.Forms;

namespace GalneTix.DataComps
{
    public class NumberLetterConverterComponent : GH_Component
    {
        /// <summary>
        /// Conversion mode: true = numbers to letters, false = letters to numbers
        /// </summary>
        private bool numberToLetter = true;

        /// <summary>
        /// Letter case: true = uppercase (A-Z), false = lowercase (a-z)
        /// </summary>
        private bool uppercase = true;

        /// <summary>
        /// Zero-based indexing: true = 0=A, 1=B, false = 1=A, 2=B
        /// </summary>
        private bool zeroBased = true;

        /// <summary>
        /// Registers the display name, nickname, description, tab and subcategory. The mappings in
        /// the description match the default zero-based mode.
        /// </summary>
        public NumberLetterConverterComponent()
          : base("Number Letter Converter", "LA_NumLet",
            "Convert between numbers and letters bidirectionally\n" +
            "Numbers → Letters: 0=A, 1=B... 25=Z, 26=AA (Excel-style)\n" +
            "Letters → Numbers: A=0, B=1... Z=25, AA=26\n" +
            "by Alex Doe", "Zallenia", "6.Data")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "I", 
                "Input values to convert (numbers or letters)", 
                GH_ParamAccess.list);
            // Locks the nickname of every input registered above so it cannot be renamed on the
            // canvas; the output loop below does the same for outputs.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Output", "O", 
                "Converted values", 
                GH_ParamAccess.list);
            // Count holds only the successful conversions, so it is smaller than the Output length
            // whenever some items became "?".
            pManager.AddIntegerParameter("Count", "C", 
                "Number of items converted", 
                GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", 
                "Conversion information", 
                GH_ParamAccess.item);
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Runs before every solve, so the message always reflects the flags as they are when
            // the solution starts.
            this.MutableNickName = false;

            // Display current mode in message
            if (numberToLetter)
            {
                // Case only affects produced letters, so the letters-to-numbers message leaves it
                // out.
                string caseMode = uppercase ? "ABC" : "abc";
                string baseMode = zeroBased ? "0=A" : "1=A";
                Message = $"Num→Let | {caseMode} | {baseMode}";
            }
            else
            {
                string baseMode = zeroBased ? "A=0" : "A=1";
                Message = $"Let→Num | {baseMode}";
            }
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendSeparator(menu);

            // Conversion mode options
            var numToLetItem = Menu_AppendItem(menu, "Numbers → Letters", Menu_NumToLetClicked, true, numberToLetter);
            numToLetItem.ToolTipText = "Convert numbers to letters (0→A, 1→B...)";

            // The two direction items work as a radio pair: both read the same flag, one negated,
            // so exactly one is ticked.
            var letToNumItem = Menu_AppendItem(menu, "Letters → Numbers", Menu_LetToNumClicked, true, !numberToLetter);
            letToNumItem.ToolTipText = "Convert letters to numbers (A→0, B→1...)";

            // Case options (only for numbers to letters)
            if (numberToLetter)
            {
                // Case items appear only in numbers-to-letters mode. Letter input is upper-cased
                // before conversion, so case never changes a numeric result.
                Menu_AppendSeparator(menu);
                var upperItem = Menu_AppendItem(menu, "Uppercase Output (ABC)", Menu_UppercaseClicked, true, uppercase);
                upperItem.ToolTipText = "Output uppercase letters";

                var lowerItem = Menu_AppendItem(menu, "Lowercase Output (abc)", Menu_LowercaseClicked, true, !uppercase);
                lowerItem.ToolTipText = "Output lowercase letters";
            }

            // Base options
            Menu_AppendSeparator(menu);
            // Base items appear in both modes because the 0/1 offset is applied in both
            // directions.
            var zeroBaseItem = Menu_AppendItem(menu, "Zero-Based (0=A, A=0)", Menu_ZeroBasedClicked, true, zeroBased);
            zeroBaseItem.ToolTipText = "Start counting from 0 (Excel-style)";

            var oneBaseItem = Menu_AppendItem(menu, "One-Based (1=A, A=1)", Menu_OneBasedClicked, true, !zeroBased);
            oneBaseItem.ToolTipText = "Start counting from 1";

            // Standard menu items
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_Info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_About_DoClick, Resources.AboutComp_icon1_24);
        }

        private void Menu_NumToLetClicked(object sender, EventArgs e)
        {
            // Each handler changes its flag only when the state actually differs, so clicking the
            // already-ticked item causes no recompute. ExpireSolution(true) reruns the solution,
            // which also refreshes the message.
            if (!numberToLetter)
            {
                numberToLetter = true;
                ExpireSolution(true);
            }
        }

        private void Menu_LetToNumClicked(object sender, EventArgs e)
        {
            if (numberToLetter)
            {
                numberToLetter = false;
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

        private void Menu_ZeroBasedClicked(object sender, EventArgs e)
        {
            if (!zeroBased)
            {
                zeroBased = true;
                ExpireSolution(true);
            }
        }

        private void Menu_OneBasedClicked(object sender, EventArgs e)
        {
            if (zeroBased)
            {
                zeroBased = false;
                ExpireSolution(true);
            }
        }

        private void Menu_Info_DoClick(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devblog.example/blog/toolkit/");
        }

        private void Menu_About_DoClick(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://devlinks.example/ATkUpdv134");
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clears messages first so the per-item warnings and the mode remark from earlier
            // solves do not pile up.
            ClearRuntimeMessages();

            // Input variables
            List<object> input = new List<object>();

            // Get input values
            if (!DA.GetDataList(0, input)) return;

            // For an empty list, only a warning is raised and no output is set.
            if (input.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No input values provided");
                return;
            }

            try
            {
                // Conversion
                List<string> output = new List<string>();
                int successCount = 0;
                int errorCount = 0;

                // The direction is read once per solve, so every item in a single run uses the
                // same mode.
                if (numberToLetter)
                {
                    // Numbers → Letters
                    foreach (var item in input)
                    {
                        // The per-item try means one bad item only adds a warning and a "?" while
                        // the rest of the list is still converted.
                        try
                        {
                            int number = ExtractNumber(item);
                            // In one-based mode the value is shifted down before conversion: 1
                            // becomes 0 and gives "A", 27 becomes 26 and gives "AA". An input of 0
                            // becomes -1 and is rejected below.
                            int adjustedNumber = zeroBased ? number : number - 1;

                            if (adjustedNumber < 0)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                                    $"Invalid number: {number} (must be >= {(zeroBased ? 0 : 1)})");
                                // The "?" placeholder keeps the item's index, so Output matches
                                // Input position by position.
                                output.Add("?");
                                errorCount++;
                                continue;
                            }

                            string letter = NumberToLetters(adjustedNumber);
                            output.Add(letter);
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                                $"Cannot convert '{item}' to letter: {ex.Message}");
                            output.Add("?");
                            errorCount++;
                        }
                    }

                    string baseInfo = zeroBased ? "0=A, 1=B, 2=C..." : "1=A, 2=B, 3=C...";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Numbers → Letters mode. Base: {baseInfo}");
                }
                else
                {
                    // Letters → Numbers
                    foreach (var item in input)
                    {
                        try
                        {
                            // Each item is handled as text, so a numeric input such as 3 has no
                            // letters and is rejected below.
                            string letter = item.ToString().Trim();
                            
                            // Remove any non-letter characters
                            string cleaned = System.Text.RegularExpressions.Regex.Replace(letter, @"[^a-zA-Z]", "");
                            
                            // Stripping everything outside ASCII a–z/A–Z means "a-1b" is read as
                            // "AB", which is 27 when zero-based. Only input with no ASCII letter
                            // at all is rejected here.
                            if (string.IsNullOrEmpty(cleaned))
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                                    $"Invalid input: '{item}' (no letters found)");
                                output.Add("?");
                                errorCount++;
                                continue;
                            }

                            int number = LettersToNumber(cleaned);
                            // In one-based mode the zero-based result is shifted up: "A" gives
                            // 0+1=1, "AB" gives 27+1=28.
                            int adjustedNumber = zeroBased ? number : number + 1;
                            output.Add(adjustedNumber.ToString());
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, 
                                $"Cannot convert '{item}' to number: {ex.Message}");
                            output.Add("?");
                            errorCount++;
                        }
                    }

                    string baseInfo = zeroBased ? "A=0, B=1, C=2..." : "A=1, B=2, C=3...";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Letters → Numbers mode. Base: {baseInfo}");
                }

                // Info
                string info = $"Converted {successCount} items successfully";
                if (errorCount > 0)
                {
                    info += $", {errorCount} errors";
                }

                // Set output
                DA.SetDataList(0, output);
                // Count gets the success count, not the input count.
                DA.SetData(1, successCount);
                DA.SetData(2, info);
            }
            catch (Exception ex)
            {
                // If anything escapes the per-item handling, an error is reported and none of the
                // three outputs is set for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                    $"Error during conversion: {ex.Message}");
            }
        }

        /// <summary>
        /// Extract number from input (handles various formats)
        /// </summary>
        private int ExtractNumber(object input)
        {
            // A null item throws, and SolveInstance's per-item catch turns that into a warning and
            // a "?".
            if (input == null)
                throw new ArgumentException("Input is null");

            // Try different Grasshopper types
            if (input is GH_Integer ghInt)
                return ghInt.Value;
            
            // Math.Round with no mode rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. The
            // same applies to the double cases below.
            if (input is GH_Number ghNum)
                return (int)Math.Round(ghNum.Value);

            // Try primitive types
            if (input is int intVal)
                return intVal;
            
            if (input is double doubleVal)
                return (int)Math.Round(doubleVal);

            // Try string parsing
            string str = input.ToString();
            // When no known type matches, the item's text is parsed. Integer parsing is tried
            // first so "7" stays exact, and then a decimal parse lets "7.6" round to 8.
            if (int.TryParse(str, out int parsed))
                return parsed;

            if (double.TryParse(str, out double parsedDouble))
                return (int)Math.Round(parsedDouble);

            // The message of this exception ends up inside the warning that SolveInstance raises
            // for the item.
            throw new ArgumentException($"Cannot convert '{input}' to integer");
        }

        /// <summary>
        /// Convert number to letters (Excel-style: 0=A, 25=Z, 26=AA, 27=AB...)
        /// </summary>
        private string NumberToLetters(int number)
        {
            // A negative value returns "A" or "a". SolveInstance rejects negative values before it
            // calls this method.
            if (number < 0)
                return uppercase ? "A" : "a";

            string result = string.Empty;

            // Excel algorithm
            while (number >= 0)
            {
                // Each step takes the last base-26 digit and prepends its letter. Subtracting 1
                // after the division makes this a number system with no zero digit, so 26 gives
                // "AA" rather than "BA". Trace for 27: remainder 1 gives 'B' and the number
                // becomes 27/26-1=0; then remainder 0 gives 'A' and the number becomes -1, so the
                // result is "AB".
                int remainder = number % 26;
                char letterChar = uppercase ? 'A' : 'a';
                result = ((char)(letterChar + remainder)) + result;
                
                number = (number / 26) - 1;

                // The loop stops as soon as the quotient step goes below zero, once the leading
                // letter has been written.
                if (number < 0)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Convert letters to number (Excel-style: A=0, Z=25, AA=26, AB=27...)
        /// </summary>
        private int LettersToNumber(string letters)
        {
            // SolveInstance already filters out empty strings, so this guard only protects direct
            // calls.
            if (string.IsNullOrEmpty(letters))
                throw new ArgumentException("Input is empty");

            // Normalize to uppercase for calculation
            letters = letters.ToUpper();

            int result = 0;

            // Each letter counts as a digit from 1 to 26, the inverse of NumberToLetters. For
            // "AB": A gives 0*26+1=1, B gives 1*26+2=28, and the final -1 returns 27. For "Z":
            // 26-1=25.
            foreach (char c in letters)
            {
                // After upper-casing, any character outside A–Z throws instead of producing a
                // wrong digit.
                if (c < 'A' || c > 'Z')
                    throw new ArgumentException($"Invalid character: '{c}'");

                result = result * 26 + (c - 'A' + 1);
            }

            return result - 1;  // Convert to 0-based
        }

        /// <summary>
        /// Write component state to XML
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // These keys must match the ones Read looks for. The flags are written before the base
            // state.
            writer.SetBoolean("NumberToLetter", numberToLetter);
            writer.SetBoolean("Uppercase", uppercase);
            writer.SetBoolean("ZeroBased", zeroBased);
            return base.Write(writer);
        }

        /// <summary>
        /// Read component state from XML
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // A missing key leaves the field at its default of true, so documents saved without
            // these keys still load.
            if (reader.ItemExists("NumberToLetter"))
                numberToLetter = reader.GetBoolean("NumberToLetter");
            if (reader.ItemExists("Uppercase"))
                uppercase = reader.GetBoolean("Uppercase");
            if (reader.ItemExists("ZeroBased"))
                zeroBased = reader.GetBoolean("ZeroBased");
            return base.Read(reader);
        }

        /// <summary>
        /// Exposure in the tab
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Icon for the component
        /// </summary>
        protected override Bitmap Icon => Resources.ConvSeriesAdv_icons1_24;

        /// <summary>
        /// Unique ID for the component
        /// </summary>
        public override Guid ComponentGuid => new Guid("7C9B4E3A-F8D2-4A91-B6E5-D3C7F9A8B2E1");
    }
}
