/*
 * Runs a Grasshopper component that sends a text edit instruction and one to three image files to
 * a Gemini image model, then saves the returned picture as a PNG in a chosen folder. SolveInstance
 * reads and checks the inputs, may add quality keywords to the prompt, and compares the request
 * with the last one started. Only a changed request starts the BackgroundWorker. The worker calls
 * the API client and writes its results into shared fields: output path, error text and edited
 * bitmap. Its progress and completion events expire the solution on the UI thread, so
 * SolveInstance runs again and reports from those fields. A context menu handles the key, preset,
 * enhancement toggle and viewers, and Write/Read persist the settings.
 */
using GalneTix.Utils.GeminiAPI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GalneTix.AIComps
{
    /// <summary>
    /// Nano Banana Image Editor - Edit and blend images using Google Gemini 2.5 Flash Image
    /// Supports conversational editing, multi-image fusion, and character consistency
    /// Auto-enhances prompts by default for photorealistic professional quality
    /// </summary>
    public class NanoBananaImageEditor : GH_Component
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public NanoBananaImageEditor()
            : base(
                "NanoBanana Image Editor",
                "LA_NanoBanana",
                COMPONENT_DESCRIPTION,
                "Zallenia",
                "3.AI")
        {
            // The worker never uses this client; each edit in DoWork creates and disposes its own.
            // This instance is released only by the finalizer.
            _apiClient = new GeminiApiClient();
            // The worker must exist before the first SolveInstance, which reads IsBusy on it
            // without a null check when Run is true.
            SetupBackgroundWorker();

            // Handle parameter source changes to auto-populate dropdowns
            this.Params.ParameterSourcesChanged += OnParameterSourcesChanged;
        }

        #region Background Worker Setup
        private void SetupBackgroundWorker()
        {
            // Disposes any earlier worker before a new one replaces it, so each instance has one
            // worker with one set of handlers.
            if (_backgroundWorker != null)
            {
                _backgroundWorker.Dispose();
            }

            // Cancellation support lets SolveInstance call CancelAsync when Run turns false, and
            // progress support lets DoWork push percentages back.
            _backgroundWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            // DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted both
            // expire the solution so results reach the outputs.
            _backgroundWorker.DoWork += BackgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }
        #endregion

        #region Parameter Sources Changed

        /// <summary>
        /// Handle when parameters are connected/disconnected to populate dropdowns
        /// </summary>
        private void OnParameterSourcesChanged(object sender, GH_ParamServerEventArgs e)
        {
            // When a parameter source changes (connects/disconnects)
            if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 5) // Model parameter
            {
                // Only value list sources are rewritten; a number slider or panel feeding the same
                // input is left alone.
                foreach (var source in e.Parameter.Sources)
                {
                    // Any items the user had in the list are cleared, so a value list wired here
                    // always ends up showing exactly the models from GeminiModels.
                    if (source is GH_ValueList valueList)
                    {
                        // Clear and repopulate with our models
                        valueList.ListItems.Clear();

                        // Each item's value is its list index as text, and SolveInstance reads it
                        // as an integer index into this same list. With the current two entries,
                        // the values are "0" and "1".
                        var models = GeminiModels.AvailableModels;
                        for (int i = 0; i < models.Count; i++)
                        {
                            var model = models[i];
                            string displayText = $"{model.DisplayName} [{model.Tier}]";
                            // Labels combine display name and tier, e.g. "Gemini 2.0 Flash Exp
                            // [Free]", with value "1".
                            valueList.ListItems.Add(new GH_ValueListItem(displayText, i.ToString()));
                        }

                        // Selecting the first item makes a freshly wired list default to index 0,
                        // which is also SolveInstance's fallback model.
                        valueList.SelectItem(0);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Model";

                        // Passing false marks the list as expired without asking for an immediate
                        // new solution from inside this event.
                        valueList.ExpireSolution(false);
                    }
                }
            }
            else if (e.ParameterSide == GH_ParameterSide.Input && e.ParameterIndex == 6) // Quality parameter
            {
                // Works like the model branch above, but fills the list with every QualityPreset
                // value in declaration order.
                foreach (var source in e.Parameter.Sources)
                {
                    if (source is GH_ValueList valueList)
                    {
                        // Clear and repopulate with quality presets
                        valueList.ListItems.Clear();

                        // Enum.GetValues returns the members in order of their underlying values,
                        // so the running index matches each preset's integer. For example,
                        // Cinematic gets "3".
                        var presets = Enum.GetValues(typeof(PhotorealisticEnhancer.QualityPreset));
                        int index = 0;
                        foreach (PhotorealisticEnhancer.QualityPreset preset in presets)
                        {
                            string description = PhotorealisticEnhancer.GetPresetDescription(preset);
                            string displayText = $"{preset} - {description}";
                            // Labels read like "ArchViz - Architectural visualization - Clean and
                            // professional"; only the index text is passed to the component.
                            valueList.ListItems.Add(new GH_ValueListItem(displayText, index.ToString()));
                            index++;
                        }

                        valueList.SelectItem(0);
                        valueList.ListMode = GH_ValueListMode.DropDown;
                        valueList.NickName = "Quality";

                        valueList.ExpireSolution(false);
                    }
                }
            }
        }

        #endregion

        #region Component Registration

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input order is fixed. OnParameterSourcesChanged tests indexes 5 and 6, and
            // SolveInstance reads by index 0–7, so inserting or reordering inputs means updating
            // both.
            pManager.AddTextParameter("API Key", "API", "Gemini API key (if not set, uses environment variable GEMINI_API_KEY)", GH_ParamAccess.item);
            pManager.AddTextParameter("Dir Path", "Dir", "Directory where to save the edited image", GH_ParamAccess.item);
            pManager.AddTextParameter("Prompt", "Pmt", "Edit instruction (e.g., 'Add glass facade', 'Change materials to concrete'). Will be auto-enhanced for photorealism.", GH_ParamAccess.item);
            // A list input. SolveInstance rejects more than three paths and any path that does not
            // exist on disk.
            pManager.AddTextParameter("Img Path", "Img", "Input image path(s) - accepts 1 to 3 images for blending", GH_ParamAccess.list);
            // Taken as text so both "16:9" and "1.77" arrive as strings, and
            // ConvertAspectRatioToString normalises either form.
            pManager.AddTextParameter("Aspect Ratio", "AR", "Output aspect ratio: can be string format ('1:1', '16:9', etc.) or numeric (1.77 for 16:9). Accepts: 1:1, 2:3, 3:2, 3:4, 4:3, 4:5, 5:4, 9:16, 16:9, 21:9", GH_ParamAccess.item, "1:1");
            pManager.AddIntegerParameter("AI Model", "Model", "Select AI model. Connect a 'Value List' component - it will auto-populate. Default: Gemini 2.5 Flash Image", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Quality", "Q", "Photorealistic quality preset. Connect a 'Value List' - auto-populates. Default: Professional", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Run", "Run", "Set to True to start editing", GH_ParamAccess.item, false);

            // Hide NickNames but mark parameters as optional
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                // Stops users from renaming the parameters' nicknames.
                pManager[i].MutableNickName = false;
            }
            // Indexes 1, 2, 3 and 7 stay required. Missing data on any of them makes SolveInstance
            // return early without setting outputs.
            pManager[0].Optional = true;  // API Key (uses env variable if not provided)
            pManager[4].Optional = true;  // Aspect Ratio (defaults to 1:1)
            pManager[5].Optional = true;  // Model (defaults to first model)
            pManager[6].Optional = true;  // Quality (defaults to Professional)
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 0 carries the saved file path once an edit has finished. While idle,
            // processing or failing it is empty, or it is the previous path after Run goes false.
            pManager.AddTextParameter("Output", "Out", "Path to the edited image", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Status", "Current operation status", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "Info", "Additional information and progress details", GH_ParamAccess.item);

            // Hide output NickNames
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                // Output nicknames are locked the same way as the inputs.
                pManager[i].MutableNickName = false;
            }
        }

        #endregion

        #region Workaround to hide Nickname while Component is running

        /// Workaround to avoid showing NickName
        protected override void BeforeSolveInstance()
        {
            // Re-locks the component's own nickname before every solve.
            base.BeforeSolveInstance();
            this.MutableNickName = false;
        }
        #endregion

        #region SolveInstance
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Input variables
            string apiKey = string.Empty;
            // Defaults here are overwritten by GetData; the required inputs below exit early if
            // they bring no data.
            string saveDir = string.Empty;
            string prompt = string.Empty;
            List<string> imagePaths = new List<string>();
            string aspectRatio = "1:1";
            int modelIndex = 0;
            int qualityPreset = 0;
            bool run = false;

            // Retrieve input data
            DA.GetData(0, ref apiKey);

            // Returning here leaves every output unset, and no runtime message is added for the
            // missing directory.
            if (!DA.GetData(1, ref saveDir)) return;

            if (!DA.GetData(2, ref prompt)) return;

            // An empty or unconnected image list ends the solve here, before the count check
            // further down can report it.
            if (!DA.GetDataList(3, imagePaths)) return;

            // Handle both numeric and string aspect ratio inputs
            string aspectRatioInput = "1:1";
            // Only an input that actually delivers data replaces the "1:1" default; its text is
            // then normalised.
            if (DA.GetData(4, ref aspectRatioInput))
            {
                aspectRatio = ConvertAspectRatioToString(aspectRatioInput);
            }

            // Indexes outside the model list fall back to 0. For example, a stale value list item
            // 5 with two models selects the first model.
            DA.GetData(5, ref modelIndex);
            if (modelIndex < 0 || modelIndex >= GeminiModels.AvailableModels.Count)
            {
                modelIndex = 0;
            }

            // Get selected model
            var selectedModelInfo = GeminiModels.AvailableModels[modelIndex];
            // The API identifier, not the display name, is stored. It takes part in change
            // detection and is what the worker sends.
            _selectedModel = selectedModelInfo.Name;

            // Only pass aspect ratio if model supports it
            string aspectRatioToUse = aspectRatio;
            // For models flagged without aspect ratio support, null is passed to the client. The
            // normalised ratio still goes into change detection.
            if (!selectedModelInfo.SupportsAspectRatio)
            {
                aspectRatioToUse = null;
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Note: {selectedModelInfo.DisplayName} does not support aspect ratio control");
            }

            // Get quality preset
            qualityPreset = (int)_selectedPreset;
            // The input has a default of 0, so it is read only when something is wired. Otherwise
            // the preset chosen from the context menu would always be replaced by Professional.
            if (Params.Input[6].SourceCount > 0) DA.GetData(6, ref qualityPreset);
            // Guards against out-of-range integers from a wired input or from a saved document.
            // EnhancePrompt's dictionary lookup needs a defined preset.
            if (qualityPreset < 0 || qualityPreset >= Enum.GetValues(typeof(PhotorealisticEnhancer.QualityPreset)).Length)
            {
                qualityPreset = 0;
            }
            // Writing back keeps the menu's check mark and the serialized preset in step with a
            // wired input.
            _selectedPreset = (PhotorealisticEnhancer.QualityPreset)qualityPreset;

            // Notify if billing is required
            _showBillingWarning = selectedModelInfo.RequiresBilling;
            // These remarks are added on every solve, before Run is read, so they show even while
            // idle.
            if (_showBillingWarning)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"⚠️ {selectedModelInfo.DisplayName} requires billing enabled.\n" +
                    $"Cost: {selectedModelInfo.CostInfo}");
            }
            else
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"✓ Using {selectedModelInfo.DisplayName} ({selectedModelInfo.Tier})");
            }

            // Run parameter - critical for controlling execution
            if (!DA.GetData(7, ref run)) return;

            // Check if run is false (resets to initial state)
            if (!run)
            {
                // Turning Run off asks a running worker to stop. DoWork only checks this after the
                // API call returns, so the request still completes and its result is discarded.
                if (_backgroundWorker != null && _backgroundWorker.IsBusy)
                {
                    _backgroundWorker.CancelAsync();
                }

                // Clearing _isProcessing right away lets a new edit start on the next Run=True.
                // The cancelled worker's completion handler later clears it again.
                _isProcessing = false;
                _errorMessage = string.Empty;
                _progressStatus = "Ready to edit";
                _progressPercentage = 0;

                string readyInfo = "Ready to edit. Set Run to True to start.";
                // The last path survives Run=False. Output 0 keeps offering the previous image and
                // the info text says so.
                if (!string.IsNullOrEmpty(_outputPath))
                {
                    readyInfo = "Last edited image available.\nReady for new edit.";
                }

                // The _last* snapshot is not cleared here. Turning Run back on with identical
                // inputs therefore shows the previous result instead of calling the API again.
                DA.SetData(0, _outputPath ?? string.Empty);
                DA.SetData(1, "Ready to edit");
                DA.SetData(2, readyInfo);
            }
            else
            {
                // Update API key if provided as input
                if (!string.IsNullOrEmpty(apiKey))
                {
                    // A key on the input wins and switches off environment mode. The key stays in
                    // use even if the input is later disconnected, until the menu turns
                    // environment mode back on.
                    _apiKey = apiKey;
                    _useApiKeyFromEnv = false;
                }
                else if (_useApiKeyFromEnv)
                {
                    // Re-reads GEMINI_API_KEY on every run in environment mode, so a variable
                    // changed in the process is picked up. With neither source set, the key stays
                    // whatever was last stored.
                    _apiKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY") ?? string.Empty;
                }

                // Validate inputs
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    // The remaining checks run only when Run is true. Each writes the same text to
                    // the runtime message and outputs and stops before anything is sent.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: Edit prompt cannot be empty");
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error: Edit prompt cannot be empty");
                    DA.SetData(2, "Error: Edit prompt cannot be empty");
                    return;
                }

                if (imagePaths == null || imagePaths.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: At least one input image is required");
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error: At least one input image is required");
                    DA.SetData(2, "Error: At least one input image is required");
                    return;
                }

                // More than three paths is rejected before any file is checked. For example, four
                // valid files still fail here.
                if (imagePaths.Count > 3)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: Maximum 3 input images allowed");
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error: Maximum 3 input images allowed");
                    DA.SetData(2, "Error: Maximum 3 input images allowed");
                    return;
                }

                // Checked after the key resolution above, so an empty input combined with an unset
                // environment variable lands here.
                if (string.IsNullOrWhiteSpace(_apiKey))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.");
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.");
                    DA.SetData(2, "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.");
                    return;
                }

                // The directory only has to be non-blank here; it is created by the worker just
                // before saving.
                if (string.IsNullOrWhiteSpace(saveDir))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error: Save directory not specified");
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error");
                    DA.SetData(2, "Save directory not specified");
                    return;
                }

                // Validate input images exist
                foreach (var imgPath in imagePaths)
                {
                    // Checks paths in list order and reports only the first missing file.
                    if (!File.Exists(imgPath))
                    {
                        string errorMsg = $"Image not found: {imgPath}";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMsg);
                        DA.SetData(0, string.Empty);
                        DA.SetData(1, "Error");
                        DA.SetData(2, errorMsg);
                        return;
                    }
                }

                // Apply photorealistic enhancement if enabled
                string originalPrompt = prompt;
                string enhancedPrompt = prompt;

                // With enhancement off, the raw prompt is sent unchanged and also shown by the
                // preview menu item.
                if (_autoEnhanceEnabled && !string.IsNullOrWhiteSpace(prompt))
                {
                    // For example, "Add glass facade" with Professional becomes the Professional
                    // prefix, then the prompt, then the shared camera/post-processing suffix.
                    enhancedPrompt = PhotorealisticEnhancer.EnhancePrompt(prompt, _selectedPreset);
                    _lastEnhancedPrompt = enhancedPrompt;

                    // Show user they can preview the enhanced prompt
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"✨ Quality: {_selectedPreset}\n" +
                        $"Original prompt: {originalPrompt}");
                }
                else
                {
                    _lastEnhancedPrompt = prompt;
                }

                // Check if inputs changed (use enhanced prompt for comparison)
                var inputsChanged = enhancedPrompt != _lastPrompt ||
                                   !imagePaths.SequenceEqual(_lastImagePaths) ||
                                   aspectRatio != _lastAspectRatio ||
                      _selectedModel != _lastModelName;

                // Process images if run is true and not already processing
                if (run && !_isProcessing && inputsChanged && !_backgroundWorker.IsBusy)
                {
                    // State is reset before starting so the solves triggered by progress report
                    // this run and not an older error.
                    _isProcessing = true;
                    _errorMessage = string.Empty;
                    _progressStatus = "Processing images...";
                    _progressPercentage = 0;

                    // Update last values (use enhanced prompt for caching)
                    _lastPrompt = enhancedPrompt;
                    _lastImagePaths = new List<string>(imagePaths);
                    _lastAspectRatio = aspectRatio;
                    _lastModelName = _selectedModel;

                    // Start background processing with model and enhanced prompt
                    var parameters = new EditParameters
                    {
                        Prompt = enhancedPrompt,
                        ImagePaths = imagePaths,
                        SaveDirectory = saveDir,
                        AspectRatio = aspectRatioToUse,
                        ApiKey = _apiKey,
                        ModelName = _selectedModel
                    };

                    // The parameters object is the worker's own copy of the request. A fresh image
                    // list is built on every solve, so later input changes do not alter a running
                    // edit.
                    _backgroundWorker.RunWorkerAsync(parameters);
                }

                // Handle errors
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _errorMessage);

                    // Enhanced error message for billing/quota issues
                    if (_errorMessage.Contains("429") ||
                        _errorMessage.Contains("quota") ||
                        _errorMessage.Contains("RESOURCE_EXHAUSTED") ||
                        _errorMessage.Contains("free_tier"))
                    {
                        string billingHelp = $"\n\n💡 BILLING REQUIRED:\n" +
                            $"All image editing models require billing enabled.\n" +
                            $"Enable at: https://aistudio.google.com/billing\n" +
                            $"Cost: {selectedModelInfo.CostInfo}";
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, billingHelp);
                    }

                    DA.SetData(0, string.Empty);
                    DA.SetData(1, "Error");
                    DA.SetData(2, _errorMessage);
                }
                // Provide status based on current state
                else if (_isProcessing)
                {
                    // Shown on each solve that a progress report triggers, so Info follows the
                    // worker's 10/30/80/100 steps.
                    string statusInfo = $"Processing with {selectedModelInfo.DisplayName}\n" +
                                       $"Quality: {_selectedPreset}\n" +
                                       $"Progress: {_progressPercentage}%\n" +
                                       $"Status: {_progressStatus}";

                    DA.SetData(0, string.Empty);
                    DA.SetData(1, _progressStatus);
                    DA.SetData(2, statusInfo);
                }
                else if (!string.IsNullOrEmpty(_outputPath))
                {
                    // Reached once the worker has cleared _isProcessing and stored a path with no
                    // error.
                    string resultInfo = $"✓ Image saved successfully!\n" +
                        $"Model: {selectedModelInfo.DisplayName}\n" +
                        $"Quality: {_selectedPreset}\n" +
                        $"Path: {_outputPath}";

                    DA.SetData(0, _outputPath);
                    DA.SetData(1, "Edit completed");
                    DA.SetData(2, resultInfo);
                }
                else
                {
                    // Default state - waiting for run or other conditions
                    DA.SetData(0, string.Empty);
                    // Reached with Run true when nothing is running and there is no stored result
                    // or error.
                    DA.SetData(1, "Ready to edit");
                    DA.SetData(2, "Ready to edit. Set Run to True to start.");
                }
            }
        }
        #endregion

        #region Background Worker Methods

        /// <summary>
        /// Background worker DoWork event - performs the actual processing
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The cast happens outside the try block, so only work after it has its failures
            // turned into _errorMessage.
            var parameters = (EditParameters)e.Argument;

            try
            {
                // Fixed milestones 10, 30, 80 and 100 frame the client's own progress reports,
                // which may fall in between.
                _backgroundWorker.ReportProgress(10, "Processing images...");

                // A client per edit, disposed when the edit ends, so the key and event handlers
                // live only for this request.
                using (var apiClient = new GeminiApiClient())
                {
                    apiClient.SetApiKey(parameters.ApiKey);

                    apiClient.ProgressChanged += (s, progressArgs) =>
                    {
                        // Client progress is forwarded only while no cancel is pending. Reports
                        // after Run went false are dropped.
                        if (_backgroundWorker.IsBusy && !_backgroundWorker.CancellationPending)
                        {
                            _backgroundWorker.ReportProgress(progressArgs.Percentage, progressArgs.Status);
                        }
                    };

                    apiClient.ErrorOccurred += (s, errorArgs) =>
                    {
                        // Runs on whatever thread the client raises it from. SolveInstance will
                        // then show it on the next solve, before any saved result.
                        _errorMessage = errorArgs.Message;
                    };

                    _backgroundWorker.ReportProgress(30, "Editing in progress...");

                    var editTask = apiClient.EditImageAsync(
                        parameters.ModelName,
                        parameters.Prompt,
                        parameters.ImagePaths,
                        parameters.AspectRatio);

                    // Blocks the worker's pool thread until the request finishes; the Grasshopper
                    // UI thread is not held while waiting.
                    var result = editTask.GetAwaiter().GetResult();

                    // A cancel requested during the call is honoured here, after the response
                    // arrives. No file is written in that case.
                    if (_backgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }

                    _backgroundWorker.ReportProgress(80, "Saving image...");

                    if (result.Success && result.Image != null)
                    {
                        // Creates any missing folders in the path and does nothing when the folder
                        // already exists.
                        Directory.CreateDirectory(parameters.SaveDirectory);

                        // Time stamp to the second, as year-month-day_hour-minute-second, so
                        // separate edits get separate file names.
                        string fileName = $"NanoBanana_Edit_{DateTime.Now:yyyyMMdd_HHmmss}.png";
                        string fullPath = Path.Combine(parameters.SaveDirectory, fileName);

                        result.Image.Save(fullPath, ImageFormat.Png);

                        // The bitmap is kept for the View Last Image viewer; the previous bitmap
                        // is simply replaced.
                        _editedImage = result.Image;
                        _outputPath = fullPath;

                        _backgroundWorker.ReportProgress(100, "Edit completed");
                        e.Result = fullPath;
                    }
                    else
                    {
                        // Failure is reported by setting the error and marking the run cancelled.
                        // RunWorkerCompleted then sets status "Edit cancelled", but SolveInstance
                        // shows the error first.
                        _errorMessage = result.ErrorMessage ?? "Unknown error during image editing";
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, file and save exceptions all end here, with the message prefixed by
                // "Error: ".
                _errorMessage = $"Error: {ex.Message}";
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Background worker ProgressChanged event - updates progress
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Stores the latest step so the solve it triggers can print percentage and status.
            _progressPercentage = e.ProgressPercentage;
            _progressStatus = e.UserState?.ToString() ?? "Processing images...";

            // Expiring is marshalled to Rhino's UI thread because Grasshopper solutions must be
            // scheduled there; each report causes one SolveInstance pass.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                ExpireSolution(true);
            }));
        }

        /// <summary>
        /// Background worker RunWorkerCompleted event - handles completion
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cleared for every outcome, so the next solve either shows an error, shows the saved
            // path, or waits.
            _isProcessing = false;

            // Exceptions inside DoWork are caught and turned into cancellation, so failures arrive
            // through this branch and not through e.Error.
            if (e.Cancelled)
            {
                _progressStatus = "Edit cancelled";
            }
            else if (e.Error != null)
            {
                _errorMessage = e.Error.Message;
                _progressStatus = "Error";
            }
            else
            {
                _progressStatus = "Edit completed";
            }

            // This final expiry makes SolveInstance publish the saved path or the error to the
            // outputs.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                ExpireSolution(true);
            }));
        }
        #endregion

        #region Context Menu

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Keeps Grasshopper's standard menu items before the custom ones.
            base.AppendAdditionalComponentMenuItems(menu);

            // Nano Banana Settings Section
            GH_DocumentObject.Menu_AppendItem(menu, "Nano Banana Settings", null, Properties.Resources.NanoBanGen_icon1_24);
            // The item just appended is disabled so it reads as a section header rather than a
            // command.
            menu.Items[menu.Items.Count - 1].Enabled = false; // Makes it a section header

            // Available models display
            var modelsMenu = new ToolStripMenuItem("Available Models");
            // Lists each model with its cost as disabled items, for information only; choosing a
            // model happens through the Model input.
            foreach (var model in GeminiModels.AvailableModels)
            {
                string modelDisplay = $"{model.DisplayName} - {model.CostInfo}";
                var modelItem = new ToolStripMenuItem(modelDisplay);
                modelItem.ToolTipText = $"{model.Description}\nTier: {model.Tier}";
                modelItem.Enabled = false;
                modelsMenu.DropDownItems.Add(modelItem);
            }
            menu.Items.Add(modelsMenu);

            // Quality preset menu
            var qualityMenu = new ToolStripMenuItem("Photorealistic Enhancement");

            // Add Auto-Enhancement toggle
            GH_DocumentObject.Menu_AppendItem(qualityMenu.DropDown, "Enable Auto-Enhancement", ToggleAutoEnhancement, true, _autoEnhanceEnabled);
            // The toggle above shows its state with a check mark taken from _autoEnhanceEnabled
            // when the menu is built.
            qualityMenu.DropDownItems.Add(new ToolStripSeparator());

            // Add quality preset options
            foreach (PhotorealisticEnhancer.QualityPreset preset in Enum.GetValues(typeof(PhotorealisticEnhancer.QualityPreset)))
            {
                var presetItem = new ToolStripMenuItem($"{preset}");
                presetItem.ToolTipText = PhotorealisticEnhancer.GetPresetDescription(preset);
                // The check mark reflects the stored preset. When the Quality input is wired,
                // SolveInstance overwrites this choice from the input on the next solve.
                presetItem.Checked = (_selectedPreset == preset);
                // Copied into a local inside the loop so each click handler keeps its own preset
                // value.
                int presetValue = (int)preset;
                presetItem.Click += (s, args) =>
                {
                    _selectedPreset = (PhotorealisticEnhancer.QualityPreset)presetValue;
                    ExpireSolution(true);
                };
                qualityMenu.DropDownItems.Add(presetItem);
            }
            menu.Items.Add(qualityMenu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Google AI Settings Section
            GH_DocumentObject.Menu_AppendItem(menu, "Google AI Settings", null, Properties.Resources.GeminiGen_icon1_24);
            menu.Items[menu.Items.Count - 1].Enabled = false; // Makes it a section header

            // API Key management
            GH_DocumentObject.Menu_AppendItem(menu, "Set API Key", SetApiKeyClicked);
            // Checked while the key comes from GEMINI_API_KEY; clicking it flips that mode.
            GH_DocumentObject.Menu_AppendItem(menu, "Use Environment Variable", UseEnvKeyClicked, true, _useApiKeyFromEnv);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // API Usage and billing
            GH_DocumentObject.Menu_AppendItem(menu, "Check Usage", CheckUsageClicked);
            GH_DocumentObject.Menu_AppendItem(menu, "Check Rate Limits", CheckRateLimitsClicked);
            GH_DocumentObject.Menu_AppendItem(menu, "Open Billing Dashboard", CheckBillingClicked);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Additional actions
            GH_DocumentObject.Menu_AppendItem(menu, "Open Save Directory", OpenSaveDirectoryClicked, !string.IsNullOrEmpty(_outputPath));
            GH_DocumentObject.Menu_AppendItem(menu, "View Last Image", ViewLastImageClicked, _editedImage != null);
            GH_DocumentObject.Menu_AppendItem(menu, "View Enhanced Prompt", ViewEnhancedPromptClicked, !string.IsNullOrEmpty(_lastEnhancedPrompt));

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // About
            GH_DocumentObject.Menu_AppendItem(menu, "About Image Editing", AboutClicked);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // Zallenia Links
            GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            GH_DocumentObject.Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Properties.Resources.resprj_logo1_24);
            GH_DocumentObject.Menu_AppendItem(menu, "About this component", Menu_B_DoClick, Properties.Resources.AboutComp_icon1_24);
        }

        private void SetApiKeyClicked(object sender, EventArgs e)
        {
            // A modal dialog built in code; using disposes the form and its controls once
            // ShowDialog returns.
            using (var form = new Form())
            {
                form.Text = "Set Gemini API Key";
                form.Size = new Size(450, 180);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                var label = new Label
                {
                    Text = "Enter your Gemini API Key:",
                    Location = new Point(10, 10),
                    Size = new Size(420, 20)
                };

                // Starts with the current key, masked; the Show button toggles the masking.
                var textBox = new TextBox
                {
                    Location = new Point(10, 35),
                    Size = new Size(420, 25),
                    Text = _apiKey,
                    UseSystemPasswordChar = true
                };

                var showButton = new Button
                {
                    Text = "Show",
                    Location = new Point(10, 65),
                    Size = new Size(80, 30)
                };

                var okButton = new Button
                {
                    Text = "OK",
                    Location = new Point(260, 105),
                    Size = new Size(80, 30),
                    DialogResult = DialogResult.OK
                };

                var cancelButton = new Button
                {
                    Text = "Cancel",
                    Location = new Point(350, 105),
                    Size = new Size(80, 30),
                    DialogResult = DialogResult.Cancel
                };

                showButton.Click += (s, args) =>
                {
                    // Flips masking and relabels the button so it always names the next action.
                    textBox.UseSystemPasswordChar = !textBox.UseSystemPasswordChar;
                    showButton.Text = textBox.UseSystemPasswordChar ? "Show" : "Hide";
                };

                // Only OK stores the typed text. This turns environment mode off and re-solves
                // with the new key, even when the text is blank.
                okButton.Click += (s, args) =>
                {
                    _apiKey = textBox.Text;
                    _useApiKeyFromEnv = false;
                    ExpireSolution(true);
                    form.Close();
                };

                // Cancel closes without changing the stored key.
                cancelButton.Click += (s, args) => form.Close();

                form.Controls.Add(label);
                form.Controls.Add(textBox);
                form.Controls.Add(showButton);
                form.Controls.Add(okButton);
                form.Controls.Add(cancelButton);

                form.ShowDialog();
            }
        }

        private void UseEnvKeyClicked(object sender, EventArgs e)
        {
            // Switching on reads the variable at once; switching off keeps the current key as a
            // manual one.
            _useApiKeyFromEnv = !_useApiKeyFromEnv;
            if (_useApiKeyFromEnv)
            {
                _apiKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY") ?? string.Empty;
            }
            ExpireSolution(true);
        }

        private void OpenSaveDirectoryClicked(object sender, EventArgs e)
        {
            // Opens the folder of the last saved image, and only if that folder still exists.
            if (!string.IsNullOrEmpty(_outputPath))
            {
                string directory = System.IO.Path.GetDirectoryName(_outputPath);
                if (System.IO.Directory.Exists(directory))
                {
                    // Launches Windows Explorer on the folder.
                    Process.Start("explorer.exe", directory);
                }
            }
        }

        private void CheckBillingClicked(object sender, EventArgs e)
        {
            // Opens the billing page in the default browser through the shell.
            Process.Start("https://aistudio.google.com/usage?tab=billing");
        }

        private void CheckRateLimitsClicked(object sender, EventArgs e)
        {
            // Opens the rate-limit page in the default browser.
            Process.Start("https://ai.dev/usage?tab=rate-limit");
        }

        private void CheckUsageClicked(object sender, EventArgs e)
        {
            // Opens the usage page in the default browser.
            Process.Start("https://ai.dev/usage");
        }

        private void ViewLastImageClicked(object sender, EventArgs e)
        {
            // Shows the bitmap kept from the last successful edit, scaled to fit the window.
            if (_editedImage != null)
            {
                using (var form = new Form())
                {
                    form.Text = "Last Edited Image";
                    form.Size = new Size(800, 600);
                    form.StartPosition = FormStartPosition.CenterScreen;

                    // The picture box displays the same bitmap object the component holds, not a
                    // copy.
                    var pictureBox = new PictureBox
                    {
                        Image = _editedImage,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Dock = DockStyle.Fill
                    };

                    form.Controls.Add(pictureBox);
                    form.ShowDialog();
                }
            }
        }

        private void ViewEnhancedPromptClicked(object sender, EventArgs e)
        {
            // Shows the full text last built by SolveInstance: the enhanced prompt, or the raw
            // prompt when enhancement is off.
            if (!string.IsNullOrEmpty(_lastEnhancedPrompt))
            {
                using (var form = new Form())
                {
                    form.Text = "Enhanced Prompt Preview";
                    form.Size = new Size(600, 400);
                    form.StartPosition = FormStartPosition.CenterScreen;

                    // Read-only and monospaced, so the prefix and suffix can be read and copied
                    // but not changed.
                    var textBox = new TextBox
                    {
                        Multiline = true,
                        Dock = DockStyle.Fill,
                        Text = _lastEnhancedPrompt,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Vertical,
                        Font = new Font("Consolas", 9)
                    };

                    form.Controls.Add(textBox);
                    form.ShowDialog();
                }
            }
        }

        private void ToggleAutoEnhancement(object sender, EventArgs e)
        {
            // Flipping this changes the enhanced prompt, so on the next run the change check
            // counts it as new input.
            _autoEnhanceEnabled = !_autoEnhanceEnabled;
            string status = _autoEnhanceEnabled ? "enabled" : "disabled";

            MessageBox.Show(
                $"Photorealistic auto-enhancement is now {status}.\n\n" +
                "When enabled, your prompts are automatically enhanced " +
                "with professional photography keywords for maximum quality.",
                "Enhancement Settings",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Re-solves so the new setting applies at once.
            ExpireSolution(true);
        }

        private void AboutClicked(object sender, EventArgs e)
        {
            // Fixed help text shown as is; it is not built from GeminiModels or the preset table.
            string info = @"🍌 Nano Banana Image Editor

Powered by Google Gemini Image Models

✨ NEW: Auto-enhancement for photorealistic quality!

⚠️ IMPORTANT: Image editing models require billing

Available Models:
• Gemini 2.5 Flash Image - Best quality (~$0.039/image)
• Imagen 3.0 - Google's image generator
• Gemini 2.5 Flash Vision - Text+vision (free)
• Gemini 2.0 Flash Exp - Experimental (free)

Quality Presets:
• Professional - Architectural Digest style
• Photorealistic - Natural & realistic
• ArchViz - Clean professional visualization
• Cinematic - Dramatic artistic style
• Editorial - Magazine cover quality

Features:
• Auto-enhanced prompts for photorealism
• Multi-image fusion (up to 3 images)
• Character consistency
• Aspect ratio control

Setup:
1. Get API key: https://aistudio.google.com/apikey
2. Enable billing: https://aistudio.google.com/billing
3. Select quality preset and edit!

Documentation:
https://ai.google.dev/gemini-api/docs";

            MessageBox.Show(info, "About Nano Banana", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            // The assignment flips the flag on every click, and the page opens only when the flag
            // turns true. Starting from false, that is the first click, the third and so on.
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://devblog.example/blog/plugin-overview/");
            }
        }

        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            // Same alternating flag pattern as above, for the project page.
            if (myMenu_A = !myMenu_A)
            {
                Process.Start("https://devblog.example/blog/research-project/");
            }
        }

        private void Menu_B_DoClick(object sender, EventArgs e)
        {
            // Same alternating flag pattern, for the component page.
            if (myMenu_B = !myMenu_B)
            {
                Process.Start("https://links.example/plugin-update");
            }
        }

        /// <summary>
        /// Converts an aspect ratio input (either string or numeric) to a standardized string format
        /// </summary>
        /// <param name="input">The input aspect ratio - can be a string like "16:9" or a numeric value like 1.777</param>
        /// <returns>A standardized aspect ratio string</returns>
        private string ConvertAspectRatioToString(string input)
        {
            // Check if it's a valid string format first
            if (input.Contains(":"))
            {
                // Validate it's one of our supported formats
                if (IsValidAspectRatioFormat(input))
                {
                    // Accepted only when it matches one of the ten supported strings exactly. Any
                    // other colon form, such as "16:10", falls to "1:1".
                    return input;
                }
                else
                {
                    // If it's not one of our standard formats, default to 1:1
                    return "1:1";
                }
            }
            else
            {
                // Try to parse as a numeric value
                if (double.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double numericRatio))
                {
                    // Define our standard ratios with their numeric equivalents
                    var ratioMap = new Dictionary<string, double>()
                    {
                        {"1:1", 1.0},
                        {"2:3", 2.0/3.0},      // 0.666...
                        {"3:2", 3.0/2.0},      // 1.5
                        {"3:4", 3.0/4.0},      // 0.75
                        {"4:3", 4.0/3.0},      // 1.333...
                        {"4:5", 4.0/5.0},      // 0.8
                        {"5:4", 5.0/4.0},      // 1.25
                        {"9:16", 9.0/16.0},    // 0.5625
                        {"16:9", 16.0/9.0},    // 1.777...
                        {"21:9", 21.0/9.0}     // 2.333...
                    };

                    // The checks below take the first ratio within 0.05, not the closest. For
                    // example, 0.78 returns "3:4", since it is 0.03 from 0.75, even though 4:5 is
                    // only 0.02 away.
                    const double tolerance = 0.05; // Small tolerance for floating point comparison

                    // Return a common ratio based on the range
                    if (Math.Abs(numericRatio - 1.0) < tolerance) return "1:1";
                    // Each test also compares against a two-decimal value such as 0.67, so rounded
                    // inputs typed by users still match.
                    if (Math.Abs(numericRatio - 0.67) < tolerance || Math.Abs(numericRatio - (2.0 / 3.0)) < tolerance) return "2:3";
                    if (Math.Abs(numericRatio - 1.5) < tolerance || Math.Abs(numericRatio - (3.0 / 2.0)) < tolerance) return "3:2";
                    if (Math.Abs(numericRatio - 0.75) < tolerance || Math.Abs(numericRatio - (3.0 / 4.0)) < tolerance) return "3:4";
                    if (Math.Abs(numericRatio - 1.33) < tolerance || Math.Abs(numericRatio - (4.0 / 3.0)) < tolerance) return "4:3";
                    if (Math.Abs(numericRatio - 0.8) < tolerance || Math.Abs(numericRatio - (4.0 / 5.0)) < tolerance) return "4:5";
                    if (Math.Abs(numericRatio - 1.25) < tolerance || Math.Abs(numericRatio - (5.0 / 4.0)) < tolerance) return "5:4";
                    if (Math.Abs(numericRatio - 0.56) < tolerance || Math.Abs(numericRatio - (9.0 / 16.0)) < tolerance) return "9:16";
                    // For example, 1.77 and 1.78 both fall within 0.05 of 1.777 and return "16:9".
                    if (Math.Abs(numericRatio - 1.77) < tolerance || Math.Abs(numericRatio - (16.0 / 9.0)) < tolerance) return "16:9";
                    if (Math.Abs(numericRatio - 2.33) < tolerance || Math.Abs(numericRatio - (21.0 / 9.0)) < tolerance) return "21:9";

                    // Fallback to the closest ratio
                    string bestMatch = "1:1";
                    double smallestDifference = Double.MaxValue;
                    foreach (var kvp in ratioMap)
                    {
                        double difference = Math.Abs(kvp.Value - numericRatio);
                        // The strict less-than keeps the first entry on a tie.
                        if (difference < smallestDifference)
                        {
                            smallestDifference = difference;
                            bestMatch = kvp.Key;
                        }
                    }
                    // Text that parses as neither a colon form nor a number returns the default
                    // "1:1" below.
                    return bestMatch;
                }
                else
                {
                    // If parsing fails, return default
                    return "1:1";
                }
            }
        }

        /// <summary>
        /// Checks if the string is one of the supported aspect ratio formats
        /// </summary>
        /// <param name="ar">Input string</param>
        /// <returns>True if it's a valid format</returns>
        private bool IsValidAspectRatioFormat(string ar)
        {
            // The same ten ratios as the numeric map above; both lists must be edited together to
            // add a ratio.
            string[] validFormats = { "1:1", "2:3", "3:2", "3:4", "4:3", "4:5", "5:4", "9:16", "16:9", "21:9" };
            return Array.Exists(validFormats, format => format.Equals(ar, StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        #region Component Properties
        /// <summary>
        /// Places the component in the secondary group of its tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The same resource used for the menu's section header.
        /// </summary>
        protected override Bitmap Icon => Properties.Resources.NanoBanGen_icon1_24;

        /// <summary>
        /// Grasshopper uses this GUID to find the component when reading saved documents, so
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b2c3d4e5-f6a7-8901-b2c3-d4e5f6a78902");

        #region Serialization

        /// <summary>
        /// Serialization - Save component settings to Grasshopper document
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Save the API key setting; the key itself stays out of the shared document
            writer.SetBoolean("UseEnvKey", _useApiKeyFromEnv);

            // Save aspect ratio
            writer.SetString("LastAspectRatio", _lastAspectRatio);

            // Save selected model
            writer.SetString("SelectedModel", _selectedModel);

            // Save quality preset
            writer.SetInt32("QualityPreset", (int)_selectedPreset);
            // Stored as flags and an integer; Read restores them by the same keys.
            writer.SetBoolean("AutoEnhance", _autoEnhanceEnabled);

            // The base call writes the standard component data, such as parameters and position.
            return base.Write(writer);

        }

        /// <summary>
        /// Deserialization - Load component settings from Grasshopper document
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Load API key settings
            if (reader.ItemExists("ApiKey"))
                _apiKey = reader.GetString("ApiKey");

            // Each key is read only if present, so documents saved without it keep the field's
            // default.
            if (reader.ItemExists("UseEnvKey"))
                _useApiKeyFromEnv = reader.GetBoolean("UseEnvKey");

            // Load aspect ratio
            if (reader.ItemExists("LastAspectRatio"))
                _lastAspectRatio = reader.GetString("LastAspectRatio");

            // Load selected model
            if (reader.ItemExists("SelectedModel"))
                _selectedModel = reader.GetString("SelectedModel");

            // Load quality preset
            if (reader.ItemExists("QualityPreset"))
                _selectedPreset = (PhotorealisticEnhancer.QualityPreset)reader.GetInt32("QualityPreset");

            // Restoring the preset integer does no range check. SolveInstance resets out-of-range
            // values to 0 before use.
            if (reader.ItemExists("AutoEnhance"))
                _autoEnhanceEnabled = reader.GetBoolean("AutoEnhance");

            // The base call restores the standard data after the custom fields.
            return base.Read(reader);

        }
        #endregion

        #region Disposal pattern

        /// <summary>
        /// Destructor - Ensures cleanup of worker, client and image
        /// </summary>
        ~NanoBananaImageEditor()
        {
            // Dispose BackgroundWorker if it's still active
            if (_backgroundWorker != null)
            {
                // Exceptions are swallowed because a finalizer must not throw.
                try
                {
                    _backgroundWorker.Dispose();
                }
                catch
                {
                    // Ignore errors during finalization
                }
                // Nulling the field means a repeat pass skips the disposal.
                _backgroundWorker = null;
            }

            // Dispose API client
            if (_apiClient != null)
            {
                try
                {
                    // Releases the constructor-created client, which no edit uses.
                    _apiClient.Dispose();
                }
                catch
                {
                    // Ignore errors during finalization
                }
                _apiClient = null;
            }

            // Dispose image if present
            if (_editedImage != null)
            {
                try
                {
                    // Releases the bitmap kept for the viewer.
                    _editedImage.Dispose();
                }
                catch
                {
                    // Ignore errors during finalization
                }
                _editedImage = null;
            }
        }
        #endregion
        #endregion

        #region Classes and Constants
        /// <summary>
        /// Centralized constants for component
        /// </summary>
        private const string COMPONENT_NAME = "NanoBanana Image Editor";
        /// <summary>
        /// Only COMPONENT_DESCRIPTION is referenced in the code shown; the constructor passes
        /// literal strings for name, nickname, category and subcategory.
        /// </summary>
        private const string COMPONENT_NICKNAME = "LA_NanoBanana";
        private const string COMPONENT_CATEGORY = "Zallenia";
        private const string COMPONENT_SUBCATEGORY = "3.AI";
        /// <summary>
        /// Being const, it can be used in the constructor's base call before the instance exists.
        /// </summary>
        private const string COMPONENT_DESCRIPTION = "Edit and blend images using Google Gemini 2.5 Flash Image (Nano Banana).\n" +
                "Supports: conversational editing, multi-image fusion, character consistency.\n" +
                "Auto-enhances prompts for photorealistic professional quality.\n" +
                "Right-click for API key setup.\n" +
                "by Jane Developer";

        /// <summary>
        /// User-facing message constants
        /// </summary>
        private class Messages
        {
            /// <summary>
            /// These strings match the literals written directly in SolveInstance and the worker;
            /// the code shown does not reference them.
            /// </summary>
            public const string Ready = "Ready to edit";
            public const string Processing = "Processing images...";
            public const string Editing = "Editing in progress...";
            public const string Completed = "Edit completed";
            public const string Cancelled = "Edit cancelled";
            public const string Error = "Error";
            public const string ErrorNoPrompt = "Error: Edit prompt cannot be empty";
            public const string ErrorNoImages = "Error: At least one input image is required";
            public const string ErrorNoApiKey = "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.";
            public const string ErrorTooManyImages = "Error: Maximum 3 input images allowed";
        }

        /// <summary>
        /// Photorealistic quality enhancement helper
        /// Adds professional photography keywords for maximum quality output
        /// </summary>
        private static class PhotorealisticEnhancer
        {
            /// <summary>
            /// Quality preset level
            /// </summary>
            public enum QualityPreset
            {
                /// <summary>
                /// Declaration order sets the integers 0–4. The Quality value list, the serialized
                /// "QualityPreset" value and the range check all depend on it, so reordering
                /// changes what saved documents and wired lists select.
                /// </summary>
                Professional,    // Highest quality - for architectural visualization
                Photorealistic,  // High realism - natural lighting and materials
                ArchViz,         // Architectural visualization - clean and professional
                Cinematic,       // Cinematic style - dramatic and artistic
                Editorial        // Editorial quality - magazine cover style
            }

            /// <summary>
            /// Comprehensive quality prefixes for different styles
            /// These keywords dramatically improve photorealistic output
            /// </summary>
            private static readonly Dictionary<QualityPreset, string> PresetPrefixes = new Dictionary<QualityPreset, string>
            {
                // Professional - Best for architectural digest style
                [QualityPreset.Professional] =
                    "Ultra-high quality professional architectural photography, " +
                    "photorealistic rendering, 8K resolution, sharp focus, " +
                    "perfect lighting, professional color grading, " +
                    "architectural digest quality, hyperdetailed materials and textures, ",

                // Photorealistic - Natural and realistic
                [QualityPreset.Photorealistic] =
                    "Photorealistic, extremely detailed, professional photography, " +
                    "realistic materials, accurate lighting, high-end architectural visualization, " +
                    "perfect composition, crisp details, ",

                // ArchViz - Clean professional visualization
                [QualityPreset.ArchViz] =
                    "Professional architectural visualization, high-end rendering, " +
                    "realistic materials and lighting, magazine quality, " +
                    "detailed textures, accurate colors, sharp and clean, ",

                // Cinematic - Dramatic artistic style
                [QualityPreset.Cinematic] =
                    "Cinematic architectural photography, dramatic lighting, " +
                    "professional color grading, film-quality rendering, " +
                    "perfect composition, high-end visual effects quality, ",

                // Editorial - Magazine cover quality
                [QualityPreset.Editorial] =
                    "Editorial architectural photography, magazine cover quality, " +
                    "professional studio lighting, perfect color balance, " +
                    "luxury real estate photography style, ultra-sharp details, "
            };

            /// <summary>
            /// Universal quality suffix that works for all presets
            /// Adds camera settings and post-processing quality keywords
            /// </summary>
            private static readonly string QualitySuffix =
                " | Professional camera settings: f/8 aperture, natural daylight, perfect white balance " +
                "| Post-processing: color correction, sharpening, professional retouching " +
                "| Avoid: cartoonish, 3D render look, artificial, low quality, blurry, unrealistic lighting, oversaturated colors";

            /// <summary>
            /// Enhances prompt with photorealistic quality keywords
            /// </summary>
            /// <param name="userPrompt">Original user prompt</param>
            /// <param name="preset">Quality preset level</param>
            /// <param name="addSuffix">Whether to add camera settings suffix</param>
            /// <returns>Enhanced prompt with quality keywords</returns>
            public static string EnhancePrompt(string userPrompt, QualityPreset preset, bool addSuffix = true)
            {
                // Blank prompts return an empty string with no prefix or suffix. SolveInstance
                // only calls this with a non-blank prompt.
                if (string.IsNullOrWhiteSpace(userPrompt))
                    return string.Empty;

                // The indexer throws for a preset with no entry, so callers must pass a defined
                // value.
                string prefix = PresetPrefixes[preset];
                // Each prefix ends with ", ", so the user text follows directly.
                string enhanced = prefix + userPrompt;

                if (addSuffix)
                {
                    // The suffix begins with " | ", separating the camera and post-processing
                    // terms from the user text.
                    enhanced += QualitySuffix;
                }

                return enhanced;
            }

            /// <summary>
            /// Gets the description for a quality preset
            /// </summary>
            public static string GetPresetDescription(QualityPreset preset)
            {
                // Gives the short text used in value list labels and menu tooltips; undefined
                // values get "Unknown preset".
                switch (preset)
                {
                    case QualityPreset.Professional:
                        return "Maximum quality - Architectural Digest style";
                    case QualityPreset.Photorealistic:
                        return "High photorealism - Natural and realistic";
                    case QualityPreset.ArchViz:
                        return "Architectural visualization - Clean and professional";
                    case QualityPreset.Cinematic:
                        return "Cinematic style - Dramatic and artistic";
                    case QualityPreset.Editorial:
                        return "Editorial quality - Magazine cover style";
                    default:
                        return "Unknown preset";
                }
            }
        }

        /// <summary>
        /// Available Gemini models for image editing
        /// </summary>
        private static class GeminiModels
        {
            /// <summary>
            /// Holds one entry's metadata. SolveInstance uses Name, DisplayName, Tier, CostInfo,
            /// RequiresBilling and SupportsAspectRatio, and the menu also uses Description.
            /// </summary>
            public class ModelInfo
            {
                public string Name { get; set; }
                public string DisplayName { get; set; }
                public string Description { get; set; }
                public bool RequiresBilling { get; set; }
                public string Tier { get; set; }
                public string CostInfo { get; set; }
                public bool SupportsAspectRatio { get; set; }
                public bool SupportsImageOutput { get; set; }
            }

            /// <summary>
            /// List position is the integer the Model input selects, and the value list writes the
            /// same indexes. Index 0 is also the fallback for out-of-range values.
            /// </summary>
            public static readonly List<ModelInfo> AvailableModels = new List<ModelInfo>
            {
                new ModelInfo
                {
                    // The identifier sent to the API and stored as _selectedModel; it matches the
                    // field's initial value.
                    Name = "gemini-2.5-flash-image",
                    DisplayName = "Gemini 2.5 Flash Image",
                    Description = "Advanced image editing (Nano Banana) - Best quality",
                    RequiresBilling = true,
                    Tier = "Pay-as-you-go",
                    CostInfo = "~$0.039/image",
                    SupportsAspectRatio = true,
                    SupportsImageOutput = true
                },
                new ModelInfo
                {
                    Name = "gemini-2.0-flash-exp",
                    DisplayName = "Gemini 2.0 Flash Exp",
                    Description = "Experimental model - Limited image features",
                    RequiresBilling = false,
                    Tier = "Free",
                    CostInfo = "Free tier available",
                    SupportsAspectRatio = false,
                    SupportsImageOutput = false
                }
            };

            public static ModelInfo GetModelInfo(string modelName)
            {
                // Unknown or null names fall back to the first model rather than returning null.
                return AvailableModels.FirstOrDefault(m => m.Name == modelName) ?? AvailableModels[0];
            }
        }

        /// <summary>
        /// Parameters for image editing
        /// </summary>
        private class EditParameters
        {
            /// <summary>
            /// Holds the enhanced prompt when enhancement is on, not the user's original text.
            /// </summary>
            public string Prompt { get; set; }
            public List<string> ImagePaths { get; set; }
            public string SaveDirectory { get; set; }
            /// <summary>
            /// Null for models without aspect ratio support.
            /// </summary>
            public string AspectRatio { get; set; }
            public string ApiKey { get; set; }
            public string ModelName { get; set; }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// Created in the constructor and disposed only by the finalizer.
        /// </summary>
        private GeminiApiClient _apiClient;
        /// <summary>
        /// Recreated by SetupBackgroundWorker. SolveInstance, the worker handlers and DoWork all
        /// reach it through this field.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        /// <summary>
        /// Set from the input, the dialog or the environment. This is the value copied into each
        /// request.
        /// </summary>
        private string _apiKey = string.Empty;
        /// <summary>
        /// True by default, so a new component reads GEMINI_API_KEY when Run first turns true with
        /// no key input.
        /// </summary>
        private bool _useApiKeyFromEnv = true;

        // Local storage for change detection
        private string _lastPrompt = string.Empty;
        /// <summary>
        /// Together with the three fields around it, this is the request that last started a
        /// worker. A run starts only when the new request differs.
        /// </summary>
        private List<string> _lastImagePaths = new List<string>();
        private string _lastAspectRatio = "1:1";
        private string _lastModelName = string.Empty;
        /// <summary>
        /// Assigned on the worker thread after a save and read by the menu on the UI thread.
        /// </summary>
        private Bitmap _editedImage = null;
        /// <summary>
        /// Written by the worker, by the client's error event and by the completion handler.
        /// Cleared only when Run goes false or a new run starts.
        /// </summary>
        private string _errorMessage = string.Empty;
        private string _progressStatus = "Ready to edit";
        /// <summary>
        /// Latest value from ProgressChanged, shown in Info while processing.
        /// </summary>
        private int _progressPercentage = 0;
        /// <summary>
        /// True from RunWorkerAsync until RunWorkerCompleted, or until Run goes false. Blocks a
        /// second start while set.
        /// </summary>
        private bool _isProcessing = false;

        // Model and billing properties
        private string _selectedModel = "gemini-2.5-flash-image";
        /// <summary>
        /// Recomputed from the selected model on every solve to choose which remark to show.
        /// </summary>
        private bool _showBillingWarning = true;
        /// <summary>
        /// The menu sets it, a wired Quality input replaces it, and it is saved with the document.
        /// </summary>
        private PhotorealisticEnhancer.QualityPreset _selectedPreset = PhotorealisticEnhancer.QualityPreset.Professional;
        /// <summary>
        /// On by default; toggled from the menu and saved with the document.
        /// </summary>
        private bool _autoEnhanceEnabled = true; // Enabled by default
        /// <summary>
        /// Set on every run attempt that passes validation; only the preview dialog reads it.
        /// </summary>
        private string _lastEnhancedPrompt = string.Empty;

        // Output properties
        private string _outputPath = string.Empty; // Path to edited image
        #endregion

        #region Component Toggle
        /// <summary>
        /// Component parameter menu
        /// </summary>
        public bool myMenu_info = false;
        /// <summary>
        /// These flags only drive the alternating open behaviour of the link items and are not
        /// saved with the document.
        /// </summary>
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        #endregion
    }
}
