using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalneTix.Functions
{
    /// <summary>
    /// Shared helper functions used by the GalneTix components.
    /// </summary>
    public static class CustomFX
    {
        #region Numerology

        /// <summary>
        /// Turns each letter of the text into its value from the letter table. Letters are
        /// matched in upper case with accents removed; characters not in the table (spaces,
        /// apostrophes, digits) are skipped.
        /// </summary>
        public static List<int> NumberListfromString(Dictionary<char, int> letterTable, string text)
        {
            List<int> values = new List<int>();
            if (letterTable == null || string.IsNullOrEmpty(text))
            {
                return values;
            }

            // Decomposing first splits an accented letter into its base letter and its marks,
            // so an accented E and a lower-case e both look up 'E'.
            string decomposed = text.Normalize(NormalizationForm.FormD);
            foreach (char c in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                int value;
                if (letterTable.TryGetValue(char.ToUpperInvariant(c), out value))
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>
        /// Total letter value of the text, unreduced.
        /// </summary>
        public static int AdditionCalc(Dictionary<char, int> letterTable, string text)
        {
            return NumberListfromString(letterTable, text).Sum();
        }

        /// <summary>
        /// Reads the digits 0-9 of the text in order, skipping every other character (date
        /// separators). Gives their unreduced sum and the per-digit list.
        /// </summary>
        public static void BdayAdditionCalc(string text, out int sum, out List<int> digits)
        {
            digits = new List<int>();
            sum = 0;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            foreach (char c in text)
            {
                if (c >= '0' && c <= '9')
                {
                    digits.Add(c - '0');
                    sum += c - '0';
                }
            }
        }

        /// <summary>
        /// Pyramid over a list of numbers: each row is replaced by the one-digit reductions of
        /// its adjacent pair sums until no more than <paramref name="pyramidBase"/> entries
        /// remain. The result is the unreduced sum of that last row; rows lists every row as
        /// text, top row first. The letter table is not read.
        /// </summary>
        public static void PyramidalCalc(Dictionary<char, int> letterTable, List<int> numbers, int pyramidBase, out int result, out List<string> rows)
        {
            rows = new List<string>();
            List<int> row = numbers == null ? new List<int>() : new List<int>(numbers);
            int stopAt = Math.Max(pyramidBase, 1);

            rows.Add(string.Join(" ", row));
            while (row.Count > stopAt)
            {
                List<int> next = new List<int>();
                for (int i = 0; i < row.Count - 1; i++)
                {
                    next.Add(ReduceOneDigit(row[i] + row[i + 1]));
                }
                row = next;
                rows.Add(string.Join(" ", row));
            }

            result = row.Sum();
        }

        /// <summary>
        /// Pyramid over the digits of one number, with the same base of 2 that the component
        /// passes to <see cref="PyramidalCalc"/>.
        /// </summary>
        public static void PyramidalCalcSingle(Dictionary<char, int> letterTable, int number, out int result)
        {
            int digitSum;
            List<int> digits;
            BdayAdditionCalc(Convert.ToString(number, CultureInfo.InvariantCulture), out digitSum, out digits);

            List<string> rows;
            PyramidalCalc(letterTable, digits, 2, out result, out rows);
        }

        /// <summary>
        /// Essence of a list: its total reduced to one digit. steps holds the total and each
        /// reduction after it, ending with the essence.
        /// </summary>
        public static void EssenceCalcfromNumList(List<int> numbers, out int essence, out List<int> steps)
        {
            steps = new List<int>();
            int total = numbers == null ? 0 : numbers.Sum();
            steps.Add(total);
            while (total > 9)
            {
                total = DigitSum(total);
                steps.Add(total);
            }

            essence = total;
        }

        /// <summary>
        /// The distinct numbers in the list, in order of first appearance. Entries that are not
        /// whole numbers are skipped.
        /// </summary>
        public static List<int> UniqueNum(List<string> numbers)
        {
            List<int> unique = new List<int>();
            if (numbers == null)
            {
                return unique;
            }

            foreach (string s in numbers)
            {
                int value;
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && !unique.Contains(value))
                {
                    unique.Add(value);
                }
            }

            return unique;
        }

        /// <summary>
        /// Reduces a value to the key of the text tables, which are keyed 1 to 9 (no master
        /// numbers): 93 gives 12, then 3.
        /// </summary>
        public static int InterpRes(int value)
        {
            return ReduceOneDigit(value);
        }

        /// <summary>
        /// Text of the table for the value reduced by <see cref="InterpRes"/>. A key the table
        /// lacks gives an empty string, so list positions stay aligned. The language, the table
        /// position (0-19) and the lead flag do not change the text: the table is already in the
        /// chosen language.
        /// </summary>
        public static string InterpCheck(int value, Dictionary<int, string> table, int lang, int position, bool first)
        {
            string text;
            if (table != null && table.TryGetValue(InterpRes(value), out text) && text != null)
            {
                return text;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds the digits again and again until one digit is left: 93 gives 12, then 3.
        /// Values below 10 are returned unchanged.
        /// </summary>
        public static int ReduceOneDigit(int value)
        {
            int reduced = value;
            while (reduced > 9)
            {
                reduced = DigitSum(reduced);
            }

            return reduced;
        }

        private static int DigitSum(int value)
        {
            int digitSum = 0;
            for (int rest = value; rest > 0; rest /= 10)
            {
                digitSum += rest % 10;
            }
            return digitSum;
        }

        #endregion

        #region SD image info

        /// <summary>
        /// The text of line lineNo of the file, counting the first line as 1; null when the file
        /// has fewer lines.
        /// </summary>
        public static string GetLine(string path, int lineNo)
        {
            using (var reader = new System.IO.StreamReader(path))
            {
                for (int i = 1; i < lineNo; i++)
                {
                    if (reader.ReadLine() == null)
                    {
                        return null;
                    }
                }
                return lineNo < 1 ? null : reader.ReadLine();
            }
        }

        /// <summary>
        /// The first object of the document whose nickname is nickName (and, when type is given,
        /// of that type); null when there is none.
        /// </summary>
        public static Grasshopper.Kernel.IGH_DocumentObject FindObj(Grasshopper.Kernel.GH_Document doc, string nickName, Type type = null)
        {
            if (doc == null)
            {
                return null;
            }
            return doc.Objects.FirstOrDefault(o => o.NickName == nickName && (type == null || type.IsInstanceOfType(o)));
        }

        #endregion

        #region Stable Diffusion images

        /// <summary>
        /// Decodes a base64 image (as the web UI sends it) into a Bitmap. The stream stays open with the
        /// Bitmap, so its PropertyItems can be read and it can be saved later.
        /// </summary>
        public static System.Drawing.Bitmap Base64StringToBitmap(string base64String)
        {
            byte[] bytes = Convert.FromBase64String(base64String);
            return new System.Drawing.Bitmap(new System.IO.MemoryStream(bytes));
        }

        /// <summary>
        /// Encodes the image in the given format as plain base64 (no data-URI prefix).
        /// </summary>
        public static string ToBase64String(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                image.Save(stream, format);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC to local date and time.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }

        #endregion

        #region File checksum

        /// <summary>
        /// MD5 of the file's content as 32 lower-case hex digits: the same content always gives
        /// the same text, whatever the file is named, and the text holds no '_' (the
        /// SwitchGradLibrary storage lines are split on '_').
        /// </summary>
        public static string GetChecksum(string filePath)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        #endregion
    }
}
