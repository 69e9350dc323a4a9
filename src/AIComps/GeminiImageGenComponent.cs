/*
 * Runs a Grasshopper component that sends a text prompt, an optional base image and optional asset
 * images to the Gemini image API and outputs the images that come back. SolveInstance reads and
 * clamps the inputs and compares them with the values of the last started run. When Generate is
 * true and something changed, it packs the inputs into a GenerationParameters object and starts a
 * BackgroundWorker. DoWork waits on the API task and resizes oversized images; RunWorkerCompleted
 * stores and saves them and re-solves so they are output. Progress, error text and run flags are
 * fields shared by the worker callbacks, a watchdog timer and SolveInstance.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using Grasshopper;
using GalneTix.Utils.GeminiAPI;
using GalneTix.Properties;
using System.ComponentModel;
using Grasshopper.GUI;

namespace GalneTix.AIComps
{
    public class GeminiImageGenComponent : GH_Component
    {
        /// <summary>
        /// These five constants feed the base constructor. The category and subcategory strings
        /// decide the tab and panel the component sits under, and the description becomes its
        /// tooltip text.
        /// </summary>
        private const string COMPONENT_NAME = "Gemini Image Generator";
        private const string COMPONENT_NICKNAME = "LA_GeminiImg";
        private const string COMPONENT_CATEGORY = "Zallenia";
        private const string COMPONENT_SUBCATEGORY = "3.AI";
        private const string COMPONENT_DESCRIPTION = "Generate images using Google Gemini 2.0 Flash AI. This component needs a Google API key.\nRight click on this component for more info.\nby Jane Doe";
        /// <summary>
        /// Model names accepted from the Model input and listed in the Select Model menu.
        /// SolveInstance compares the input with these ignoring case and falls back to the first
        /// entry when nothing matches, so index 0 acts as the default model and its order matters.
        /// </summary>
        private readonly string[] AVAILABLE_MODELS = new string[] { "gemini-2.0-flash-exp-image-generation", "gemini-2.0-flash-exp" };

        /// <summary>
        /// Set only by the key dialog or by reading a saved file. GetApiKey falls back to it only
        /// when the environment variable gives no key and the Key input was not used.
        /// </summary>
        private string _apiKey = string.Empty;
        /// <summary>
        /// _lastPrompt, _lastBaseImagePath, _lastImagePaths and the _last* numbers further down
        /// hold the inputs of the last started run. SolveInstance compares current inputs with them
        /// to decide whether a true Generate input starts a new request or only shows the stored
        /// result. _lastBaseImagePath holds at most one entry and stays empty when no base image
        /// was given.
        /// </summary>
        private string _lastPrompt = string.Empty;
        private List<string> _lastBaseImagePath = new List<string>();
        private List<string> _lastImagePaths = new List<string>();
        /// <summary>
        /// _generatedImage is the first image of the latest successful run and _generatedImages
        /// holds all of them in order. Both are replaced only in RunWorkerCompleted, and
        /// SolveInstance outputs the list when it has entries, else the single image.
        /// </summary>
        private Bitmap _generatedImage = null;
        private List<Bitmap> _generatedImages = new List<Bitmap>();
        /// <summary>
        /// Written from the worker thread, its callbacks and the completion handler, and read by
        /// SolveInstance and AfterSolveInstance; an empty string means there is no error to show.
        /// It is cleared when a new run starts and again when DoWork ends with at least one image.
        /// </summary>
        private string _errorMessage = string.Empty;
        /// <summary>
        /// Overwritten from the UseEnvKey input on each solve that gets past the prompt and save
        /// folder checks; GetApiKey tests it to choose between the Key input and the environment
        /// variable.
        /// </summary>
        private bool _useApiKeyFromEnv = true;
        private GeminiApiClient _apiClient;
        /// <summary>
        /// True from StartGeneration until RunWorkerCompleted, ForceCompletionState or
        /// ResetGenerationState clears it. While it is true SolveInstance only reports progress and
        /// starts nothing new, and the menu offers cancel.
        /// </summary>
        private bool _isGenerating = false;
        private string _saveFilePath = string.Empty;
        /// <summary>
        /// The worker is replaced by SetupBackgroundWorker before every run. _currentSaveDir is
        /// copied from the SaveDir input when a run starts and read by RunWorkerCompleted, so
        /// changing the input during a run does not change where that run's images go.
        /// </summary>
        private BackgroundWorker _backgroundWorker;
        private string _currentSaveDir;
        /// <summary>
        /// Model of the last started run. It is part of the change test, sets the check mark in the
        /// model menu, and is written to and read from saved files.
        /// </summary>
        private string _currentModel = "gemini-2.0-flash-exp-image-generation";

        /// <summary>
        /// These start at the same values as the input defaults, so on a new component the sampling
        /// settings left at their defaults do not by themselves count as a change.
        /// </summary>
        private double _lastTemperature = 0.4;
        private int _lastTopK = 32;
        private double _lastTopP = 1.0;
        private int _lastMaxTokens = 4096;
        private int _lastNumImages = 1;
        private int _lastSeed = 0;
        /// <summary>
        /// Mirror the latest worker report. A percentage of 95 or more marks the last phase, where
        /// the watchdog and the stall check may force completion; after a normal finish the value
        /// 100 tells SolveInstance to publish the new images, which it does once before setting the
        /// value back to 0.
        /// </summary>
        private string _progressStatus = "Ready";
        private int _progressPercentage = 0;
        /// <summary>
        /// _isGenerationCancelled is set by CancelGeneration and by the completion handler for a
        /// cancelled run, and cleared when a run starts, on reset, or after SolveInstance has shown
        /// the cancelled status once. _lastProgressUpdate records when the latest progress report
        /// arrived and is used to measure how long progress has stalled.
        /// </summary>
        private bool _isGenerationCancelled = false;
        private DateTime _lastProgressUpdate;

        /// <summary>
        /// Each flag flips on every click of its menu item and the page opens only when the flip
        /// leaves it true, so the first click opens it, the second does nothing, the third opens it
        /// again.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_D = false;

        /// <summary>
        /// The component-level client made here is only disposed in Dispose; every run builds its
        /// own client inside DoWork. The worker is created now so CancelGeneration and the menu can
        /// query it before any run has started.
        /// </summary>
        public GeminiImageGenComponent()
            : base(COMPONENT_NAME, COMPONENT_NICKNAME, COMPONENT_DESCRIPTION, COMPONENT_CATEGORY, COMPONENT_SUBCATEGORY)
        {
            _apiClient = new GeminiApiClient();
            
            SetupBackgroundWorker();
            
            _lastProgressUpdate = DateTime.Now;
        }

        /// <summary>
        /// Disposing and recreating the worker gives each run a fresh instance with exactly one
        /// handler on each event. Subscribing the handlers again on a reused worker would run each
        /// handler once per subscription, repeating saves and re-solves.
        /// </summary>
        private void SetupBackgroundWorker()
        {
            if (_backgroundWorker != null)
            {
                _backgroundWorker.Dispose();
            }
            
            _backgroundWorker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            _backgroundWorker.DoWork += BackgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            _backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }
        
        /// <summary>
        /// Runs on a worker thread. It logs the settings, builds its own API client, picks one of
        /// three request methods, waits for the result, and leaves in e.Result a List&lt;Bitmap&gt;
        /// when the API returned more than one image, a Bitmap for one, or null on failure with the
        /// reason in _errorMessage. It touches no Grasshopper objects; progress goes out only
        /// through ReportProgress.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The cast sits outside the try, so an argument of the wrong type escapes DoWork and
            // reaches RunWorkerCompleted as e.Error instead of being logged here.
            var parameters = (GenerationParameters)e.Argument;
            
            try
            {
                _backgroundWorker.ReportProgress(0, "Initializing...");
                
                // A log file in the temp folder. Every run appends to it.
                string paramsLogPath = Path.Combine(Path.GetTempPath(), "gemini_params.log");
                // The dictionary indexer throws unless GenerationParams holds temperature, topK,
                // topP and maxOutputTokens, which SolveInstance adds on every start; such a throw
                // lands in the outer catch before any request is made.
                File.AppendAllText(paramsLogPath, $"{DateTime.Now}: Generation parameters:\n" +
                    $"MaxWidth: {parameters.MaxWidth}, MaxHeight: {parameters.MaxHeight}\n" +
                    $"NumImages: {parameters.NumImages}, Model: {parameters.Model}\n" +
                    $"Temperature: {parameters.GenerationParams["temperature"]}, TopK: {parameters.GenerationParams["topK"]}\n" +
                    $"TopP: {parameters.GenerationParams["topP"]}, MaxTokens: {parameters.GenerationParams["maxOutputTokens"]}\n");
                
                // The client is disposed when the using block ends, which happens only after
                // generationTask.Result below has returned or thrown, so disposal does not cut a
                // request short.
                using (var apiClient = new GeminiApiClient())
                {
                    // A Timeout input of zero or less leaves the client's own timeout in place.
                    // The value is passed on unchanged, so SetTimeout decides its unit.
                    if (parameters.Timeout > 0)
                    {
                        apiClient.SetTimeout(parameters.Timeout);
                    }

                    // The client may report from any thread; ReportProgress hands each report to
                    // the worker's ProgressChanged handler. Reports stop once cancellation is
                    // requested, so they do not overwrite the state left by the cancel.
                    apiClient.ProgressChanged += (s, progressArgs) => 
                    {
                        if (_backgroundWorker.IsBusy && !_backgroundWorker.CancellationPending)
                        {
                            _backgroundWorker.ReportProgress(progressArgs.Percentage, progressArgs.Status);
                        }
                    };
                    
                    // Only records and logs the text. Whether the run failed is still decided from
                    // the result or exception below, and those steps may replace this message.
                    apiClient.ErrorOccurred += (s, errorArgs) => 
                    {
                        _errorMessage = errorArgs.Message;
                        string errorLog = Path.Combine(Path.GetTempPath(), "gemini_api_error_event.log");
                        File.AppendAllText(errorLog, $"{DateTime.Now}: API Error Event: {errorArgs.Message}\n");
                    };
                    
                    // Cancellation is checked only here and after the result arrives. A cancel
                    // while the request runs does not stop the request; the run just ends as
                    // cancelled once the request returns.
                    if (_backgroundWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    
                    Task<ImageGenerationResult> generationTask;
                    
                    // Route choice: more than one image uses the batch call with the base image
                    // first and the assets after it; one image with both a base path and at least
                    // one asset uses GenerateArchiVizImageAsync; anything else sends whatever
                    // images exist, possibly none, to the plain call. Example: NumImages 1 with a
                    // base path and no assets takes the third call with a one-item list.
                    if (parameters.NumImages > 1)
                    {
                        var images = new List<string>();
                        if (!string.IsNullOrEmpty(parameters.BaseImagePath))
                        {
                            images.Add(parameters.BaseImagePath);
                        }
                        images.AddRange(parameters.AssetImagePaths);
                        
                        File.AppendAllText(paramsLogPath, $"{DateTime.Now}: Using batch generation for {parameters.NumImages} images\n");
                        
                        // This catch sees only exceptions thrown while the call hands back its
                        // task; failures inside the running request come out later at
                        // generationTask.Result as an AggregateException. After logging and
                        // setting the message it rethrows, so the outer catch at the end of DoWork
                        // handles the run.
                        try
                        {
                            generationTask = apiClient.GenerateMultipleImagesAsync(
                                parameters.Prompt, 
                                images,
                                parameters.ApiKey,
                                parameters.NumImages,
                                parameters.GenerationParams
                            );
                        }
                        catch (Exception apiEx)
                        {
                            string logPath = Path.Combine(Path.GetTempPath(), "gemini_api_init_error.log");
                            var errorText = $"{DateTime.Now}: API Init Error: {apiEx.Message}\n{apiEx.StackTrace}";
                            if (apiEx.InnerException != null)
                            {
                                errorText += $"\nInner Exception: {apiEx.InnerException.Message}\n{apiEx.InnerException.StackTrace}";
                                
                                // Only a WebException that carries an HTTP response gives a status
                                // code. A 404 becomes the region hint and other codes become a
                                // code and description message.
                                if (apiEx.InnerException is WebException webEx && webEx.Response is HttpWebResponse errorResponse)
                                {
                                    errorText += $"\nHTTP Status: {(int)errorResponse.StatusCode} {errorResponse.StatusDescription}";
                                    
                                    if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                    }
                                    else
                                    {
                                        _errorMessage = $"HTTP Error {(int)errorResponse.StatusCode}: {errorResponse.StatusDescription}";
                                    }
                                }
                            }
                            File.AppendAllText(logPath, errorText);
                            throw;
                        }
                    }
                    else if (!string.IsNullOrEmpty(parameters.BaseImagePath) && parameters.AssetImagePaths.Count > 0)
                    {
                        // Reached only when NumImages is 1, so this call gets the base image and
                        // the asset list as separate arguments instead of one merged list.
                        try
                        {
                            generationTask = apiClient.GenerateArchiVizImageAsync(
                                parameters.Prompt,
                                parameters.BaseImagePath,
                                parameters.AssetImagePaths,
                                parameters.ApiKey,
                                parameters.GenerationParams
                            );
                        }
                        catch (Exception apiEx)
                        {
                            string logPath = Path.Combine(Path.GetTempPath(), "gemini_api_init_error.log");
                            var errorText = $"{DateTime.Now}: API Init Error: {apiEx.Message}\n{apiEx.StackTrace}";
                            if (apiEx.InnerException != null)
                            {
                                errorText += $"\nInner Exception: {apiEx.InnerException.Message}\n{apiEx.InnerException.StackTrace}";
                                
                                if (apiEx.InnerException is WebException webEx && webEx.Response is HttpWebResponse errorResponse)
                                {
                                    errorText += $"\nHTTP Status: {(int)errorResponse.StatusCode} {errorResponse.StatusDescription}";
                                    
                                    if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                    }
                                    else
                                    {
                                        _errorMessage = $"HTTP Error {(int)errorResponse.StatusCode}: {errorResponse.StatusDescription}";
                                    }
                                }
                            }
                            File.AppendAllText(logPath, errorText);
                            throw;
                        }
                    }
                    else
                    {
                        // Covers NumImages 1 with no images at all, only a base image, or only
                        // assets; the base path, when present, goes first in the list.
                        var images = new List<string>();
                        if (!string.IsNullOrEmpty(parameters.BaseImagePath))
                        {
                            images.Add(parameters.BaseImagePath);
                        }
                        images.AddRange(parameters.AssetImagePaths);
                        
                        try
                        {
                            generationTask = apiClient.GenerateImageWithParamsAsync(parameters.Prompt, images, parameters.ApiKey, parameters.GenerationParams);
                        }
                        catch (Exception apiEx)
                        {
                            string logPath = Path.Combine(Path.GetTempPath(), "gemini_api_init_error.log");
                            var errorText = $"{DateTime.Now}: API Init Error: {apiEx.Message}\n{apiEx.StackTrace}";
                            if (apiEx.InnerException != null)
                            {
                                errorText += $"\nInner Exception: {apiEx.InnerException.Message}\n{apiEx.InnerException.StackTrace}";
                                
                                if (apiEx.InnerException is WebException webEx && webEx.Response is HttpWebResponse errorResponse)
                                {
                                    errorText += $"\nHTTP Status: {(int)errorResponse.StatusCode} {errorResponse.StatusDescription}";
                                    
                                    if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                    }
                                    else
                                    {
                                        _errorMessage = $"HTTP Error {(int)errorResponse.StatusCode}: {errorResponse.StatusDescription}";
                                    }
                                }
                            }
                            File.AppendAllText(logPath, errorText);
                            throw;
                        }
                    }
                    
                    // Result blocks this worker thread until the request ends; a faulted task
                    // throws an AggregateException, which the first catch below takes apart.
                    try
                    {
                        var result = generationTask.Result;
                        
                        // A cancel requested during the wait discards whatever came back; e.Result
                        // stays unset and the completion handler sees the run as cancelled.
                        if (_backgroundWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                        
                        // More than one image goes through the list path; when Images is null or
                        // has one entry only result.Image is read.
                        if (result.Images != null && result.Images.Count > 1)
                        {
                            _backgroundWorker.ReportProgress(95, "Processing multiple images...");
                            File.AppendAllText(paramsLogPath, $"{DateTime.Now}: Processing {result.Images.Count} images\n");
                            
                            var processedImages = new List<Bitmap>();
                            foreach (var img in result.Images)
                            {
                                if (img != null)
                                {
                                    try
                                    {
                                        // The untouched image is written to the temp folder before
                                        // any resize. Its name carries the time to the second and
                                        // the count of images processed so far, so images of one
                                        // run get separate files while two runs in the same second
                                        // reuse the same names.
                                        string originalBackupPath = Path.Combine(
                                            Path.GetTempPath(),
                                            $"gemini_image_original_{DateTime.Now:yyyyMMddHHmmss}_{processedImages.Count}.png");
                                        img.Save(originalBackupPath);
                                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_processing.log"), 
                                            $"{DateTime.Now}: Original image {processedImages.Count + 1} saved to {originalBackupPath} - Size: {img.Width}x{img.Height}\n");
                                        
                                        // An image is resized only when a side exceeds its limit.
                                        // With limits 1024 by 1024, a 1536 by 1024 image is
                                        // resized because its width is over, while 1024 by 1024 is
                                        // kept as it is; ResizeImage decides the new size.
                                        if (img.Width > parameters.MaxWidth || img.Height > parameters.MaxHeight)
                                        {
                                            var resizedImg = ImageUtilities.ResizeImage(img, parameters.MaxWidth, parameters.MaxHeight);
                                            processedImages.Add(resizedImg);
                                            File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_processing.log"), 
                                                $"{DateTime.Now}: Image {processedImages.Count} resized from {img.Width}x{img.Height} to {resizedImg.Width}x{resizedImg.Height}\n");
                                        }
                                        else
                                        {
                                            processedImages.Add(img);
                                        }
                                    }
                                    catch (Exception imgEx)
                                    {
                                        // A failed backup or resize keeps that image at full size,
                                        // so one bad image does not drop the others. Null entries
                                        // are skipped entirely, so the output can be shorter than
                                        // the list the API returned.
                                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_error.log"), 
                                            $"{DateTime.Now}: Error processing image {processedImages.Count + 1}: {imgEx.Message}\n");
                                        processedImages.Add(img);
                                    }
                                }
                            }
                            
                            _backgroundWorker.ReportProgress(99, "Completing...");
                            // Handing back a List<Bitmap> is what RunWorkerCompleted tests for
                            // first; the list may hold a single image if the other entries were
                            // null.
                            e.Result = processedImages;
                            _errorMessage = string.Empty;
                        }
                        else if (result.Image != null)
                        {
                            _backgroundWorker.ReportProgress(95, "Final image processing...");
                            
                            try
                            {
                                // Backup of the single image before any resize; a failed write is
                                // only logged and resizing still goes ahead.
                                string originalBackupPath = Path.Combine(
                                    Path.GetTempPath(),
                                    $"gemini_image_original_{DateTime.Now:yyyyMMddHHmmss}.png");
                                result.Image.Save(originalBackupPath);
                                File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_processing.log"), 
                                    $"{DateTime.Now}: Original image saved to {originalBackupPath} - Size: {result.Image.Width}x{result.Image.Height}\n");
                            }
                            catch (Exception backupEx)
                            {
                                File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_error.log"), 
                                    $"{DateTime.Now}: Error saving backup: {backupEx.Message}\n");
                            }
                            
                            try
                            {
                                if (result.Image.Width > parameters.MaxWidth || result.Image.Height > parameters.MaxHeight)
                                {
                                    // SolveInstance's stall check looks for this exact status
                                    // text, so changing it here turns that check off.
                                    _backgroundWorker.ReportProgress(97, "Resizing image...");
                                    e.Result = ImageUtilities.ResizeImage(result.Image, parameters.MaxWidth, parameters.MaxHeight);
                                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_processing.log"), 
                                        $"{DateTime.Now}: Image resized from {result.Image.Width}x{result.Image.Height} to {((Bitmap)e.Result).Width}x{((Bitmap)e.Result).Height}\n");
                                }
                                else
                                {
                                    _backgroundWorker.ReportProgress(97, "Finalizing...");
                                    e.Result = result.Image;
                                }
                            }
                            catch (Exception resizeEx)
                            {
                                // A failed resize hands back the original, so resizing never turns
                                // a received image into an error.
                                File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_image_error.log"), 
                                    $"{DateTime.Now}: Resize error: {resizeEx.Message}\nUsing original image\n");
                                e.Result = result.Image;
                            }
                            
                            _backgroundWorker.ReportProgress(99, "Completing...");
                            _errorMessage = string.Empty;
                        }
                        else if (!string.IsNullOrEmpty(result.ErrorMessage))
                        {
                            // The API answered with no image but with a reason. Any text with 404,
                            // or not found in any case, becomes the region hint; text containing
                            // Failed to generate becomes the longer hint; other texts are kept as
                            // given.
                            _errorMessage = result.ErrorMessage;
                            string logFile = Path.Combine(Path.GetTempPath(), "gemini_api_result_error.log");
                            File.AppendAllText(logFile, $"{DateTime.Now}: API Result Error: {result.ErrorMessage}\n");
                            
                            if (result.ErrorMessage.Contains("404") || result.ErrorMessage.ToLower().Contains("not found"))
                            {
                                _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                            }
                            else if (result.ErrorMessage.Contains("Failed to generate"))
                            {
                                _errorMessage = "Failed to generate images - API service might be unavailable in your region (Error 404). Try using a VPN.";
                            }
                            
                            e.Result = null;
                        }
                        else
                        {
                            // No image and no reason: a fixed message is set so the status never
                            // shows an empty error.
                            _errorMessage = "Unknown error: No images were generated and no error message was returned";
                            e.Result = null;
                        }
                    }
                    catch (AggregateException aggEx)
                    {
                        // Failures from inside the request arrive here. The first
                        // HttpRequestException is preferred, then the first WebException; with
                        // neither, the first inner exception's text becomes the message.
                        string logPath = Path.Combine(Path.GetTempPath(), "gemini_task_error.log");
                        string errorText = $"{DateTime.Now}: Task Error: {aggEx.Message}\n{aggEx.StackTrace}\n";
                        
                        var httpEx = aggEx.InnerExceptions.FirstOrDefault(ex => ex is HttpRequestException);
                        if (httpEx == null)
                        {
                            httpEx = aggEx.InnerExceptions.FirstOrDefault(ex => ex is WebException);
                        }
                        
                        if (httpEx != null)
                        {
                            errorText += $"HTTP Exception: {httpEx.Message}\n";
                            
                            if (httpEx is HttpRequestException httpReqEx)
                            {
                                // StatusCode is read by reflection and compared both as the enum
                                // name and as a number. When the property is absent or returns
                                // null, this branch leaves _errorMessage as it was; if that is
                                // still empty, RunWorkerCompleted later sets its fallback text for
                                // the null result.
                                if (httpReqEx.GetType().GetProperty("StatusCode") != null)
                                {
                                    var statusCode = httpReqEx.GetType().GetProperty("StatusCode").GetValue(httpReqEx);
                                    if (statusCode != null)
                                    {
                                        errorText += $"HTTP Status Code: {statusCode}\n";
                                        if (statusCode.ToString() == "NotFound" || statusCode.ToString() == "404")
                                        {
                                            _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                        }
                                        else
                                        {
                                            _errorMessage = $"HTTP Error {statusCode}: {httpReqEx.Message}";
                                        }
                                    }
                                }
                            }
                            else if (httpEx is WebException webEx && webEx.Response is HttpWebResponse httpResponse)
                            {
                                errorText += $"HTTP Status Code: {(int)httpResponse.StatusCode} ({httpResponse.StatusDescription})\n";
                                
                                if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                }
                                else
                                {
                                    _errorMessage = $"HTTP Error {(int)httpResponse.StatusCode}: {httpResponse.StatusDescription}";
                                }
                            }
                        }
                        else
                        {
                            var innerEx = aggEx.InnerExceptions.FirstOrDefault();
                            if (innerEx != null)
                            {
                                errorText += $"Inner Exception: {innerEx.Message}\n{innerEx.StackTrace}";
                                _errorMessage = $"Error: {innerEx.Message}";
                            }
                            else
                            {
                                _errorMessage = $"Error during generation: {aggEx.Message}";
                            }
                        }
                        
                        File.AppendAllText(logPath, errorText);
                        e.Result = null;
                    }
                    catch (Exception e2)
                    {
                        // Any other exception from waiting or processing. The inner exception is
                        // examined the same way as in the catches above, with the same status text
                        // and the same 404 mapping.
                        var errorText = $"{DateTime.Now}: CRITICAL ERROR: {e2.Message}\n{e2.StackTrace}";
                        if (e2.InnerException != null)
                        {
                            errorText += $"\nInner Exception: {e2.InnerException.Message}\n{e2.InnerException.StackTrace}";
                            
                            if (e2.InnerException is WebException webEx)
                            {
                                if (webEx.Response is HttpWebResponse httpResponse)
                                {
                                    errorText += $"\nHTTP Status: {(int)httpResponse.StatusCode} {httpResponse.StatusDescription}";
                                    
                                    if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                                    {
                                        _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                    }
                                    else
                                    {
                                        _errorMessage = $"HTTP Error {(int)httpResponse.StatusCode}: {httpResponse.StatusDescription}";
                                    }
                                }
                                else
                                {
                                    _errorMessage = $"Web Error: {webEx.Message}";
                                }
                            }
                            else if (e2.InnerException is HttpRequestException httpReqEx)
                            {
                                if (httpReqEx.GetType().GetProperty("StatusCode") != null)
                                {
                                    var statusCode = httpReqEx.GetType().GetProperty("StatusCode").GetValue(httpReqEx);
                                    if (statusCode != null)
                                    {
                                        errorText += $"\nHTTP Status Code: {statusCode}";
                                        if (statusCode.ToString() == "NotFound" || statusCode.ToString() == "404")
                                        {
                                            _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                        }
                                        else
                                        {
                                            _errorMessage = $"HTTP Error {statusCode}: {httpReqEx.Message}";
                                        }
                                    }
                                }
                                else
                                {
                                    _errorMessage = $"HTTP Error: {httpReqEx.Message}";
                                }
                            }
                            else
                            {
                                _errorMessage = $"Error: {e2.InnerException.Message}";
                            }
                        }
                        else
                        {
                            _errorMessage = $"Error during generation: {e2.Message}";
                        }
                        
                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_critical_error.log"), errorText);
                        e.Result = null;
                    }
                }
            }
            catch (Exception outerEx)
            {
                // Catches what the inner handlers rethrow and what happens before the request,
                // such as the settings log failing to write. Nothing leaves DoWork from here, so
                // RunWorkerCompleted sees a null Result, not e.Error.
                _errorMessage = $"Error during generation: {outerEx.Message}";
                e.Result = null;
                
                string errorLog = Path.Combine(Path.GetTempPath(), "gemini_top_level_error.log");
                var errorText = $"{DateTime.Now}: TOP-LEVEL CRITICAL ERROR: {outerEx.Message}\n{outerEx.StackTrace}";
                if (outerEx.InnerException != null)
                {
                    errorText += $"\nInner Exception: {outerEx.InnerException.Message}\n{outerEx.InnerException.StackTrace}";
                }
                File.AppendAllText(errorLog, errorText);
            }
        }

        /// <summary>
        /// Runs through the worker's progress event, not inside DoWork. It stores the report, logs
        /// it, cancels when Escape is held, and otherwise updates the component message and redraws
        /// through the Rhino UI thread.
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            try 
            {
                _progressPercentage = e.ProgressPercentage;
                // A UserState that is not a string gives null, which shows as an empty status in
                // the message.
                _progressStatus = e.UserState as string;
                _lastProgressUpdate = DateTime.Now;
                
                string logPath = Path.Combine(Path.GetTempPath(), "gemini_progress.log");
                try 
                {
                    File.AppendAllText(logPath, $"{DateTime.Now}: {_progressPercentage}% - {_progressStatus}\n");
                } 
                catch {}
                
                // Holding Escape when a report arrives requests cancellation; the message is not
                // updated for that report.
                if (GH_Document.IsEscapeKeyDown())
                {
                    CancelGeneration();
                    return;
                }
                
                // OnDisplayExpired redraws the component without solving it again, so progress
                // appears on the canvas without running SolveInstance for every report.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                {
                    try 
                    {
                        Message = $"{_progressStatus} ({_progressPercentage}%)";
                        
                        if (_progressPercentage >= 95)
                        {
                            try 
                            {
                                File.AppendAllText(logPath, $"{DateTime.Now}: UI updated for progress {_progressPercentage}%\n");
                            }
                            catch {}
                        }
                        
                        OnDisplayExpired(true);
                        Instances.RedrawCanvas();
                    }
                    catch (Exception uiEx)
                    {
                        try
                        {
                            File.AppendAllText(logPath, $"{DateTime.Now}: Internal UI error: {uiEx.Message}\n");
                        }
                        catch {}
                    }
                }));
            }
            catch (Exception ex)
            {
                string errorLog = Path.Combine(Path.GetTempPath(), "gemini_error.log");
                File.AppendAllText(errorLog, $"{DateTime.Now}: Error in ProgressChanged: {ex.Message}\n{ex.StackTrace}\n");
            }
        }

        /// <summary>
        /// Runs once per run after DoWork returns. It clears _isGenerating, records a cancel, an
        /// escaped exception or the result, saves the images to the run's folder, and re-solves so
        /// SolveInstance can output them. The cancelled and error branches come first because
        /// reading e.Result after a cancellation or an escaped exception raises an exception.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                _isGenerating = false;
                string completionLog = Path.Combine(Path.GetTempPath(), "gemini_completion.log");
                File.AppendAllText(completionLog, $"{DateTime.Now}: RunWorkerCompleted called\n");
                
                if (e.Cancelled)
                {
                    _progressStatus = "Generation cancelled";
                    _progressPercentage = 0;
                    _isGenerationCancelled = true;
                    File.AppendAllText(completionLog, $"{DateTime.Now}: Generation cancelled\n");
                }
                else if (e.Error != null)
                {
                    // Reached only for exceptions that left DoWork. A WebException with an HTTP
                    // response or an HttpRequestException with a status code gives a code message,
                    // 404 becomes the region hint, and anything else uses the inner or outer
                    // exception's text.
                    _progressStatus = $"Error: {e.Error.Message}";
                    _progressPercentage = 0;
                    string errorText = $"{DateTime.Now}: Error: {e.Error.Message}\n";
                    
                    if (e.Error.InnerException != null)
                    {
                        errorText += $"Inner Exception: {e.Error.InnerException.Message}\n";
                        
                        if (e.Error.InnerException is WebException webEx)
                        {
                            if (webEx.Response is HttpWebResponse httpResponse)
                            {
                                errorText += $"HTTP Status: {(int)httpResponse.StatusCode} ({httpResponse.StatusDescription})\n";
                                _errorMessage = $"HTTP Error: {(int)httpResponse.StatusCode} ({httpResponse.StatusDescription})";
                                
                                if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                }
                            }
                            else
                            {
                                _errorMessage = $"Web Error: {webEx.Message}";
                            }
                        }
                        else if (e.Error.InnerException is HttpRequestException httpReqEx)
                        {
                            if (httpReqEx.GetType().GetProperty("StatusCode") != null)
                            {
                                var statusCode = httpReqEx.GetType().GetProperty("StatusCode").GetValue(httpReqEx);
                                if (statusCode != null)
                                {
                                    errorText += $"HTTP Status Code: {statusCode}\n";
                                    
                                    if (statusCode.ToString() == "NotFound" || statusCode.ToString() == "404")
                                    {
                                        _errorMessage = "HTTP Error 404: Service not available in your region. Try using a VPN.";
                                    }
                                    else
                                    {
                                        _errorMessage = $"HTTP Error {statusCode}: {httpReqEx.Message}";
                                    }
                                }
                            }
                            else
                            {
                                _errorMessage = e.Error.InnerException.Message;
                            }
                        }
                        else
                        {
                            _errorMessage = e.Error.InnerException.Message;
                        }
                    }
                    else
                    {
                        _errorMessage = e.Error.Message;
                    }

                    File.AppendAllText(completionLog, errorText);
                }
                else
                {
                    // These literals must match the ones SolveInstance compares when the trigger
                    // goes off. Percentage 100 makes the next solve publish the images and then
                    // set it back to 0.
                    _progressStatus = "Generation completed";
                    _progressPercentage = 100;
                    File.AppendAllText(completionLog, $"{DateTime.Now}: Generation completed successfully\n");
                    
                    // DoWork leaves a list for more than one image and a Bitmap for one, so the
                    // list test comes first and the Bitmap cast is tried only when it fails.
                    var resultList = e.Result as List<Bitmap>;
                    
                    if (resultList != null && resultList.Count > 0)
                    {
                        File.AppendAllText(completionLog, $"{DateTime.Now}: Received {resultList.Count} images\n");
                        
                        // The first image doubles as the main image, and its save path is the one
                        // given on the SavePath output.
                        _generatedImage = resultList[0];
                        
                        _generatedImages.Clear();
                        _generatedImages.AddRange(resultList);
                        
                        if (!string.IsNullOrEmpty(_currentSaveDir))
                        {
                            try
                            {
                                // All names share one time stamp: the first image gets the bare
                                // name and the others get _2, _3 and so on. Example: three images
                                // give GeminiRender_ with the stamp, then the same with _2 and _3.
                                // If the helper throws, the fallback below saves every image again
                                // straight to PNG under Direct names.
                                string baseFileName = $"GeminiRender_{DateTime.Now:yyyyMMdd_HHmmss}";
                                _saveFilePath = ImageUtilities.SaveImageToFile(
                                    _generatedImage,
                                    _currentSaveDir,
                                    baseFileName,
                                    ImageFormat.Png
                                );
                                
                                for (int i = 1; i < _generatedImages.Count; i++)
                                {
                                    string imagePath = ImageUtilities.SaveImageToFile(
                                        _generatedImages[i],
                                        _currentSaveDir,
                                        $"{baseFileName}_{i+1}",
                                        ImageFormat.Png
                                    );
                                    File.AppendAllText(completionLog, $"{DateTime.Now}: Additional image saved to: {imagePath}\n");
                                }
                                
                                File.AppendAllText(completionLog, $"{DateTime.Now}: All {_generatedImages.Count} images saved\n");
                            }
                            catch (Exception saveEx)
                            {
                                File.AppendAllText(completionLog, $"{DateTime.Now}: Save error: {saveEx.Message}\n");
                                
                                try
                                {
                                    // The fallback uses Bitmap.Save with an explicit .png path. If
                                    // that fails too, the error becomes the status, but the images
                                    // stay in the fields and are still output.
                                    string directSavePath = Path.Combine(_currentSaveDir, $"GeminiRender_Direct_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                                    _generatedImage.Save(directSavePath, ImageFormat.Png);
                                    _saveFilePath = directSavePath;
                                    File.AppendAllText(completionLog, $"{DateTime.Now}: Direct save to: {directSavePath}\n");
                                    
                                    for (int i = 1; i < _generatedImages.Count; i++)
                                    {
                                        string extraPath = Path.Combine(_currentSaveDir, $"GeminiRender_Direct_{DateTime.Now:yyyyMMdd_HHmmss}_{i+1}.png");
                                        _generatedImages[i].Save(extraPath, ImageFormat.Png);
                                        File.AppendAllText(completionLog, $"{DateTime.Now}: Direct save of additional image to: {extraPath}\n");
                                    }
                                }
                                catch (Exception directEx)
                                {
                                    File.AppendAllText(completionLog, $"{DateTime.Now}: Direct save also failed: {directEx.Message}\n");
                                    _errorMessage = $"Error saving images: {directEx.Message}";
                                }
                            }
                        }
                    }
                    else 
                    {
                        var bitmapResult = e.Result as Bitmap;
                        
                        if (bitmapResult != null)
                        {
                            File.AppendAllText(completionLog, $"{DateTime.Now}: Generated image: {bitmapResult.Width}x{bitmapResult.Height}\n");
                            
                            _generatedImage = bitmapResult;
                            
                            _generatedImages.Clear();
                            _generatedImages.Add(bitmapResult);
                            
                            if (!string.IsNullOrEmpty(_currentSaveDir))
                            {
                                try
                                {
                                    string fileName = $"GeminiRender_{DateTime.Now:yyyyMMdd_HHmmss}";
                                    _saveFilePath = ImageUtilities.SaveImageToFile(
                                        _generatedImage,
                                        _currentSaveDir,
                                        fileName,
                                        ImageFormat.Png
                                    );
                                    File.AppendAllText(completionLog, $"{DateTime.Now}: Image saved to: {_saveFilePath}\n");
                                }
                                catch (Exception saveEx)
                                {
                                    File.AppendAllText(completionLog, $"{DateTime.Now}: Save error: {saveEx.Message}\n");
                                    
                                    try
                                    {
                                        string directSavePath = Path.Combine(_currentSaveDir, $"GeminiRender_Direct_{DateTime.Now:yyyyMMdd_HHmmss}.png");
                                        _generatedImage.Save(directSavePath, ImageFormat.Png);
                                        _saveFilePath = directSavePath;
                                        File.AppendAllText(completionLog, $"{DateTime.Now}: Direct save to: {directSavePath}\n");
                                    }
                                    catch (Exception directEx)
                                    {
                                        File.AppendAllText(completionLog, $"{DateTime.Now}: Direct save also failed: {directEx.Message}\n");
                                        _errorMessage = $"Error saving image: {directEx.Message}";
                                    }
                                }
                            }
                        }
                        else
                        {
                            File.AppendAllText(completionLog, $"{DateTime.Now}: WARNING: Result is null\n");
                            // Reached when DoWork returned null. This fixed message is used only
                            // when DoWork set no error text.
                            if (string.IsNullOrEmpty(_errorMessage))
                                _errorMessage = "Failed to generate images - API service might be unavailable in your region (Error 404). Try using a VPN.";
                        }
                    }
                }
                
                // On the UI thread the message is chosen in order: cancelled, then any error, then
                // completed if an image exists, else Ready. ExpireSolution(true) queues a new
                // solve, and SolveInstance then reads the fields set above.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                {
                    try
                    {
                        File.AppendAllText(completionLog, $"{DateTime.Now}: UI update in progress\n");
                        Message = _isGenerationCancelled ? "Generation cancelled" : 
                                 !string.IsNullOrEmpty(_errorMessage) ? "Error" : 
                                 _generatedImage != null ? "Generation completed" : "Ready";
                        ExpireSolution(true);
                        Instances.RedrawCanvas();
                        File.AppendAllText(completionLog, $"{DateTime.Now}: UI updated successfully\n");
                    }
                    catch (Exception uiEx)
                    {
                        File.AppendAllText(completionLog, $"{DateTime.Now}: UI update error: {uiEx.Message}\n");
                    }
                }));
            }
            catch (Exception ex)
            {
                // A failure in this handler is logged and turned into an error message, and the
                // component is still re-solved so the Status output shows it.
                string errorLog = Path.Combine(Path.GetTempPath(), "gemini_completed_error.log");
                File.AppendAllText(errorLog, $"{DateTime.Now}: Error in RunWorkerCompleted: {ex.Message}\n{ex.StackTrace}\n");
                
                _errorMessage = $"Error in final processing: {ex.Message}";
                try 
                {
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                    {
                        Message = "Error in final processing";
                        ExpireSolution(true);
                    }));
                }
                catch {}
            }
        }

        /// <summary>
        /// Status strings for the Status output. Several handlers write the same texts as literals
        /// and SolveInstance compares _progressStatus with literals, so a text changed here must
        /// also change at those places.
        /// </summary>
        private static class Messages
        {
            public const string Ready = "Ready";
            public const string GenerationInProgress = "Generation in progress...";
            public const string GenerationCancelled = "Generation cancelled";
            public const string GenerationCompleted = "Generation completed";
            public const string UsingPreviousImage = "Using previously generated image";
            public const string Error = "Error";
            public const string Initializing = "Initializing...";
            public const string ProcessingImages = "Processing reference images";
            public const string SendingRequest = "Sending request to Gemini API";
            public const string ProcessingResponse = "Processing API response";
            public const string ExtractingImage = "Extracting generated image";
            public const string FinalProcessing = "Final image processing...";
            public const string Resizing = "Resizing image...";
            public const string Finalizing = "Finalizing...";
            public const string Completing = "Completing...";
            public const string ErrorNoPrompt = "Error: Prompt cannot be empty";
            public const string ErrorNoSaveDir = "Error: Save directory not specified";
            public const string ErrorNoApiKey = "Error: Missing API key. Provide an API key or set the GEMINI_API_KEY environment variable.";
            public const string ForceCompleted = "Generation completed (forced)";
            public const string ProcessingMultipleImages = "Processing multiple images...";
        }
        
        /// <summary>
        /// A snapshot of one run's inputs handed to RunWorkerAsync, so DoWork takes its settings
        /// from here and not from inputs that may change during the run. GenerationParams must hold
        /// the keys DoWork logs by name.
        /// </summary>
        private class GenerationParameters
        {
            public string Prompt { get; set; }
            public string BaseImagePath { get; set; }
            public List<string> AssetImagePaths { get; set; }
            public string ApiKey { get; set; }
            public Dictionary<string, object> GenerationParams { get; set; }
            public int MaxWidth { get; set; }
            public int MaxHeight { get; set; }
            public int Timeout { get; set; }
            public int NumImages { get; set; }
            public string Model { get; set; }
        }

        /// <summary>
        /// Prepares and starts one run. If the save folder cannot be created it sets _errorMessage
        /// and returns before changing any state or starting the worker. Otherwise it resets
        /// progress, records the save folder, builds a fresh worker, arms the watchdog and starts
        /// the worker with a parameter snapshot.
        /// </summary>
        private void StartGeneration(string prompt, string baseImagePath, List<string> assetImagePaths, 
                                    string saveDir, string apiKey, Dictionary<string, object> generationParams,
                                    int maxWidth, int maxHeight, int timeout, int numImages, string model)
        {
            try
            {
                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }
            }
            catch (Exception ex)
            {
                _errorMessage = $"Error creating directory: {ex.Message}";
                return;
            }

            _isGenerating = true;
            _isGenerationCancelled = false;
            _progressPercentage = 0;
            _progressStatus = "Initializing...";
            _currentSaveDir = saveDir;
            _lastProgressUpdate = DateTime.Now;

            SetupBackgroundWorker();
            
            var parameters = new GenerationParameters
            {
                Prompt = prompt,
                BaseImagePath = baseImagePath,
                AssetImagePaths = assetImagePaths,
                ApiKey = apiKey,
                GenerationParams = generationParams,
                MaxWidth = maxWidth,
                MaxHeight = maxHeight,
                Timeout = timeout,
                NumImages = numImages,
                Model = model
            };
            
            // Watchdog: 120000 ms is two minutes. If a run is still going then, it logs the state,
            // and if progress is 95% or more with no report for over 30 seconds it forces
            // completion on the UI thread. It fires once, tests whichever run is active at that
            // moment, and does not stop the worker.
            Task.Delay(120000).ContinueWith(t => 
            {
                if (_isGenerating)
                {
                    string timeoutPath = Path.Combine(Path.GetTempPath(), "gemini_timeout.log");
                    File.AppendAllText(timeoutPath, $"{DateTime.Now}: Possible timeout detected. Status: {_progressStatus}, Progress: {_progressPercentage}%, " +
                        $"Last update: {_lastProgressUpdate}, Difference: {(DateTime.Now - _lastProgressUpdate).TotalSeconds} seconds\n");
                    
                    if (_progressPercentage >= 95 && (DateTime.Now - _lastProgressUpdate).TotalSeconds > 30)
                    {
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                        {
                            File.AppendAllText(timeoutPath, $"{DateTime.Now}: Forcing completion after timeout\n");
                            ForceCompletionState();
                        }));
                    }
                }
            });
            
            _backgroundWorker.RunWorkerAsync(parameters);
        }

        /// <summary>
        /// Called from the Reset Component State menu item. It clears only the flags and progress;
        /// stored images, error text and last-run inputs stay, so the next solve may still show
        /// them.
        /// </summary>
        private void ResetGenerationState()
        {
            _progressStatus = "Ready";
            _progressPercentage = 0;
            _isGenerating = false;
            _isGenerationCancelled = false;
            
            string resetPath = Path.Combine(Path.GetTempPath(), "gemini_state_reset.log");
            File.AppendAllText(resetPath, $"{DateTime.Now}: Generation state reset\n");
        }

        /// <summary>
        /// Marks a run finished without stopping the worker; a RunWorkerCompleted that arrives
        /// later still stores and saves its images and re-solves. Progress 100 sends the next solve
        /// to the publish branch, which then shows whatever _generatedImage holds, possibly from an
        /// earlier run, or nothing if it is null.
        /// </summary>
        private void ForceCompletionState()
        {
            if (_isGenerating && _progressPercentage >= 95)
            {
                string logPath = Path.Combine(Path.GetTempPath(), "gemini_force_completion.log");
                File.AppendAllText(logPath, $"{DateTime.Now}: Forced completion with progress {_progressPercentage}%\n");
                
                _isGenerating = false;
                _progressStatus = "Generation completed (forced)";
                _progressPercentage = 100;
                
                Message = "Generation completed (forced)";
                ExpireSolution(true);
                Instances.RedrawCanvas();
            }
        }

        /// <summary>
        /// Only requests cancellation; DoWork notices it at its two checkpoints, so a request
        /// already sent runs to its end. The flag is set at once so the status and menu reflect the
        /// cancel straight away.
        /// </summary>
        private void CancelGeneration()
        {
            if (_isGenerating && _backgroundWorker != null && _backgroundWorker.IsBusy)
            {
                _backgroundWorker.CancelAsync();
                _isGenerationCancelled = true;
                
                string logPath = Path.Combine(Path.GetTempPath(), "gemini_cancel.log");
                File.AppendAllText(logPath, $"{DateTime.Now}: Generation manually cancelled\n");
            }
        }

        /// <summary>
        /// Registration order fixes the indexes that SolveInstance and ModelSelectionClicked use,
        /// such as 0 Prompt, 3 SaveDir, 7 Model and 16 Generate. Prompt, SaveDir, UseEnvKey and
        /// Generate are not marked optional; UseEnvKey and Generate have defaults, so in practice
        /// Prompt and SaveDir must be supplied.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "P", "Text description of the image to generate", GH_ParamAccess.item);
            pManager.AddTextParameter("BaseImagePath", "B", "Path to the base image (room or building)", GH_ParamAccess.item);
            pManager.AddTextParameter("AssetImagePaths", "A", "Paths to asset/object images to integrate", GH_ParamAccess.list);
            pManager.AddTextParameter("SaveDir", "D", "Directory to save generated images", GH_ParamAccess.item);
            pManager.AddTextParameter("API Key", "K", "Google Gemini API Key (if UseEnvKey is enabled, set as GEMINI_API_KEY environment variable)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("UseEnvKey", "E", "Use API key from environment variable GEMINI_API_KEY instead of input", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Timeout", "TO", "Timeout in minutes (default 10)", GH_ParamAccess.item, 10);
            pManager.AddTextParameter("Model", "M", "Gemini model to use", GH_ParamAccess.item, "gemini-2.0-flash-exp-image-generation");
            pManager.AddNumberParameter("Temperature", "T", "Controls randomness (0.0-1.0). Higher values = more creativity, lower values = more determinism", GH_ParamAccess.item, 0.4);
            pManager.AddIntegerParameter("TopK", "TK", "Limits the model's vocabulary to the K most likely words (1-40)", GH_ParamAccess.item, 32);
            pManager.AddNumberParameter("TopP", "TP", "Limits the model's vocabulary to words with cumulative probability P (0.0-1.0)", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("MaxTokens", "MT", "Maximum output length in tokens (1-8192)", GH_ParamAccess.item, 4096);
            pManager.AddIntegerParameter("NumImages", "N", "Number of images to generate (1-4)", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Seed", "S", "Seed for generation (0 = random)", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("MaxWidth", "W", "Maximum width of the generated image", GH_ParamAccess.item, 1024);
            pManager.AddIntegerParameter("MaxHeight", "H", "Maximum height of the generated image", GH_ParamAccess.item, 1024);
            pManager.AddBooleanParameter("Generate", "G", "Trigger to generate the image", GH_ParamAccess.item, false);
            
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[4].Optional = true;
            
            // Indexes 6 to 15 are Timeout through MaxHeight, each registered with a default value.
            for (int i = 6; i < 16; i++)
            {
                pManager[i].Optional = true;
            }
            
            // Nick names are locked so each parameter keeps the label it was registered with.
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].MutableNickName = false;
            }
        }
        
        /// <summary>
        /// Output 0 is the status text, output 1 the images wrapped as GH_Image, output 2 the path
        /// of the first saved image.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Generation status", GH_ParamAccess.item);
            pManager.AddGenericParameter("Images", "I", "Generated images (all images if NumImages > 1)", GH_ParamAccess.list);
            pManager.AddTextParameter("SavePath", "P", "Save path of the generated image", GH_ParamAccess.item);
            
            pManager[0].MutableNickName = false;
            pManager[1].MutableNickName = false;
            pManager[2].MutableNickName = false;
        }
        
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            MutableNickName = false;
        }

        /// <summary>
        /// Runs on every solve, including the ones the worker triggers. It reads and clamps inputs,
        /// may show the newest image in the save folder, then takes one of four paths: report
        /// progress while a run is active, publish new images once after a finish, show stored
        /// results or errors while Generate is false, or, with Generate true, start a run when any
        /// compared input changed since the last start.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string prompt = string.Empty;
            string baseImagePath = string.Empty;
            List<string> assetImagePaths = new List<string>();
            string saveDir = string.Empty;
            string apiKey = string.Empty;
            bool useEnvKey = false;
            int timeout = 10;
            string model = "gemini-2.0-flash-exp-image-generation";
            double temperature = 0.4;
            int topK = 32;
            double topP = 1.0;
            int maxTokens = 4096;
            int numImages = 1;
            int seed = 0;
            int maxWidth = 1024;
            int maxHeight = 1024;
            bool generate = false;

            // A missing Prompt or SaveDir leaves every output empty; the other inputs keep the
            // defaults set above when nothing is supplied.
            if (!DA.GetData(0, ref prompt)) return;
            DA.GetData(1, ref baseImagePath);
            DA.GetDataList(2, assetImagePaths);
            if (!DA.GetData(3, ref saveDir)) return;
            DA.GetData(4, ref apiKey);
            DA.GetData(5, ref useEnvKey);
            DA.GetData(6, ref timeout);
            DA.GetData(7, ref model);
            DA.GetData(8, ref temperature);
            DA.GetData(9, ref topK);
            DA.GetData(10, ref topP);
            DA.GetData(11, ref maxTokens);
            DA.GetData(12, ref numImages);
            DA.GetData(13, ref seed);
            DA.GetData(14, ref maxWidth);
            DA.GetData(15, ref maxHeight);
            DA.GetData(16, ref generate);
            
            // With the trigger off, the newest image file in the save folder by creation time is
            // output, even before the prompt is checked. Example: a.png created before b.JPG gives
            // b.JPG, because the extension test ignores case. The branches below may set these
            // outputs again.
            if (!generate && Directory.Exists(saveDir))
            {
                try
                {
                    string[] imageExtensions = { ".png", ".jpg", ".jpeg", ".bmp" };
                    var recentFiles = Directory.GetFiles(saveDir)
                        .Where(file => imageExtensions.Contains(Path.GetExtension(file).ToLower()))
                        .ToList();
                    
                    string logPath = Path.Combine(Path.GetTempPath(), "gemini_files_found.log");
                    File.AppendAllText(logPath, $"{DateTime.Now}: Found {recentFiles.Count} image files in {saveDir}\n");
                    
                    if (recentFiles.Count > 0)
                    {
                        recentFiles.Sort((a, b) => 
                            File.GetCreationTime(b).CompareTo(File.GetCreationTime(a)));
                        string mostRecent = recentFiles[0];
                        DA.SetData(2, mostRecent);
                        
                        File.AppendAllText(logPath, $"{DateTime.Now}: Set output P to most recent file: {mostRecent}\n");
                        
                        try 
                        {
                            // The file is read into an in-memory copy, so the file is closed
                            // right after loading.
                            Bitmap bitmap;
                            using (var fileBitmap = new Bitmap(mostRecent))
                            {
                                bitmap = new Bitmap(fileBitmap);
                            }
                            var images = new List<GH_Image>();
                            images.Add(new GH_Image(bitmap));
                            DA.SetDataList(1, images);
                        }
                        catch (Exception loadEx)
                        {
                            File.AppendAllText(logPath, $"{DateTime.Now}: Error loading recent image: {loadEx.Message}\n");
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errorLog = Path.Combine(Path.GetTempPath(), "gemini_error.log");
                    File.AppendAllText(errorLog, $"{DateTime.Now}: Error listing files in directory: {ex.Message}\n{ex.StackTrace}\n");
                }
            }

            if (string.IsNullOrEmpty(prompt))
            {
                DA.SetData(0, Messages.ErrorNoPrompt);
                return;
            }

            // Asset paths that do not exist or fail the image test are dropped without notice;
            // only the remaining paths are compared with the last run and sent.
            var validAssetPaths = new List<string>();
            foreach (string path in assetImagePaths)
            {
                if (File.Exists(path) && ImageUtilities.IsValidImage(path))
                {
                    validAssetPaths.Add(path);
                }
            }

            if (string.IsNullOrEmpty(saveDir))
            {
                DA.SetData(0, Messages.ErrorNoSaveDir);
                return;
            }

            // Clamping happens before the change test, so two inputs that clamp to the same value
            // count as unchanged. Example: Temperature 1.5 becomes 1.0, TopK 50 becomes 40,
            // NumImages 7 becomes 4 and 0 becomes 1.
            temperature = Math.Max(0.0, Math.Min(1.0, temperature));
            topK = Math.Max(1, Math.Min(40, topK));
            topP = Math.Max(0.0, Math.Min(1.0, topP));
            maxTokens = Math.Max(1, Math.Min(8192, maxTokens));
            numImages = Math.Max(1, Math.Min(4, numImages));
            
            // Case is ignored and the spelling from the list is kept; a name not in the list
            // becomes the first model, so only listed names are sent.
            bool modelExists = false;
            foreach (string m in AVAILABLE_MODELS) {
                if (model.Equals(m, StringComparison.OrdinalIgnoreCase)) {
                    model = m;
                    modelExists = true;
                    break;
                }
            }
            if (!modelExists) {
                model = AVAILABLE_MODELS[0];
            }

            _useApiKeyFromEnv = useEnvKey;

            // While a run is active only the status is output; the image outputs get nothing from
            // this branch until the run finishes.
            if (_isGenerating)
            {
                DA.SetData(0, $"{Messages.GenerationInProgress}: {_progressStatus} ({_progressPercentage}%)");
                
                // A second guard beside the watchdog: if the worker has reported Resizing image...
                // and no report came for over 30 seconds, completion is forced. It runs only when
                // something triggers a solve.
                if (_progressPercentage >= 95 && _progressStatus.Contains("Resizing image..."))
                {
                    if ((DateTime.Now - _lastProgressUpdate).TotalSeconds > 30)
                    {
                        string stuckLog = Path.Combine(Path.GetTempPath(), "gemini_potential_deadlock.log");
                        File.AppendAllText(stuckLog, $"{DateTime.Now}: Potential deadlock detected. Progress: {_progressPercentage}%, Status: {_progressStatus}, " +
                            $"Last update: {_lastProgressUpdate}, Difference: {(DateTime.Now - _lastProgressUpdate).TotalSeconds} seconds\n");
                            
                        ForceCompletionState();
                    }
                }
            }
            else if (!_isGenerating && _generatedImage != null && _progressPercentage >= 95)
            {
                // Reached on the solve that RunWorkerCompleted or ForceCompletionState triggers,
                // since both leave the percentage at 100 and _isGenerating false.
                DA.SetData(0, Messages.GenerationCompleted);
                // Shown once per finished run, so later solves compare inputs and can start anew.
                _progressPercentage = 0;
                
                var imagesList = new List<GH_Image>();
                if (_generatedImages.Count > 0)
                {
                    foreach (var img in _generatedImages)
                    {
                        imagesList.Add(new GH_Image(img));
                    }
                }
                else if (_generatedImage != null)
                {
                    imagesList.Add(new GH_Image(_generatedImage));
                }
                
                DA.SetDataList(1, imagesList);
                
                DA.SetData(2, _saveFilePath);
            }
            else if (!generate)
            {
                // Once the trigger goes off after a completed run, the status returns to Ready.
                if (_progressStatus == "Generation completed" || _progressStatus == "Generation completed (forced)")
                {
                    _progressStatus = Messages.Ready;
                    string resetLog = Path.Combine(Path.GetTempPath(), "gemini_trigger_reset.log");
                    File.AppendAllText(resetLog, $"{DateTime.Now}: Trigger set to false - resetting component state\n");
                }
                
                // The error text is mapped to a short hint by the first test that matches, in this
                // order: 404 or not found, 403 or forbidden, 429 or too many requests, 401 or
                // unauthorized, then Failed to generate. Example: the text DoWork writes for
                // Failed to generate already contains Error 404, so it matches the first test and
                // shows the short 404 hint.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    string displayError = _errorMessage;
                    
                    string logPath = Path.Combine(Path.GetTempPath(), "gemini_displayed_error.log");
                    File.AppendAllText(logPath, $"{DateTime.Now}: Displaying error: {_errorMessage}\n");
                    
                    if (_errorMessage.Contains("404") || _errorMessage.ToLower().Contains("not found"))
                    {
                        displayError = "Error 404: Service not available in your region. Try using a VPN.";
                    }
                    else if (_errorMessage.Contains("403") || _errorMessage.ToLower().Contains("forbidden"))
                    {
                        displayError = "Error 403: API key access forbidden. Check your API key permissions.";
                    }
                    else if (_errorMessage.Contains("429") || _errorMessage.ToLower().Contains("too many requests"))
                    {
                        displayError = "Error 429: Too many requests. API quota exceeded or rate limit reached.";
                    }
                    else if (_errorMessage.Contains("401") || _errorMessage.ToLower().Contains("unauthorized"))
                    {
                        displayError = "Error 401: Invalid API key. Please check your API key.";
                    }
                    else if (_errorMessage.Contains("Failed to generate"))
                    {
                        displayError = "Failed to generate images - API service might be unavailable in your region (Error 404). Try using a VPN.";
                    }
                    
                    DA.SetData(0, displayError);
                    if (!string.IsNullOrEmpty(_saveFilePath))
                    {
                        DA.SetData(2, _saveFilePath);
                    }
                }
                else if (_generatedImage != null)
                {
                    // No error but an earlier image: the stored images and save path are output
                    // again.
                    DA.SetData(0, Messages.UsingPreviousImage);
                    
                    var imagesList = new List<GH_Image>();
                    if (_generatedImages.Count > 0)
                    {
                        foreach (var img in _generatedImages)
                        {
                            imagesList.Add(new GH_Image(img));
                        }
                    }
                    else if (_generatedImage != null)
                    {
                        imagesList.Add(new GH_Image(_generatedImage));
                    }
                    DA.SetDataList(1, imagesList);
                    
                    if (!string.IsNullOrEmpty(_saveFilePath))
                    {
                        DA.SetData(2, _saveFilePath);
                    }
                }
                else
                {
                    DA.SetData(0, Messages.Ready);
                }
            }
            else
            {
                // Timeout, MaxWidth, MaxHeight, SaveDir, the Key input and UseEnvKey are not
                // compared, so changing only those with Generate on starts no new run. A missing
                // base image compares as an empty string against the empty list and does not count
                // as a change. Seed is compared even when it is 0.
                bool shouldGenerate = prompt != _lastPrompt ||
                                    baseImagePath != (_lastBaseImagePath.Count > 0 ? _lastBaseImagePath[0] : "") ||
                                    !ListsAreEqual(validAssetPaths, _lastImagePaths) || 
                                    model != _currentModel ||
                                    temperature != _lastTemperature ||
                                    topK != _lastTopK ||
                                    topP != _lastTopP ||
                                    maxTokens != _lastMaxTokens ||
                                    numImages != _lastNumImages ||
                                    seed != _lastSeed;

                if (shouldGenerate)
                {
                    // The last-run values are stored before the key check, so a run refused for
                    // lacking a key is not retried on the next solve with the same inputs; that
                    // solve shows the key error from _errorMessage instead.
                    _lastPrompt = prompt;
                    _lastBaseImagePath.Clear();
                    if (!string.IsNullOrEmpty(baseImagePath)) _lastBaseImagePath.Add(baseImagePath);
                    _lastImagePaths = new List<string>(validAssetPaths);
                    _currentModel = model;
                    _lastTemperature = temperature;
                    _lastTopK = topK;
                    _lastTopP = topP;
                    _lastMaxTokens = maxTokens;
                    _lastNumImages = numImages;
                    _lastSeed = seed;
                    
                    _errorMessage = string.Empty;

                    // GetApiKey reads _useApiKeyFromEnv, which was set from the input earlier in
                    // this solve, so that assignment must stay ahead of this call.
                    string effectiveApiKey = GetApiKey(apiKey);
                    if (string.IsNullOrEmpty(effectiveApiKey))
                    {
                        _errorMessage = Messages.ErrorNoApiKey;
                        DA.SetData(0, _errorMessage);
                        return;
                    }
                    
                    // candidateCount carries the image count and model the chosen name. The four
                    // sampling keys must be present because DoWork reads them by name when it
                    // logs.
                    var generationParams = new Dictionary<string, object>
                    {
                        { "temperature", temperature },
                        { "topK", topK },
                        { "topP", topP },
                        { "maxOutputTokens", maxTokens },
                        { "candidateCount", numImages },
                        { "model", model }
                    };

                    _currentModel = model;
                    
                    // A Seed of 0 or less adds no seed key, so the request carries no seed.
                    if (seed > 0)
                    {
                        generationParams.Add("seed", seed);
                    }
                    
                    string paramsLogPath = Path.Combine(Path.GetTempPath(), "gemini_component_params.log");
                    File.AppendAllText(paramsLogPath, $"{DateTime.Now}: Generated with parameters:\n" +
                        $"  Model: {_currentModel}\n" +
                        $"  Temperature: {temperature}\n" +
                        $"  TopK: {topK}\n" +
                        $"  TopP: {topP}\n" +
                        $"  MaxTokens: {maxTokens}\n" +
                        $"  NumImages: {numImages}\n" +
                        $"  Seed: {seed}\n");

                    StartGeneration(prompt, baseImagePath, validAssetPaths, saveDir, effectiveApiKey, 
                                   generationParams, maxWidth, maxHeight, timeout, numImages, model);
                    
                    DA.SetData(0, Messages.GenerationInProgress);
                }
                else if (_isGenerationCancelled)
                {
                    // The cancelled status is shown once and the flag cleared, so later solves
                    // with the same inputs fall through to the stored-result branch.
                    DA.SetData(0, Messages.GenerationCancelled);
                    _isGenerationCancelled = false;
                }
                else
                {
                    // Inputs unchanged since the last start: the mapped error or the
                    // previous-image status is shown, together with any stored images and the save
                    // path.
                    var imagesList = new List<GH_Image>();
                    if (!string.IsNullOrEmpty(_errorMessage))
                    {
                        string displayError = _errorMessage;
                        
                        string logPath = Path.Combine(Path.GetTempPath(), "gemini_displayed_error.log");
                        File.AppendAllText(logPath, $"{DateTime.Now}: Displaying error: {_errorMessage}\n");
                        
                        if (_errorMessage.Contains("404") || _errorMessage.ToLower().Contains("not found"))
                        {
                            displayError = "Error 404: Service not available in your region. Try using a VPN.";
                        }
                        else if (_errorMessage.Contains("403") || _errorMessage.ToLower().Contains("forbidden"))
                        {
                            displayError = "Error 403: API key access forbidden. Check your API key permissions.";
                        }
                        else if (_errorMessage.Contains("429") || _errorMessage.ToLower().Contains("too many requests"))
                        {
                            displayError = "Error 429: Too many requests. API quota exceeded or rate limit reached.";
                        }
                        else if (_errorMessage.Contains("401") || _errorMessage.ToLower().Contains("unauthorized"))
                        {
                            displayError = "Error 401: Invalid API key. Please check your API key.";
                        }
                        else if (_errorMessage.Contains("Failed to generate"))
                        {
                            displayError = "Failed to generate images - API service might be unavailable in your region (Error 404). Try using a VPN.";
                        }
                        
                        DA.SetData(0, displayError);
                    }
                    else
                    {
                        DA.SetData(0, Messages.UsingPreviousImage);
                    }

                    if (_generatedImages.Count > 0)
                    {
                        foreach (var img in _generatedImages)
                        {
                            imagesList.Add(new GH_Image(img));
                        }
                    }
                    else if (_generatedImage != null)
                    {
                        imagesList.Add(new GH_Image(_generatedImage));
                    }
                    
                    if (imagesList.Count > 0)
                    {
                        DA.SetDataList(1, imagesList);
                    }
                    
                    if (!string.IsNullOrEmpty(_saveFilePath))
                    {
                        DA.SetData(2, _saveFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Precedence: a non-empty Key input when the environment flag is off; otherwise
        /// GEMINI_API_KEY; and the dialog key only when that variable is empty. Example: flag on,
        /// variable unset and a dialog key set gives the dialog key. Flag off with an empty Key
        /// input also falls through to the variable.
        /// </summary>
        private string GetApiKey(string inputKey)
        {
            if (!_useApiKeyFromEnv && !string.IsNullOrEmpty(inputKey))
                return inputKey;

            string envKey = Environment.GetEnvironmentVariable("GEMINI_API_KEY");
            
            if (string.IsNullOrEmpty(envKey) && !string.IsNullOrEmpty(_apiKey))
                return _apiKey;
            
            return envKey;
        }
        
        /// <summary>
        /// Order and case matter: [a, b] against [b, a] counts as different and, with Generate on,
        /// starts a new run.
        /// </summary>
        private bool ListsAreEqual(List<string> list1, List<string> list2)
        {
            if (list1.Count != list2.Count)
                return false;
                
            for (int i = 0; i < list1.Count; i++)
            {
                if (list1[i] != list2[i])
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Sets the text under the component after each solve: progress while running, then
        /// cancelled, error, completed or Ready. With this order an error is shown even when a
        /// stored image exists.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            base.AfterSolveInstance();

            if (_isGenerating)
            {
                Message = $"{_progressStatus} ({_progressPercentage}%)";
            }
            else if (_isGenerationCancelled)
            {
                Message = "Generation cancelled";
            }
            else if (!string.IsNullOrEmpty(_errorMessage))
            {
                Message = Messages.Error;
            }
            else if (_generatedImage != null)
            {
                Message = Messages.GenerationCompleted;
            }
            else
            {
                Message = Messages.Ready;
            }
        }

        /// <summary>
        /// Cancel is offered only while a run is active, and Force completion only once that run is
        /// at 95% or more.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            if (_isGenerating)
            {
                Menu_AppendItem(menu, "Cancel generation", CancelGenerationClicked, true);
                Menu_AppendSeparator(menu);
            }

            if (_isGenerating && _progressPercentage >= 95)
            {
                Menu_AppendItem(menu, "Force completion", (s, e) => ForceCompletionState(), true);
                Menu_AppendSeparator(menu);
            }

            // A disabled header item that only shows a title and icon above the settings.
            Menu_AppendItem(menu, "Gemini Flash Settings", null, Resources.GeminiGen_icon1_24);
            menu.Items[menu.Items.Count - 1].Enabled = false;
            Menu_AppendSeparator(menu);

            var apiSettingsMenu = Menu_AppendItem(menu, "API Settings", null, true);
            Menu_AppendItem(apiSettingsMenu.DropDown, "Use Environment Variable", UseEnvironmentVariableClicked, true, _useApiKeyFromEnv);

            var modelMenu = Menu_AppendItem(menu, "Select Model", null, true);
            foreach (string availableModel in AVAILABLE_MODELS)
            {
                // The check mark follows _currentModel, the model of the last started run.
                Menu_AppendItem(modelMenu.DropDown, availableModel, ModelSelectionClicked, true, availableModel == _currentModel);
            }
            
            // Reset to Defaults changes only the stored last-run values, not the inputs.
            var genParamsMenu = Menu_AppendItem(menu, "Generation Parameters", null, true);
            Menu_AppendItem(genParamsMenu.DropDown, "Reset to Defaults", ResetParametersClicked, true);
            
            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "View Debug Logs", ViewDebugLogsClicked, true);
            Menu_AppendSeparator(menu);

            // Clears the run flags and re-solves so the message and outputs follow the cleared
            // state.
            Menu_AppendItem(menu, "Reset Component State", (s, e) => 
            {
                ResetGenerationState();
                ExpireSolution(true);
            }, true);

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "Project Info", Menu_A_DoClick, Resources.resprj_logo1_24);
            Menu_AppendItem(menu, "About this component", Menu_D_DoClick, Resources.AboutComp_icon1_24);
        }
        
        private void Menu_info_DoClick(object sender, EventArgs e)
        {
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://toolkit-blog.example/blog/toolkit/");
            }
        }

        private void Menu_A_DoClick(object sender, EventArgs e)
        {
            if (myMenu_A = !myMenu_A)
            {
                Process.Start("https://toolkit-blog.example/blog/research-project/");
            }
        }

        private void Menu_D_DoClick(object sender, EventArgs e)
        {
            if (myMenu_D = !myMenu_D)
            {
                Process.Start("https://toolkit-blog.example/blog/v1-3-3-updates/");
            }
        }
        
        /// <summary>
        /// Joins every gemini_*.log in the temp folder into one text file and opens it in Notepad.
        /// The joined file ends in .txt, so the pattern never picks it up, and it is overwritten on
        /// each use. A log that cannot be read adds an error line instead of stopping the join.
        /// </summary>
        private void ViewDebugLogsClicked(object sender, EventArgs e)
        {
            string tempDir = Path.GetTempPath();
            var logFiles = new List<string>();
            
            try
            {
                foreach (var file in Directory.GetFiles(tempDir, "gemini_*.log"))
                {
                    logFiles.Add(file);
                }
                
                if (logFiles.Count == 0)
                {
                    MessageBox.Show("No log files found.", "Debug Logs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                string combinedLogPath = Path.Combine(tempDir, "gemini_combined_log.txt");
                using (StreamWriter writer = new StreamWriter(combinedLogPath))
                {
                    writer.WriteLine($"=== Combined log generated on {DateTime.Now} ===\n");
                    
                    foreach (var logFile in logFiles)
                    {
                        writer.WriteLine($"\n=== {Path.GetFileName(logFile)} ===\n");
                        try
                        {
                            string content = File.ReadAllText(logFile);
                            writer.WriteLine(content);
                        }
                        catch (Exception ex)
                        {
                            writer.WriteLine($"Error reading file: {ex.Message}");
                        }
                    }
                }
                
                Process.Start("notepad.exe", combinedLogPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error accessing logs: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private void CancelGenerationClicked(object sender, EventArgs e)
        {
            CancelGeneration();
        }

        private void ModelSelectionClicked(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem clickedItem)
            {
                // The menu text, which always comes from AVAILABLE_MODELS, becomes the Model input's
                // own value, so the next generate sends it (a wired Model input still wins).
                ((Grasshopper.Kernel.Parameters.Param_String)Params.Input[7]).SetPersistentData(clickedItem.Text);
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// Only the stored last-run values change; the inputs keep their values. With Generate on,
        /// the next solve starts a run if any compared input now differs from these defaults, and
        /// shows the stored result if all of them match.
        /// </summary>
        private void ResetParametersClicked(object sender, EventArgs e)
        {
            _currentModel = "gemini-2.0-flash-exp-image-generation";
            _lastTemperature = 0.4;
            _lastTopK = 32;
            _lastTopP = 1.0;
            _lastMaxTokens = 4096;
            _lastNumImages = 1;
            _lastSeed = 0;
            ExpireSolution(true);
        }

        private void UseEnvironmentVariableClicked(object sender, EventArgs e)
        {
            _useApiKeyFromEnv = !_useApiKeyFromEnv;
            ExpireSolution(true);
        }

        /// <summary>
        /// Dialog that stores the typed key in _apiKey, turns the environment flag off and
        /// re-solves; Cancel closes it without changing anything.
        /// </summary>
        private void SetApiKeyClicked(object sender, EventArgs e)
        {
            using (Form form = new Form())
            {
                form.Width = 400;
                form.Height = 150;
                form.Text = "Set Gemini API Key";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                Label label = new Label() { Text = "Enter your Gemini API Key:", Width = 380, Location = new Point(10, 10) };
                TextBox textBox = new TextBox() { Width = 380, Location = new Point(10, 40), PasswordChar = '*' };
                CheckBox showButton = new CheckBox() { Text = "Show Key", Location = new Point(10, 70), Width = 100 };
                // Show Key swaps the mask character; a PasswordChar of '\0' turns masking off in a
                // WinForms TextBox.
                showButton.CheckedChanged += (s, args) => { textBox.PasswordChar = showButton.Checked ? '\0' : '*'; };
                
                Button okButton = new Button() { Text = "OK", Location = new Point(220, 70), Width = 80 };
                Button cancelButton = new Button() { Text = "Cancel", Location = new Point(310, 70), Width = 80 };
                
                okButton.Click += (s, args) => 
                { 
                    _apiKey = textBox.Text; 
                    _useApiKeyFromEnv = false; 
                    ExpireSolution(true); 
                    form.Close(); 
                };
                
                cancelButton.Click += (s, args) => form.Close();
                
                form.Controls.Add(label);
                form.Controls.Add(textBox);
                form.Controls.Add(showButton);
                form.Controls.Add(okButton);
                form.Controls.Add(cancelButton);
                
                form.ShowDialog();
            }
        }
        
        /// <summary>
        /// Saves the main image where the user chooses. The format follows the typed extension,
        /// with PNG for anything other than jpg, jpeg or bmp, and the chosen path becomes the
        /// SavePath output.
        /// </summary>
        private void SaveImageClicked(object sender, EventArgs e)
        {
            if (_generatedImage == null) return;
            
            using (SaveFileDialog saveDialog = new SaveFileDialog())
            {
                saveDialog.Filter = "PNG Image|*.png|JPEG Image|*.jpg|BMP Image|*.bmp|All Files|*.*";
                saveDialog.Title = "Save Generated Image";
                saveDialog.DefaultExt = "png";
                saveDialog.FileName = $"GeminiRender_{DateTime.Now:yyyyMMdd_HHmmss}";
                
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string ext = Path.GetExtension(saveDialog.FileName).ToLower();
                        ImageFormat format = ImageFormat.Png;
                        
                        if (ext == ".jpg" || ext == ".jpeg") format = ImageFormat.Jpeg;
                        else if (ext == ".bmp") format = ImageFormat.Bmp;
                        
                        _generatedImage.Save(saveDialog.FileName, format);
                        _saveFilePath = saveDialog.FileName;
                        RecordUndoEvent("Save Image");
                        ExpireSolution(true);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving image: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes every stored image as a numbered PNG, _1 upward, into the chosen folder; an
        /// exception stops at that image and is reported in a message box.
        /// </summary>
        private void SaveAllImagesClicked(object sender, EventArgs e)
        {
            if (_generatedImages.Count == 0) return;
            
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "Select Folder to Save Images";
                folderDialog.ShowNewFolderButton = true;
                
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        string baseDir = folderDialog.SelectedPath;
                        string baseFileName = $"GeminiRender_{DateTime.Now:yyyyMMdd_HHmmss}";
                        
                        for (int i = 0; i < _generatedImages.Count; i++)
                        {
                            string fileName = $"{baseFileName}_{i+1}.png";
                            string filePath = Path.Combine(baseDir, fileName);
                            _generatedImages[i].Save(filePath, ImageFormat.Png);
                        }
                        
                        MessageBox.Show($"Saved {_generatedImages.Count} images to {baseDir}",
                                     "Save complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error saving images: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// quinary places the component in the fifth group of its subcategory panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quinary;

        protected override Bitmap Icon => Resources.GeminiGen_icon1_24;

        /// <summary>
        /// This GUID identifies the component in saved definitions and must stay unchanged, or
        /// saved files can no longer find it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a1b2c3d4-e5f6-7890-a1b2-c3d4e5f67891");
        
        /// <summary>
        /// Key names must match Read exactly. The API key is not written, so a shared definition
        /// file never holds it.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("UseEnvKey", _useApiKeyFromEnv);
            // Restoring _currentModel and the _last* values keeps the change test consistent after
            // reopening. _lastPrompt is not saved and starts empty, so on a newly loaded component
            // the first solve with Generate on and a prompt starts a run.
            writer.SetString("Model", _currentModel);
            writer.SetDouble("Temperature", _lastTemperature);
            writer.SetInt32("TopK", _lastTopK);
            writer.SetDouble("TopP", _lastTopP);
            writer.SetInt32("MaxTokens", _lastMaxTokens);
            writer.SetInt32("NumImages", _lastNumImages);
            writer.SetInt32("Seed", _lastSeed);
            
            return base.Write(writer);
        }
        
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Each item is read only if present, so a file lacking a key leaves that field at its
            // current value. An ApiKey item is read when a file holds one.
            if (reader.ItemExists("ApiKey"))
                _apiKey = reader.GetString("ApiKey");
                
            if (reader.ItemExists("UseEnvKey"))
                _useApiKeyFromEnv = reader.GetBoolean("UseEnvKey");
                
            if (reader.ItemExists("Model"))
                _currentModel = reader.GetString("Model");
                
            if (reader.ItemExists("Temperature"))
                _lastTemperature = reader.GetDouble("Temperature");
                
            if (reader.ItemExists("TopK"))
                _lastTopK = reader.GetInt32("TopK");
                
            if (reader.ItemExists("TopP"))
                _lastTopP = reader.GetDouble("TopP");
                
            if (reader.ItemExists("MaxTokens"))
                _lastMaxTokens = reader.GetInt32("MaxTokens");
                
            if (reader.ItemExists("NumImages"))
                _lastNumImages = reader.GetInt32("NumImages");
                
            if (reader.ItemExists("Seed"))
                _lastSeed = reader.GetInt32("Seed");
                
            return base.Read(reader);
        }

        /// <summary>
        /// Releases the worker, the component-level client and every stored bitmap, then empties
        /// the list and sets the main image to null.
        /// </summary>
        public void Dispose()
        {
            _backgroundWorker?.Dispose();
            _apiClient?.Dispose();
            
            if (_generatedImage != null)
            {
                _generatedImage.Dispose();
                _generatedImage = null;
            }
            
            foreach (var img in _generatedImages)
            {
                img?.Dispose();
            }
            _generatedImages.Clear();
            
            GC.SuppressFinalize(this);
        }
    }
}
