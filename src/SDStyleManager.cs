using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Holds the chosen styles keyed by their position among the non "No Style" entries, with each
/// style's row in the styles CSV.
/// </summary>
public static class SDStyleManager
{
    private static Dictionary<string, (int number, string name)> _selectedStyles = new Dictionary<string, (int number, string name)>();
    private static string _stylesFilePath = string.Empty;

    /// <summary>
    /// A new copy is built on each read; changing it does not affect the stored styles.
    /// </summary>
    public static Dictionary<string, string> SelectedStyles =>
        _selectedStyles.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.name);

    public static void SetStylesFilePath(string path)
    {
        _stylesFilePath = path;
    }

    public static List<string> GetFormattedStyleNames()
    {
        // Without a readable file every style is shown as number 0.
        if (string.IsNullOrEmpty(_stylesFilePath) || !File.Exists(_stylesFilePath))
        {
            // If no styles file is available, number every style as 0
            return _selectedStyles.Select(style => "0: " + style.Value.name).ToList();
        }

        try
        {
            // Use the row numbers stored with each style
            return _selectedStyles.Values.Select(style =>
                $"{style.number}: {style.name}").ToList();
        }
        catch (Exception)
        {
            // On failure, number every style as 0
            return _selectedStyles.Select(style => "0: " + style.Value.name).ToList();
        }
    }

    public static string GetFormattedStylesForInfoText()
    {
        if (_selectedStyles.Count == 0) return "None";

        // No need to read the CSV file again - we already have the numbers stored
        return string.Join(", ", _selectedStyles.Values.Select(style =>
            $"{style.number} > {style.name}"));
    }
    public static void ClearStyles()
    {
        _selectedStyles.Clear();
    }

    /// <summary>
    /// Replaces the whole selection. When the file is missing nothing is stored, so the given
    /// styles are dropped rather than kept with 0.
    /// </summary>
    public static void SetStyles(List<string> styles)
    {
        _selectedStyles.Clear();

        // Return early if no path is set or file doesn't exist
        if (string.IsNullOrEmpty(_stylesFilePath) || !File.Exists(_stylesFilePath))
            return;

        try
        {
            var allStyles = File.ReadAllLines(_stylesFilePath)
                .Skip(1) // Skip header row
                .Select((line, index) =>
                {
                    // The split is limited to three parts, so only the first column is taken as
                    // the name; commas inside later fields are not split.
                    var parts = line.Split(new[] { ',' }, 3);
                    return new
                    {
                        RowNumber = index + 2, // Account for header row
                        Name = parts[0].Trim('"')
                    };
                })
                .ToList();

            // Keys count only the kept styles: for ["No Style","A","B"], A gets "0" and B gets
            // "1". Styles that match no CSV name are skipped but still use up their key.
            foreach (var (style, key) in styles.Where(s => s != "No Style").Select((s, i) => (s, i)))
            {
                // Names are compared after trimming spaces. The first matching row wins when names
                // repeat.
                var matchingStyle = allStyles.FirstOrDefault(s => s.Name.Trim() == style.Trim());
                if (matchingStyle != null)
                {
                    _selectedStyles[key.ToString()] = (matchingStyle.RowNumber, style);
                }
            }
        }
        catch (Exception)
        {
            // If reading file fails, just store the styles without row numbers
            foreach (var (style, key) in styles.Where(s => s != "No Style").Select((s, i) => (s, i)))
            {
                _selectedStyles[key.ToString()] = (0, style);
            }
        }
    }

    // Method for JSON serialization - returns string->string dictionary as expected by API
    public static Dictionary<string, string> GetStylesForAPI()
    {
        return _selectedStyles.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.name);
    }
}
