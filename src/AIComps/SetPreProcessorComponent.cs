/*
 * Turns an image file on disk into a ControlNet preprocessor result inside a Grasshopper
 * component. The image is either inverted locally or sent to a locally running WebUI detect
 * endpoint. SolveInstance reads the inputs, maps the integer mode to a processor key, remaps the
 * 0–255 thresholds into that processor's range from the config table and publishes them to global
 * settings. When Run is true it starts async work: ProcessImage resizes the image onto white and
 * writes an intermediate PNG, CallProcessingApi posts it, and the result is saved in a work folder
 * beside the image. Because SolveInstance is async void, the result arrives after the solve that
 * started it has returned, so it is cached in lastOutputPath with a snapshot of the inputs and
 * delivered by a scheduled re-solve, and errors travel the same way through lastError.
 * lastModeIndex must be assigned before ProcessImage runs, because the invert decisions read that
 * field rather than a parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper;
using GalneTix.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Special;
using GalneTix.Utils;
using System.Diagnostics;


namespace GalneTix.AIComps
{

    /// <summary>
    /// Grasshopper component with six inputs (path, mode, optional max size, two thresholds, run
    /// flag) and two outputs (result path, info text); all processing state lives in instance
    /// fields that persist between solves.
    /// </summary>
    public class SetPreProcessorComponent : GH_Component
    {
        /// <summary>
        /// One HttpClient shared by every instance of this component for the availability probe,
        /// the detect call and the model-list query.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Base address of the local WebUI; every request path is appended to it, so changing it
        /// moves all three calls together.
        /// </summary>
        private const string API_BASE_URL = "http://127.0.0.1:7860";
        /// <summary>
        /// Off by default; while off, TypeParamSourcesChanged and UpdateValueList return at once
        /// and connected value lists keep their own items. Toggled only from the context menu.
        /// </summary>
        private bool _autoPopulateEnabled = false;
        /// <summary>
        /// Full path of the last result file; cleared on any input change, when Run goes false and
        /// on failure, and served again while the file still exists.
        /// </summary>
        private string lastOutputPath = null;
        /// <summary>
        /// True once a result exists for the current inputs; together with lastOutputPath it
        /// decides whether a solve serves the cache instead of starting a request.
        /// </summary>
        private bool lastRunState = false;
        /// <summary>
        /// Chooses the work folder name in GetTempFolder and, when false, turns CleanupTempFolder
        /// into a no-op, so results then accumulate on disk.
        /// </summary>
        private bool _useTempFolder = true;
        /// <summary>
        /// Null means the MaxPx input was not supplied; compared with the new value on each solve
        /// to detect parameter changes.
        /// </summary>
        private int? lastMaxPixels = null;
        
        /// <summary>
        /// <para>Class to store preprocessor configurations</para>
        /// </summary>
        private class PreprocessorConfig
        {
            /// <summary>
            /// When false the slot is ignored throughout: RemapThresholds returns DefaultA,
            /// CallProcessingApi sends null or leaves the field out, and the Info text skips it.
            /// </summary>
            public bool UseThresholdA { get; set; } = false;
            public bool UseThresholdB { get; set; } = false;
            /// <summary>
            /// Label shown in the runtime remarks and in the Info output.
            /// </summary>
            public string ThresholdAName { get; set; } = "";
            public string ThresholdBName { get; set; } = "";
            /// <summary>
            /// Returned in place of a remapped value when the slot is unused; it is never clamped
            /// or remapped.
            /// </summary>
            public double DefaultA { get; set; } = 0;
            public double DefaultB { get; set; } = 0;
            /// <summary>
            /// Target range of the linear remap of the 0–255 input: an input of 0 maps to Min and
            /// 255 maps to Max.
            /// </summary>
            public double MinA { get; set; } = 0;
            public double MaxA { get; set; } = 255;
            public double MinB { get; set; } = 0;
            public double MaxB { get; set; } = 255;
        }

        // Dictionary containing all preprocessor configurations
        private Dictionary<string, PreprocessorConfig> preprocessorConfigs = new Dictionary<string, PreprocessorConfig>
        {

            // Processors that use threshold A and B
            { "canny", new PreprocessorConfig { 
                UseThresholdA = true, 
                UseThresholdB = true,
                ThresholdAName = "Low threshold",
                ThresholdBName = "High threshold",
                DefaultA = 100,
                DefaultB = 200,
                MinA = 1, MaxA = 255,
                MinB = 1, MaxB = 255
            }},
            { "mlsd", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = true,
                ThresholdAName = "Value threshold",
                ThresholdBName = "Distance threshold",
                DefaultA = 0.1,
                DefaultB = 0.1,
                MinA = 0.01, MaxA = 2.0,
                MinB = 0.01, MaxB = 20.0
            }},
            { "scribble_xdog", new PreprocessorConfig {
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "XDoG threshold",
                DefaultA = 32,
                MinA = 1, MaxA = 64
            }},
            { "softedge_teed", new PreprocessorConfig {
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Safe steps",
                DefaultA = 2,
                MinA = 1, MaxA = 4
            }},
            { "normal_midas", new PreprocessorConfig {
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Background threshold",
                DefaultA = 0.4,
                MinA = 0, MaxA = 1
            }},
            { "depth_leres", new PreprocessorConfig {
                UseThresholdA = true,
                UseThresholdB = true,
                ThresholdAName = "Remove Near %",
                ThresholdBName = "Remove Background %",
                DefaultA = 0,
                DefaultB = 0,
                MinA = 0, MaxA = 100,
                MinB = 0, MaxB = 100
            }},
            { "depth_leres++", new PreprocessorConfig {
                UseThresholdA = true,
                UseThresholdB = true,
                ThresholdAName = "Remove Near %",
                ThresholdBName = "Remove Background %",
                DefaultA = 0,
                DefaultB = 0,
                MinA = 0, MaxA = 100,
                MinB = 0, MaxB = 100
            }},
            // Processors that use neither threshold A nor B
            { "lineart_realistic", new PreprocessorConfig() },
            { "lineart_coarse", new PreprocessorConfig() },
            { "lineart_anime", new PreprocessorConfig() },
            { "lineart_anime_denoise", new PreprocessorConfig() },
            { "lineart_standard", new PreprocessorConfig() },
            { "softedge_pidinet", new PreprocessorConfig() },
            { "softedge_hed", new PreprocessorConfig() },
            { "softedge_hedsafe", new PreprocessorConfig() },
            { "softedge_pidisafe", new PreprocessorConfig() },
            { "scribble_hed", new PreprocessorConfig() },
            { "scribble_pidinet", new PreprocessorConfig() },
            { "depth_midas", new PreprocessorConfig() },
            { "depth_zoe", new PreprocessorConfig() },
            { "depth_anything", new PreprocessorConfig() },
            { "depth_hand_refiner", new PreprocessorConfig() },
            { "seg_ofade20k", new PreprocessorConfig() },
            { "seg_ufade20k", new PreprocessorConfig() },
            { "seg_ofcoco", new PreprocessorConfig() },
            { "seg_anime_face", new PreprocessorConfig() },
            { "openpose", new PreprocessorConfig() },
            { "openpose_full", new PreprocessorConfig() },
            { "openpose_hand", new PreprocessorConfig() },
            { "openpose_faceonly", new PreprocessorConfig() },
            { "openpose_face", new PreprocessorConfig() },
            { "dw_openpose_full", new PreprocessorConfig() },
            { "densepose", new PreprocessorConfig() },
            { "densepose_parula", new PreprocessorConfig() },
            { "animal_openpose", new PreprocessorConfig() },
            { "normal_bae", new PreprocessorConfig() },
            { "normal_dsine", new PreprocessorConfig() },
            { "recolor_luminance", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Gamma correction",
                DefaultA = 1.0,
                MinA = 0.1, MaxA = 2.0
            }},
            { "recolor_intensity", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Gamma correction",
                DefaultA = 1.0,
                MinA = 0.1, MaxA = 2.0
            }},
            { "blur_gaussian", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Sigma",
                DefaultA = 9.0,
                MinA = 0.1, MaxA = 64.0
            }},
            { "tile_resample", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Sampling rate",
                DefaultA = 1.0,
                MinA = 1, MaxA = 8
            }},
            { "tile_colorfix", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = false,
                ThresholdAName = "Variation",
                DefaultA = 8,
                MinA = 3, MaxA = 32
            }},
            { "tile_colorfix+sharp", new PreprocessorConfig { 
                UseThresholdA = true,
                UseThresholdB = true,
                ThresholdAName = "Variation",
                ThresholdBName = "Sharpness",
                DefaultA = 8,
                DefaultB = 1.0,
                MinA = 3, MaxA = 32,
                MinB = 0, MaxB = 2.0
            }}
        };
        /// <summary>
        /// Set by GetTempFolder when it creates a folder. Creation usually happens in the async
        /// continuation after the solve has returned, so the next solve reports it and resets the
        /// flag.
        /// </summary>
        private bool _tempFolderCreated = false;
        /// <summary>
        /// Path of the folder last created; used only in that remark.
        /// </summary>
        private string _lastCreatedTempPath = "";

        /// <summary>
        /// <para>Method to get the temp folder path from image path</para>
        /// </summary>
        private string GetTempFolder(string imagePath)
        {
            // Folder that holds the given path. When the path is a work file already inside the
            // work folder, this is the work folder itself.
            string imageFolder = Path.GetDirectoryName(imagePath);
            // ATk_TEMP is the folder CleanupTempFolder empties. ATk_prcsMask is used when the temp
            // option is off and is never cleaned by this class.
            string tempFolderName = _useTempFolder ? "ATk_TEMP" : "ATk_prcsMask";

            // Check if we're already in the correct temp folder
            if (imageFolder.Contains(tempFolderName))
            {
                // Contains is a substring test on the whole directory path, so a path already
                // inside ATk_TEMP returns unchanged. This keeps outputs written from intermediate
                // files in CallProcessingApi from nesting a second work folder inside the first;
                // any ancestor folder whose name contains the text matches too.
                return imageFolder;
            }

            // If not in temp folder, create new path
            string newTempPath = Path.Combine(imageFolder, tempFolderName);

            // Created only when missing; an existing folder is reused and the created flag is left
            // as it was.
            if (!Directory.Exists(newTempPath))
            {
                try
                {
                    Directory.CreateDirectory(newTempPath);
                    _tempFolderCreated = true;
                    _lastCreatedTempPath = newTempPath;

                }
                catch (Exception ex)
                {
                    // The failure is reported, but the path is still returned and the caller's
                    // write goes ahead against it.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create " + tempFolderName + " folder: " + ex.Message);
                }
            }

            return newTempPath;
        }

        /// <summary>
        /// <para>Method to clean up all output files</para>
        /// </summary>
        private void CleanupTempFolder(string imagePath, bool keepCurrent = false)
        {
            // With the temp option off nothing is deleted, including an ATk_TEMP folder left from
            // earlier runs.
            if (!_useTempFolder) return;

            try
            {
                // Always the ATk_TEMP name directly under the image's folder, independent of
                // GetTempFolder's substring match.
                string tempFolder = Path.Combine(Path.GetDirectoryName(imagePath), "ATk_TEMP");

                if (Directory.Exists(tempFolder))
                {
                    // Delete all files in the folder, except the current one if keepCurrent is true
                    int filesDeleted = 0;
                    foreach (string file in Directory.GetFiles(tempFolder))
                    {
                        // keepCurrent spares only the file whose path string equals lastOutputPath
                        // exactly; with the default false every file is deleted.
                        if (!keepCurrent || file != lastOutputPath)
                        {
                            try
                            {
                                // A file that raises IOException (for example, one still locked)
                                // is skipped. Other exception types escape to the outer catch,
                                // which silently ends the whole cleanup.
                                File.Delete(file);
                                filesDeleted++;
                            }
                            catch (IOException) { }
                        }
                    }

                    // Try to remove the directory if we're not keeping the current file or if it's empty
                    if (!keepCurrent || !Directory.EnumerateFiles(tempFolder).Any())
                    {
                        // Reached when keepCurrent is false or no files remain; the recursive
                        // delete also removes any subfolders.
                        try
                        {
                            Directory.Delete(tempFolder, true);
                            // Remark for the removed folder; SolveInstance calls this during
                            // cleanup both when Run goes false and just before a new run.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Temporary folder ATk_TEMP has been removed");
                        }
                        catch (IOException) { }
                    }
                    else if (filesDeleted > 0)
                    {
                        // Only reached when a kept file holds the folder open; the count is
                        // pluralised, giving "1 temporary file" or "3 temporary files".
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Cleaned up {filesDeleted} temporary file{(filesDeleted != 1 ? "s" : "")} from ATk_TEMP");
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// <para>Method to remap the 0-255 threshold inputs to the range of the processor</para>
        /// </summary>
        private (double, double) RemapThresholds(string processorType, int threshA, int threshB)
        {
            // Keys are the lowercase names returned by GetProcessorTypeFromIndex; none,
            // scribble_invert and shuffle have no entry and fall through to the raw values.
            if (preprocessorConfigs.TryGetValue(processorType, out var config))
            {
                // Linear map of 0–255 onto MinA–MaxA, rounded to two decimals. canny with 100
                // gives 1 + 100/255 × 254 = 100.61; mlsd with 128 gives 0.01 + 128/255 × 1.99 ≈
                // 1.01. Inputs are not clamped, so 300 for canny yields about 299.82, above MaxA.
                double remappedA = config.UseThresholdA
                    ? Math.Round(config.MinA + threshA / 255.0 * (config.MaxA - config.MinA), 2)
                    : config.DefaultA;
                // Same map for slot B; an unused slot yields DefaultB, which is 0 for every entry
                // that leaves B off.
                double remappedB = config.UseThresholdB
                    ? Math.Round(config.MinB + threshB / 255.0 * (config.MaxB - config.MinB), 2)
                    : config.DefaultB;
                return (remappedA, remappedB);
            }

            // Unknown processors keep the raw values
            return (threshA, threshB);
        }

        ///<summary>
        /// <para>List of all preprocessor types</para>
        /// </summary>
        private List<string> preprocessorTypes = new List<string>
            {
                "T2I Basic",
                "T2I CN_canny",
                "T2I CN_canny_invert (from white bg & black line)",
                "T2I CN_mlsd",
                "T2I CN_mlsd_invert (from white bg & black line)",
                "T2I CN_lineart_standard (from white bg & black line)",
                "T2I CN_lineart_invert (from white bg & black line)",
                "T2I CN_lineart_realistic",
                "T2I CN_lineart_coarse",
                "T2I CN_lineart_anime_denoise",
                "T2I CN_lineart_anime",
                "T2I CN_softedge_pidinet",
                "T2I CN_softedge_teed",
                "T2I CN_softedge_pidisafe",
                "T2I CN_softedge_hedsafe",
                "T2I CN_softedge_hed",
                "T2I CN_scribble_pidinet",
                "T2I CN_scribble_invert (from white bg & black line)",
                "T2I CN_scribble_xdog",
                "T2I CN_scribble_hed",
                "T2I CN_depth_midas",
                "T2I CN_depth_zoe",
                "T2I CN_depth_leres++",
                "T2I CN_depth_leres",
                "T2I CN_depth_hand_refiner",
                "T2I CN_depth_anything",
                "T2I CN_seg_ofade20k",
                "T2I CN_seg_ufade20k",
                "T2I CN_seg_ofcoco",
                "T2I CN_seg_anime_face",
                "T2I CN_openpose_full",
                "T2I CN_openpose_hand",
                "T2I CN_openpose_faceonly",
                "T2I CN_openpose_face",
                "T2I CN_openpose",
                "T2I CN_dw_openpose_full",
                "T2I CN_densepose_parula (black bg & blue torso)",
                "T2I CN_densepose (pruple bg & purple torso)",
                "T2I CN_animal_openpose",
                "T2I CN_shuffle",
                "T2I CN_normal_bae",
                "T2I CN_normal_midas",
                "T2I CN_normal_dsine",
                "T2I CN_recolor_luminance",
                "T2I CN_recolor_intensity",
                "T2I CN_tile_resample",
                "T2I CN_tile_colorfix+sharp",
                "T2I CN_tile_colorfix",
                "T2I CN_blur_gaussian"
                };
        #region Constructor
        /// <summary>
        /// True from the start of a run until its finally block; solves in between only report that
        /// work is pending.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Also read inside ProcessImage through ShouldInvertInput and IsInvertOnlyProcessor, so
        /// SolveInstance must assign it before processing starts. The initial -1 makes the first
        /// solve count as a change.
        /// </summary>
        private int lastModeIndex = -1;
        /// <summary>
        /// Snapshot of the raw 0–255 inputs, not the remapped values, compared on each solve
        /// together with the path, mode and size.
        /// </summary>
        private int lastThresholdA = -1;
        private int lastThresholdB = -1;
        private string lastImagePath = null;
        /// <summary>
        /// Message of a failed run, stored by its continuation after the solve has returned; the
        /// next solve shows it once and clears it.
        /// </summary>
        private string lastError = null;
        /// <summary>
        /// The constructor subscribes TypeParamSourcesChanged, so wiring a value list into Type can
        /// repopulate it while autopopulate is on.
        /// </summary>
        public SetPreProcessorComponent()
          : base("SetPreProcessor", "LA_SetPreProcessor_loc",
              "Set preprocessing parameters for ControlNet processing especially resolution and thresholds A and BRight click on this component for more settings and info.\nby Alex Example",
              "Zallenia", "3.AI")
        { this.Params.ParameterSourcesChanged += new GH_ComponentParamServer.ParameterSourcesChangedEventHandler(this.TypeParamSourcesChanged); }
        #endregion


        #region Mode Matching
        /// <summary>
        /// <para>Method to match all mods done by index</para>
        /// </summary>
        private string GetProcessorTypeFromIndex(int modeIndex)
        {
            // Index order must match preprocessorTypes, which SolveInstance indexes with the same
            // number for the Info text and which the value lists use as item values. Modes 2, 4
            // and 6 share a key with 1, 3 and 5 and are told apart only by ShouldInvertInput;
            // anything outside 0–48 falls back to none.
            switch (modeIndex)
            {
                // none has no config entry, so its thresholds pass through unchanged, and
                // IsInvertOnlyProcessor treats it as local-only, never calling the API.
                case 0: return "none"; // T2I Basic
                case 1:
                case 2: return "canny";
                case 3:
                case 4: return "mlsd";
                case 5:
                case 6: return "lineart_standard";
                case 7: return "lineart_realistic";
                case 8: return "lineart_coarse";
                case 9: return "lineart_anime_denoise";
                case 10: return "lineart_anime";
                case 11: return "softedge_pidinet";
                case 12: return "softedge_teed";
                case 13: return "softedge_pidisafe";
                case 14: return "softedge_hedsafe";
                case 15: return "softedge_hed";
                case 16: return "scribble_pidinet";
                // scribble_invert has no config entry and is handled purely by local inversion.
                case 17: return "scribble_invert";
                case 18: return "scribble_xdog";
                case 19: return "scribble_hed";
                case 20: return "depth_midas";
                case 21: return "depth_zoe";
                case 22: return "depth_leres++";
                case 23: return "depth_leres";
                case 24: return "depth_hand_refiner";
                case 25: return "depth_anything";
                case 26: return "seg_ofade20k";
                case 27: return "seg_ufade20k";
                case 28: return "seg_ofcoco";
                case 29: return "seg_anime_face";
                case 30: return "openpose_full";
                case 31: return "openpose_hand";
                case 32: return "openpose_faceonly";
                case 33: return "openpose_face";
                case 34: return "openpose";
                case 35: return "dw_openpose_full";
                case 36: return "densepose_parula";
                case 37: return "densepose";
                case 38: return "animal_openpose";
                // shuffle has no config entry, so CallProcessingApi takes its fallback branch and
                // sends both raw 0–255 thresholds.
                case 39: return "shuffle";
                case 40: return "normal_bae";
                case 41: return "normal_midas";
                case 42: return "normal_dsine";
                case 43: return "recolor_luminance";
                case 44: return "recolor_intensity";
                case 45: return "tile_resample";
                case 46: return "tile_colorfix+sharp";
                case 47: return "tile_colorfix";
                case 48: return "blur_gaussian";
                default: return "none";
            }
        }

        /// <summary>
        /// <para>Method for invert input</para>
        /// </summary>
        private bool ShouldInvertInput(int modeIndex)
        {
            // True for exactly the four invert modes 2, 4, 6 and 17. scribble_xdog (18) is listed
            // explicitly but returns the same false as the default.
            switch (modeIndex)
            {
                case 2: // canny_invert
                case 4: // mlsd_invert
                case 6: // lineart_invert
                case 17: // scribble_invert
                    return true;
                case 18: // scribble_xdog
                    return false;
                default:
                    return false;
            }
        }
        #endregion

        #region Image Processing API
        /// <summary>
        /// <para>Method to check WEBUI API availability</para>
        /// </summary>
        private async Task<bool> CheckWebUIAvailable()
        {
            try
            {
                // A GET on the options endpoint serves as the probe; any success status code
                // counts as available, and the body is not read.
                var response = await client.GetAsync($"{API_BASE_URL}/sdapi/v1/options");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Refused connections, network errors and timeouts all collapse to false, which
                // SolveInstance turns into a "WebUI API not available" error.
                return false;
            }
        }

        /// <summary>
        /// <para>Method to verify processors that only invert the image</para>
        /// </summary>
        private bool IsInvertOnlyProcessor(string processorType, int modeIndex)
        {
            // Return true if the processor type is "none" or "scribble_invert"
            if (processorType == "none" || processorType == "scribble_invert")
                return true;

            // Return true if invert is true and the processor type is "canny", "mlsd", "lineart_standard", or "scribble"
            if (ShouldInvertInput(modeIndex) && 
                (processorType == "canny" || 
                 processorType == "mlsd" || 
                 processorType == "lineart_standard" || 
                 processorType == "scribble"))
                return true;

            // Otherwise, return false
            return false;
        }

        /// <summary>
        /// Method for Resize image
        /// </summary>
        private Size CalculateNewSize(int originalWidth, int originalHeight, int targetResolution)
        {
            // Fits the longer side to targetResolution and truncates the shorter one, exactly as
            // ProcessImage does inline. For example, 1920×1080 at 512 gives 512×288, and 1080×1920
            // gives 288×512.
            double aspectRatio = (double)originalWidth / originalHeight;

            // Calculate dimensions based on target resolution
            if (aspectRatio >= 1)
            {
                // Landscape or square
                return new Size(
                    targetResolution,
                    (int)(targetResolution / aspectRatio)
                );
            }
            else
            {
                // Portrait
                return new Size(
                    (int)(targetResolution * aspectRatio),
                    targetResolution
                );
            }
        }

        /// <summary>
        /// <para>Method for resize and call preprocessing API</para>
        /// </summary>
        private async Task<string> ProcessImage(string imagePath, string processorType, int? maxPixels, double threshA, double threshB)
        {
            // Every failure inside, including HTTP and decoding errors from CallProcessingApi, is
            // rethrown with an "Image processing failed:" prefix, and only the message text
            // survives.
            try
            {
                // Checked first so a missing file gives a plain message rather than failing inside
                // the Bitmap constructor.
                if (!File.Exists(imagePath))
                {
                    throw new Exception("Image file not found");
                }

                // Reads lastModeIndex, not a parameter. Modes 0, 2, 4, 6 and 17, and any index
                // mapped to none, are invert-only: they are inverted locally and never reach the
                // API.
                bool isInvertOnly = IsInvertOnlyProcessor(processorType, lastModeIndex);

                // GDI+ keeps the source file open while this bitmap lives; it is disposed before
                // the method returns on every path.
                using (var originalImg = new Bitmap(imagePath))
                {
                    int originalWidth = originalImg.Width;
                    int originalHeight = originalImg.Height;

                    Size newSize;
                    // Without MaxPx the original dimensions are kept and no resampling takes place
                    // beyond the copy onto the white canvas.
                    if (!maxPixels.HasValue)
                    {
                        newSize = new Size(originalWidth, originalHeight);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Using original dimensions: {originalWidth}x{originalHeight}");
                    }
                    else
                    {
                        // Calcola le nuove dimensioni mantenendo le proporzioni
                        double aspectRatio = (double)originalWidth / originalHeight;
                        // The longer side becomes MaxPx and the shorter one is truncated:
                        // 1920×1080 with 512 gives 512×288, 1000×1000 gives 512×512. Images
                        // smaller than MaxPx are enlarged to it.
                        if (aspectRatio >= 1)
                        {
                            // Landscape o quadrato
                            newSize = new Size(maxPixels.Value, (int)(maxPixels.Value / aspectRatio));
                        }
                        else
                        {
                            // Portrait
                            newSize = new Size((int)(maxPixels.Value * aspectRatio), maxPixels.Value);
                        }
                    }

                    // Prima creiamo una nuova immagine RGB con sfondo bianco
                    using (var rgbImg = new Bitmap(newSize.Width, newSize.Height, PixelFormat.Format24bppRgb))
                    {
                        // Impostiamo lo sfondo bianco e copiamo l'immagine originale
                        using (var g = Graphics.FromImage(rgbImg))
                        {
                            // High-quality bicubic resampling and pixel offset for the scaled
                            // DrawImage below.
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                            // Impostiamo lo sfondo bianco
                            g.Clear(Color.White);

                            // Disegniamo l'immagine originale
                            g.DrawImage(originalImg, 0, 0, newSize.Width, newSize.Height);
                        }

                        // Se è richiesta l'inversione
                        if (ShouldInvertInput(lastModeIndex) || isInvertOnly)
                        {
                            // A second bitmap receives the inverted copy, leaving rgbImg
                            // unchanged.
                            using (var processedBmp = new Bitmap(newSize.Width, newSize.Height))
                            {
                                using (var g = Graphics.FromImage(processedBmp))
                                {
                                    // Inverti i colori
                                    var colorMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
                                    {
                                        new float[] {-1, 0, 0, 0, 0},  // R = 255 - R
                                        new float[] {0, -1, 0, 0, 0},  // G = 255 - G
                                        new float[] {0, 0, -1, 0, 0},  // B = 255 - B
                                        new float[] {0, 0, 0, 1, 0},   // A = A (unchanged)
                                        new float[] {1, 1, 1, 0, 1}    // Add 1 to all colors to compensate for negative values
                                    });

                                    // GDI+ applies the matrix to channels scaled to 0–1, so −1
                                    // times the channel plus the 1 in the translation row gives 1
                                    // − c. White 1.0 becomes 0.0 and a grey of 0.25 becomes 0.75,
                                    // while alpha is kept.
                                    using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                                    {
                                        attributes.SetColorMatrix(colorMatrix);
                                        g.DrawImage(rgbImg,
                                            new Rectangle(0, 0, newSize.Width, newSize.Height),
                                            0, 0, newSize.Width, newSize.Height,
                                            GraphicsUnit.Pixel, attributes);
                                    }

                                    // Invert-only results are written straight to the work folder
                                    // under the same naming scheme the API results use.
                                    if (isInvertOnly)
                                    {
                                        // Salviamo direttamente il risultato invertito
                                        string outputFileName = $"preprocessed_{Path.GetFileNameWithoutExtension(imagePath)}_{processorType}_{DateTime.Now.Ticks}.png";
                                        // Named from the source image, the processor key and the
                                        // current tick count, so every run writes a new file; the
                                        // cleanup before the next run removes the older ones.
                                        string outputPath = Path.Combine(GetTempFolder(imagePath), outputFileName);
                                        processedBmp.Save(outputPath, ImageFormat.Png);
                                        return outputPath;
                                    }
                                    else
                                    {
                                        // Salviamo l'immagine per elaborazione aggiuntiva
                                        string tempPath = Path.Combine(GetTempFolder(imagePath), "temp_preprocessed.png");
                                        // Reached only when inversion is requested for a processor
                                        // that is not invert-only; the inverted image is then sent
                                        // to the API instead of the plain copy.
                                        processedBmp.Save(tempPath, ImageFormat.Png);
                                        try
                                        {
                                            // The resized width is passed on and becomes
                                            // processor_res in the request.
                                            return await CallProcessingApi(tempPath, processorType, newSize.Width, threshA, threshB);
                                        }
                                        finally
                                        {
                                            // The fixed-name intermediate is deleted whether the
                                            // call succeeds or throws; a failed delete is ignored.
                                            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Salviamo l'immagine per elaborazione normale
                            string tempPath = Path.Combine(GetTempFolder(imagePath), "temp_rgb.png");
                            // Plain path: the API sees the resized 24-bit RGB copy drawn over
                            // white, so transparent areas arrive as white.
                            rgbImg.Save(tempPath, ImageFormat.Png);
                            try
                            {
                                // processor_res is the width, which for portrait images is the
                                // shorter side.
                                return await CallProcessingApi(tempPath, processorType, newSize.Width, threshA, threshB);
                            }
                            finally
                            {
                                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                                catch { }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; SolveInstance shows it as the runtime error and in the
                // Info output.
                throw new Exception($"Image processing failed: {ex.Message}");
            }
        }

        /// <summary>
        /// <para>Method for call api</para>
        /// </summary>
        private async Task<string> CallProcessingApi(string imagePath, string processorType, int resolution, double threshA, double threshB)
        {
            // Reloads the intermediate file and re-encodes it as PNG bytes for the base64
            // input_images field.
            using (var bmpImg = new Bitmap(imagePath))
            using (var ms = new MemoryStream())
            {
                bmpImg.Save(ms, ImageFormat.Png);
                byte[] imageBytes = ms.ToArray();
                string imageBase64 = Convert.ToBase64String(imageBytes);
                
                // Three body shapes: no threshold fields at all, known processors with an unused
                // slot as null, and unknown keys with both values as passed in.
                object payload;
                // Newtonsoft includes null properties by default, so a one-threshold processor
                // such as scribble_xdog sends threshold_b as JSON null rather than omitting it.
                if (preprocessorConfigs.TryGetValue(processorType, out var config))
                {
                    // Use the configuration to determine which thresholds to pass
                    if (!config.UseThresholdA && !config.UseThresholdB)
                    {
                        // Don't pass any thresholds
                        payload = new
                        {
                            module = GetModuleName(processorType),
                            input_images = new[] { imageBase64 },
                            processor_res = resolution,
                            task_id = new string[0],
                            abort = false
                        };
                    }
                    else
                    {
                        // Pass only the needed thresholds
                        payload = new
                        {
                            module = GetModuleName(processorType),
                            input_images = new[] { imageBase64 },
                            processor_res = resolution,
                            threshold_a = config.UseThresholdA ? threshA : (double?)null,
                            threshold_b = config.UseThresholdB ? threshB : (double?)null,
                            task_id = new string[0],
                            abort = false
                        };
                    }
                }
                else
                {
                    // Fallback for unknown processors - pass all thresholds
                    payload = new
                    {
                        module = GetModuleName(processorType),
                        input_images = new[] { imageBase64 },
                        processor_res = resolution,
                        threshold_a = threshA,
                        threshold_b = threshB,
                        task_id = new string[0],
                        abort = false
                    };
                }

                // Anonymous-object property names become the JSON keys, so module, input_images,
                // processor_res, threshold_a, threshold_b, task_id and abort are the exact field
                // names the endpoint receives.
                string jsonContent = JsonConvert.SerializeObject(payload);
                var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                // POST to the ControlNet detect route on the shared client; a non-success status
                // becomes an exception just below, carrying only the status code.
                var response = await client.PostAsync($"{API_BASE_URL}/controlnet/detect", content);

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"API request failed: {response.StatusCode}");
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                // The response may carry an images array, of which only the first entry is used,
                // or a single image field; anything else throws.
                var responseData = JsonConvert.DeserializeObject<JObject>(responseContent);
                var images = responseData?["images"] as JArray;

                string processedImageBase64;
                if (images != null && images.Count > 0)
                {
                    processedImageBase64 = images[0].ToString();
                }
                else if (responseData?["image"] != null)
                {
                    processedImageBase64 = responseData["image"].ToString();
                }
                else
                {
                    throw new Exception("No valid image data in response");
                }
                // Clean base64 string
                processedImageBase64 = processedImageBase64
                    .Trim('"')
                    .Replace("data:image/png;base64,", "")
                    // Fix common base64 URL issues
                    .Replace("-", "+")
                    .Replace("_", "/");

                // Add padding if needed
                int padNeeded = processedImageBase64.Length % 4;
                // Base64 length must be a multiple of 4. A 10-character string has remainder 2 and
                // gets two '=' appended; remainder 0 adds nothing.
                if (padNeeded > 0)
                {
                    processedImageBase64 += new string('=', 4 - padNeeded);
                }

                // Throws FormatException on text that is still not valid base64, which
                // ProcessImage rewraps with its prefix.
                byte[] processedImageBytes = Convert.FromBase64String(processedImageBase64);
                // Here imagePath is the intermediate file, so names look like
                // preprocessed_temp_rgb_canny_<ticks>.png rather than using the source image's
                // name.
                string outputFileName = $"preprocessed_{Path.GetFileNameWithoutExtension(imagePath)}_{processorType}_{DateTime.Now.Ticks}.png";
                // The intermediate lies inside the work folder, so GetTempFolder's substring match
                // returns that same folder instead of nesting a new one.
                string outputPath = Path.Combine(GetTempFolder(imagePath), outputFileName);

                // Decoding through Image rejects bytes that are not an image and re-saves the
                // result as PNG whatever format the endpoint returned.
                using (var memStream = new MemoryStream(processedImageBytes))
                using (var processedImage = Image.FromStream(memStream))
                {
                    processedImage.Save(outputPath, ImageFormat.Png);
                    return outputPath;
                }
            }
        }

        /// <summary>
        /// <para>Method for get module name</para>
        /// </summary>
        private string GetModuleName(string processorType)
        {
            // Remove "T2I CN_" prefix if present and convert to lowercase
            string moduleName = processorType.ToLower();
            // Seven is the length of "t2i cn_", and the " (" split drops a trailing label. For
            // example, "T2I CN_canny_invert (from white bg & black line)" becomes "canny_invert";
            // keys from GetProcessorTypeFromIndex pass through untouched.
            if (moduleName.StartsWith("t2i cn_")) moduleName = moduleName.Substring(7);

            // Remove any suffix in parentheses
            if (moduleName.Contains(" ("))
                moduleName = moduleName.Split(new[] { " (" }, StringSplitOptions.None)[0];

            // Map to actual ControlNet module names
            switch (moduleName)
            {
                // Every case and the default return the normalized name itself, so the module sent
                // equals the lowercase key after prefix and suffix removal.
                case "none": return "none";
                case "canny": return "canny";
                case "mlsd": return "mlsd";
                case "lineart_standard": return "lineart_standard";
                case "lineart_realistic": return "lineart_realistic";
                case "lineart_coarse": return "lineart_coarse";
                case "lineart_anime": return "lineart_anime";
                case "lineart_anime_denoise": return "lineart_anime_denoise";
                case "softedge_pidinet": return "softedge_pidinet";
                case "softedge_teed": return "softedge_teed";
                case "softedge_hed": return "softedge_hed";
                case "softedge_hedsafe": return "softedge_hedsafe";
                case "softedge_pidisafe": return "softedge_pidisafe";
                case "scribble_pidinet": return "scribble_pidinet";
                case "scribble_xdog": return "scribble_xdog";
                case "scribble_hed": return "scribble_hed";
                case "depth_midas": return "depth_midas";
                case "depth_zoe": return "depth_zoe";
                case "depth_leres": return "depth_leres";
                case "depth_leres++": return "depth_leres++";
                case "depth_anything": return "depth_anything";
                case "depth_hand_refiner": return "depth_hand_refiner";
                case "seg_ofade20k": return "seg_ofade20k";
                case "seg_ufade20k": return "seg_ufade20k";
                case "seg_ofcoco": return "seg_ofcoco";
                case "seg_anime_face": return "seg_anime_face";
                case "openpose": return "openpose";
                case "openpose_full": return "openpose_full";
                case "openpose_hand": return "openpose_hand";
                case "openpose_face": return "openpose_face";
                case "openpose_faceonly": return "openpose_faceonly";
                case "dw_openpose_full": return "dw_openpose_full";
                case "animal_openpose": return "animal_openpose";
                case "densepose": return "densepose";
                case "densepose_parula": return "densepose_parula";
                case "normal_bae": return "normal_bae";
                case "normal_midas": return "normal_midas";
                case "normal_dsine": return "normal_dsine";
                case "recolor_luminance": return "recolor_luminance";
                case "recolor_intensity": return "recolor_intensity";
                case "tile_resample": return "tile_resample";
                case "tile_colorfix": return "tile_colorfix";
                case "tile_colorfix+sharp": return "tile_colorfix+sharp";
                case "blur_gaussian": return "blur_gaussian";
                case "shuffle": return "shuffle";
                default: return moduleName; // Try using the name as-is
            }
        }

        /// <summary>
        /// <para>Method for get supported processors</para>
        /// </summary>
        private async Task<string> GetSupportedProcessors()
        {
            try
            {
                // Returns the response body whatever the status code; only thrown exceptions
                // become the error string, so success and failure are both plain text.
                var response = await client.GetAsync($"{API_BASE_URL}/controlnet/model_list");
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return $"Error getting processor list: {ex.Message}";
            }
        }
        #endregion Image Processing API

        #region Solve Instance
        /// <summary>
        /// async void: control returns to Grasshopper at the first await, and the rest of the run,
        /// including its output writes and error handling, continues later. Results therefore reach
        /// the canvas through fields and a scheduled re-solve.
        /// </summary>
        protected override async void SolveInstance(IGH_DataAccess DA)
        {
            // Reports a folder created by a previous run's continuation, once, on the first solve
            // after it.
            if (_tempFolderCreated)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Created ATk_TEMP folder at: {_lastCreatedTempPath}");
                _tempFolderCreated = false;
            }

            // Input parameters
            string imagePath = "";
            // Local defaults; each is overwritten by GetData when the matching input supplies a
            // value.
            int modeIndex = 0;
            int? maxPixels = null;
            int thresholdA = 128;
            int thresholdB = 128;
            bool run = false;

            // Get input parameters
            if (!DA.GetData(0, ref imagePath)) return;
            // A missing path or mode ends the solve without outputs, cleanup or state changes.
            if (!DA.GetData(1, ref modeIndex)) return;

            // Optional MaxPixels input
            int tempMaxPixels = 0;
            // GetData returns false when the optional MaxPx has no data, leaving maxPixels null so
            // the original size is used.
            if (DA.GetData(2, ref tempMaxPixels))
            {
                // Zero or negative sizes are rejected before any state is updated or thresholds
                // are published.
                if (tempMaxPixels <= 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "MaxPx must be greater than 0");
                    return;
                }
                maxPixels = tempMaxPixels;
            }

            // Thresholds and Run have registered defaults, so these reads normally succeed even
            // when unwired.
            if (!DA.GetData(3, ref thresholdA)) return;
            if (!DA.GetData(4, ref thresholdB)) return;
            if (!DA.GetData(5, ref run)) return;
            
            string processorType = GetProcessorTypeFromIndex(modeIndex);

            // Remap thresholds based on processor type
            var (remappedThreshA, remappedThreshB) = RemapThresholds(processorType, thresholdA, thresholdB);

            // Store remapped thresholds in global thresholds
            GalneTix.Utils.CN_GlobalThresholdSettings.ThresholdA = remappedThreshA;
            // Written on every solve before the Run check, so the remapped values are published
            // even when nothing is processed.
            GalneTix.Utils.CN_GlobalThresholdSettings.ThresholdB = remappedThreshB;

            // Check processor configuration
            if (preprocessorConfigs.TryGetValue(processorType, out var config))
            {
                // Keys without a config entry (none, scribble_invert, shuffle) add no remark; the
                // others add remarks on every solve, including cache-serving ones.
                if (!config.UseThresholdA && !config.UseThresholdB)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"This processor doesn't use any thresholds.");
                }
                else
                {
                    // When threshold A is used, inform the user
                    if (config.UseThresholdA)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Threshold A is used as '{config.ThresholdAName}' (range: {config.MinA} to {config.MaxA})");
                    }

                    // When threshold B is used, inform the user
                    if (config.UseThresholdB)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Threshold B is used as '{config.ThresholdBName}' (range: {config.MinB} to {config.MaxB})");
                    }
                }
            }

            // Check if parameters have changed
            bool paramsChanged = imagePath != lastImagePath ||
                                modeIndex != lastModeIndex ||
                                maxPixels != lastMaxPixels ||
                                thresholdA != lastThresholdA ||
                                thresholdB != lastThresholdB;

            // Update last values
            lastImagePath = imagePath;
            // Snapshot taken before the Run check and before processing, so the re-solve scheduled
            // by a finished run sees unchanged inputs and serves the cache. maxPixels is stored
            // while still null; the later assignment from the image size does not reach it.
            lastModeIndex = modeIndex;
            lastMaxPixels = maxPixels;
            lastThresholdA = thresholdA;
            lastThresholdB = thresholdB;

            // Check whether to run the component
            if (!run)
            {
                // Only the first solve after Run turns false clears the outputs and the work
                // folder; later false solves just return.
                if (lastRunState)
                {
                    // Removes ATk_TEMP together with the result it held, which is why the path
                    // output and the cache are cleared alongside.
                    CleanupTempFolder(imagePath);
                    lastOutputPath = null;
                    isProcessing = false;
                    DA.SetData(0, null);
                    DA.SetData(1, null);
                }
                lastRunState = false;
                return;
            }

            // Check whether another operation is in progress
            if (isProcessing)
            {
                // While a run is pending, each solve shows a waiting message and empty path; the
                // actual result comes from the re-solve that run schedules.
                DA.SetData(0, null);
                DA.SetData(1, "Processing image, please wait...");
                Message = "Processing...";
                // Redraws the component and the active canvas so the "Processing..." message
                // appears immediately.
                OnDisplayExpired(true);
                Instances.ActiveCanvas.Invalidate();
                return;
            }

            // The error of the last run, raised after its solve had ended, shows on the solve it
            // scheduled; the solve after that tries again.
            if (lastError != null)
            {
                // Returns before the cache check and before any request, so a failed run's message
                // shows for exactly one solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, lastError);
                DA.SetData(0, null);
                DA.SetData(1, $"Error: {lastError}");
                lastError = null;
                return;
            }

            // Reset state if parameters have changed
            if (paramsChanged)
            {
                // Any input change drops the cache even if the old file still exists; that file is
                // deleted by the cleanup before the next request.
                lastOutputPath = null;
                lastRunState = false;
            }

            // If the parameters have not changed and we have already processed the image,
            // we simply return the previous output path
            if (lastRunState && !string.IsNullOrEmpty(lastOutputPath) && File.Exists(lastOutputPath) && !paramsChanged)
            {
                // Takes the list label for the mode, drops "T2I CN_" and keeps the text before the
                // first space. For example, "T2I CN_canny_invert (from white bg & black line)"
                // gives "canny_invert"; the index must be within 0–48.
                string preprocessorName = preprocessorTypes[modeIndex]
                    .Replace("T2I CN_", "")
                    .Split(' ')[0];

                // Built from the same remapped values that were published to the global settings
                // above.
                string thresholdInfo = GetThresholdInfo(processorType, modeIndex, thresholdA, thresholdB, remappedThreshA, remappedThreshB);

                // The cached path is served as long as the file exists; a file deleted from disk
                // makes the solve fall through to a new run.
                DA.SetData(0, lastOutputPath);
                DA.SetData(1, $"{preprocessorName} - {thresholdInfo}");
                return;
            }

            try
            {
                // Set before the first await so solves triggered while the request is pending take
                // the waiting branch instead of starting a second request.
                isProcessing = true;
                Message = "Processing...";
                DA.SetData(0, null);
                DA.SetData(1, "Processing image, please wait...");
                OnDisplayExpired(true);
                Instances.ActiveCanvas.Invalidate();

                // First await: from here on the method runs after the solve that started it has
                // returned.
                if (!await CheckWebUIAvailable())
                {
                    throw new Exception("WebUI API not available");
                }

                // Store if the temporary folder existed before processing
                string tempPath = Path.Combine(Path.GetDirectoryName(imagePath), "ATk_TEMP");
                bool tempFolderExistedBefore = Directory.Exists(tempPath);

                // Clean up any existing output files
                CleanupTempFolder(imagePath);

                // Process the image
                string outputPath = await ProcessImage(imagePath, processorType, maxPixels, remappedThreshA, remappedThreshB);
                // The cache is filled only after ProcessImage succeeds. The cleanup just before it
                // has already deleted the previous result, so a failure leaves no stale output to
                // be served.
                lastOutputPath = outputPath;
                lastRunState = true;

                // Computes the largest dimension only for the remark, reopening the source image
                // from disk; lastMaxPixels keeps its null.
                if (!maxPixels.HasValue)
                {
                    using (var img = Image.FromFile(imagePath))
                    {
                        // Longest side of the original, e.g. 1920 for a 1920×1080 image.
                        maxPixels = Math.Max(img.Width, img.Height);
                    }
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Using max dimension from input image: {maxPixels}");
                }

                string preprocessorName = preprocessorTypes[modeIndex]
                    .Replace("T2I CN_", "")
                    .Split(' ')[0];

                // Get configuration-based threshold info
                string thresholdInfo = GetThresholdInfo(processorType, modeIndex, thresholdA, thresholdB, remappedThreshA, remappedThreshB);

                // The re-solve scheduled below delivers these same values through the cache
                // branch, since the inputs and the file are unchanged.
                DA.SetData(0, outputPath);
                DA.SetData(1, $"{preprocessorName} - {thresholdInfo}");

                // Schedule recalculation of downstream components
                this.OnPingDocument().ScheduleSolution(5, doc =>
                {
                    // Expiring this component runs SolveInstance again about 5 ms later. By then
                    // isProcessing has been reset in the finally block and the snapshot matches,
                    // so that solve returns lastOutputPath.
                    ExpireSolution(false);
                });

            }
            catch (Exception ex)
            {
                // Any failure clears the cache, so a later solve with Run still true tries again.
                lastOutputPath = null;
                lastRunState = false;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(0, null);
                DA.SetData(1, $"Error: {ex.Message}");
                // Stored for the scheduled re-solve, which shows it once and clears it.
                lastError = ex.Message;
                this.OnPingDocument().ScheduleSolution(5, doc =>
                {
                    ExpireSolution(false);
                });
            }
            finally
            {
                // Reset on success and failure alike, so the next solve is never stuck in the
                // waiting branch; BeforeSolveInstance clears Message again on each solve.
                isProcessing = false;
                Message = String.Empty;
            }
        }

        /// <summary>
        ///<para> Method for threshold information</para>
        /// </summary>
        private string GetThresholdInfo(string processorType, int modeIndex, int thresholdA, int thresholdB, double remappedThreshA, double remappedThreshB)
        {
            string configKey = processorType;
            if (processorType == "depth_leres++")
            {
                configKey = "depth_leres++"; // We've added this to the config
            }

            // Keys without a config entry, such as none, scribble_invert and shuffle, report no
            // thresholds even though their raw values were published.
            if (!preprocessorConfigs.TryGetValue(configKey, out var config))
            {
                return "No thresholds used";
            }

            if (!config.UseThresholdA && !config.UseThresholdB)
            {
                return "No thresholds used";
            }

            var thresholds = new List<string>();

            if (config.UseThresholdA)
            {
                // Special format for canny (0-255 integer)
                string formatA = configKey == "canny" ? "F0" : "F2";
               // canny shows whole numbers (F0), so 100.61 appears as 101; every other processor
               // shows two decimals, e.g. 1.01.
               thresholds.Add($"{config.ThresholdAName}: {remappedThreshA.ToString(formatA)}");
            }

            if (config.UseThresholdB)
            {
                // Special format for canny (0-255 integer)
                string formatB = configKey == "canny" ? "F0" : "F2";
                thresholds.Add($"{config.ThresholdBName}: {remappedThreshB.ToString(formatB)}");
            }

            // Slots joined by a comma: canny with inputs 100 and 200 gives "Low threshold: 101,
            // High threshold: 200".
            return string.Join(", ", thresholds);
        }
        #endregion

        /// <summary>
        /// Fires on any change of input wiring; acts only when autopopulate is on and the changed
        /// input is Type at index 1.
        /// </summary>
        private void TypeParamSourcesChanged(object sender, GH_ParamServerEventArgs e)
        {
            if (!_autoPopulateEnabled) return;
            if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 1)
            {
                // The sources are copied to a list before iterating them.
                List<IGH_Param> sources = e.Parameter.Sources.ToList();
                foreach (IGH_Param param in sources)
                {
                    if (param is Grasshopper.Kernel.Special.GH_ValueList)
                    {
                        Grasshopper.Kernel.Special.GH_ValueList selectionList = param as Grasshopper.Kernel.Special.GH_ValueList;
                        // Remembers the selected label so the same entry can be reselected after
                        // the rebuild; this reads the first selected item, so one must exist.
                        string previousItem = selectionList.SelectedItems[0].Name;
                        selectionList.ListItems.Clear();
                        // Falls back to the first entry when the old label is not among the
                        // rebuilt names.
                        int index = 0; // Index to select and store it

                        for (int i = 0; i < preprocessorTypes.Count; i++)
                        {
                            string text = Convert.ToString(i);
                            // Each item's value is its index as text, so the list feeds Type
                            // exactly the integer GetProcessorTypeFromIndex expects.
                            selectionList.ListItems.Add(new GH_ValueListItem(preprocessorTypes[i], text));
                            if (previousItem == preprocessorTypes[i])
                            {
                                index = i;
                            }
                        }
                        selectionList.SelectItem(index);
                        selectionList.ListMode = GH_ValueListMode.DropDown;
                        selectionList.NickName = "Preprocessor Type";
                        selectionList.ExpireSolution(false);
                    }
                }
            }
        }





        #region Component Settings
        /// <summary>
        /// <para>Method to add or modify input parameters</para>
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes the indices SolveInstance reads: 0 path, 1 type, 2 max
            // size, 3 and 4 thresholds, 5 run. TypeParamSourcesChanged also relies on Type being
            // index 1.
            pManager.AddTextParameter("Image Path", "ImgPath", "Path to input image", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Processor Type", "Type", "Type of processor to use.\nUse the list from \"Mode\" (T2I//I2I).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Max Pixel", "MaxPx", "Set the max pixel size.\nIf not provided, uses max dimension of input image", GH_ParamAccess.item);
            // Defaults of 128 land near the middle of each processor's range, e.g. 128.5 for
            // canny.
            pManager.AddIntegerParameter("Threshold A", "ThreshA", "Threshold A value (1-255)", GH_ParamAccess.item, 128);
            pManager.AddIntegerParameter("Threshold B", "ThreshB", "Threshold B value (1-255)", GH_ParamAccess.item, 128);
            // Defaults to false, so a newly placed component does nothing until Run is set.
            pManager.AddBooleanParameter("Run", "Run", "Run the processor", GH_ParamAccess.item, false);

            // Only MaxPx is optional; every other input must deliver data or the solve stops
            // early.
            pManager[2].Optional = true;

            // Fixed nicknames keep UpdateValueList's lookup of the input named "Type" valid.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        /// <summary>
        /// <para>Method to add or modify output parameters</para>
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 0 carries the result path and output 1 the status, error or Info text;
            // SolveInstance sets both together on each branch that writes output.
            pManager.AddTextParameter("Mask Path", "MskPath", "Path to processed image", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Processing information", GH_ParamAccess.item);
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].MutableNickName = false;
        }

        /// <summary>
        /// <para>Method for enable preview</para>
        /// </summary>
        public override bool IsPreviewCapable
        {
            get { return true; }
        }

        /// <summary>
        /// <para>Method to solve component after adding to document</para>
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            this.ExpireSolution(true);     // Make shure the internal states are updated

        }

        /// <summary>
        /// <para>Method to handle events before solve instance</para>
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Clears the status text before each solve; SolveInstance sets it again while a run is
            // pending.
            Message = string.Empty;
            MutableNickName = false;

        }
        #endregion



        #region Advanced Settings and Menu
        /// <summary>
        /// <para>Method to append custom context menu items</para>
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Disabled item that serves as a heading for the entries below.
            ToolStripMenuItem customItem2 = GH_DocumentObject.Menu_AppendItem(menu, "Preprocessor Type", null, GalneTix.Properties.Resources.controlnet_logo2_24);
            customItem2.Enabled = false;
            GH_DocumentObject.Menu_AppendItem(menu, "Autopopulate Preprocessor Types", (s, e) =>
            {
                // Turning it on repopulates connected value lists immediately through
                // UpdateValueList; turning it off leaves their items as they are.
                _autoPopulateEnabled = !_autoPopulateEnabled;
                if (_autoPopulateEnabled)
                {
                    UpdateValueList();
                }
                ExpireSolution(true);
            }, true, _autoPopulateEnabled);

            // Aggiungi separatore
            menu.Items.Add(new ToolStripSeparator());

            GH_DocumentObject.Menu_AppendItem(menu, "Use temporary folder", (s, e) =>
            {
                // Switches between ATk_TEMP and ATk_prcsMask for later runs. Files already written
                // stay where they are, and while the option is off CleanupTempFolder removes
                // nothing.
                _useTempFolder = !_useTempFolder;
                ExpireSolution(true);
            }, true, _useTempFolder);

            // Aggiungi separatore
            menu.Items.Add(new ToolStripSeparator());

            // Each info entry toggles its own public flag and starts a process for a documentation
            // page.
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, GalneTix.Properties.Resources.resprj_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About SD locally", Menu_B_DoClick, GalneTix.Properties.Resources.comps_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_D_DoClick, GalneTix.Properties.Resources.AboutComp_icon1_24);
        }

        /// <summary>
        /// <para>Method to open info link</para>
        /// </summary>
        public bool myMenu_info = false;
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment flips the flag and the if tests its new value, so the page opens on
            // the first, third and every other odd click.
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://toolkit-docs.example/blog/galnetix/");
            }
        }
        /// <summary>
        /// <para>Method to open project info link</para>
        /// </summary>
        public bool myMenu_A = false;
        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            // Same toggle as Menu_info_DoClick: the page opens only on odd-numbered clicks.
            if (myMenu_A = !myMenu_A)
            {
                Process.Start("https://toolkit-docs.example/blog/atoolkit-research-project/");
            }
        }

        /// <summary>
        /// <para>Method to open WEBUI info link</para>
        /// </summary>
        public bool myMenu_B = false;

        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            // Same toggle pattern; even-numbered clicks only reset the flag.
            if (myMenu_B = !myMenu_B)
            {
                Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally");
            }
        }

        /// <summary>
        /// <para>Method to open WEBUI info link</para>
        /// </summary>
        public bool myMenu_D = false;
        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            // Same toggle pattern as the other info entries.
            if (myMenu_D = !myMenu_D)
            {
                Process.Start("https://toolkit-docs.example/blog/ai-as-rendering-eng-sd-controlnet-locally#part1");
            }
        }

        /// <summary>
        /// <para>Method for Update ValueList</para>
        /// </summary>
        private void UpdateValueList()
        {
            // Called right after the menu turns autopopulate on, so this check only guards other
            // callers.
            if (!_autoPopulateEnabled) return;

            // Find the Type parameter
            var typeParam = Params.Input.FirstOrDefault(p => p.NickName == "Type");
            // Returns quietly when no input has the nickname Type.
            if (typeParam == null) return;

            // Find connected ValueList
            foreach (var source in typeParam.Sources)
            {
                if (source is Grasshopper.Kernel.Special.GH_ValueList valueList)
                {
                    // Clear and repopulate ValueList
                    valueList.ListItems.Clear();
                    // Unlike TypeParamSourcesChanged, this keeps no previous selection and leaves
                    // the list mode and nickname unchanged.
                    for (int i = 0; i < preprocessorTypes.Count; i++)
                    {
                        valueList.ListItems.Add(
                            new GH_ValueListItem(preprocessorTypes[i], i.ToString())
                        );
                    }

                    // Expiring with recompute re-solves the list and its downstream consumers at
                    // once.
                    valueList.ExpireSolution(true);
                }
            }
        }

        /// <summary>
        /// <para>Method for expose service on Grasshopper</para>
        /// </summary>
        public override GH_Exposure Exposure
        {
            get
            {
                // Tertiary places the component in the third group of its toolbar panel.
                return GH_Exposure.tertiary; }
        }

        /// <summary>
        /// Method of loading custom icon
        /// </summary>
         protected override System.Drawing.Bitmap Icon
        {
            get { return Resources.SetCNPreProc_icon2_24; }
        }

        /// <summary>
        /// <para>Component GUID</para>
        /// </summary>
        public override Guid ComponentGuid
        {
            // Grasshopper matches saved instances to this class by this GUID, so changing it would
            // stop existing documents from finding the component.
            get { return new Guid("{A5B7C890-1234-5678-90AB-CDEF01234567}"); }
        }
        #endregion
    }
}
