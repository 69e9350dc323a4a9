using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalneTix.Utils.GeminiAPI
{
    /// <summary>
    /// Client for interacting with Google's Gemini API for image generation
    /// </summary>
    public class GeminiApiClient : IDisposable
    {
        // Configuration
        // GEMINI_API_BASE_URL points the client at another endpoint (e.g. a local stand-in).
        private readonly string _apiBaseUrl = Environment.GetEnvironmentVariable("GEMINI_API_BASE_URL") ?? "https://generativelanguage.googleapis.com/v1beta";
        private readonly string _defaultModel = "gemini-2.0-flash-exp-image-generation";
        private string _apiKey = string.Empty;

        // HttpClient for API requests
        private readonly HttpClient _httpClient;
        private CancellationTokenSource _cancellationTokenSource;

        // Progress reporting
        public event EventHandler<ProgressEventArgs> ProgressChanged;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        // Status properties
        public bool IsGenerating { get; private set; }
        public int ProgressPercentage { get; private set; }
        public string CurrentStatus { get; private set; }

        /// <summary>
        /// Initializes a new instance of the GeminiApiClient class
        /// </summary>
        public GeminiApiClient()
        {
            // Initialize HttpClient with appropriate timeouts
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Image responses can take minutes, well beyond the 100-second default.
            _httpClient.Timeout = TimeSpan.FromMinutes(10); // Longer timeout for image generation

            _cancellationTokenSource = new CancellationTokenSource();

            // Initialize status
            IsGenerating = false;
            ProgressPercentage = 0;
            CurrentStatus = "Ready";
        }

        /// <summary>
        /// Updates the HttpClient timeout setting
        /// </summary>
        /// <param name="minutes">New timeout value in minutes</param>
        public void SetTimeout(int minutes)
        {
            // Values below one minute are raised to one, so 0 or -5 both give a 1-minute timeout.
            // HttpClient rejects a timeout change once it has sent a request, so call this before
            // the first request.
            _httpClient.Timeout = TimeSpan.FromMinutes(Math.Max(1, minutes));
        }

        /// <summary>
        /// Reports progress to any subscribers
        /// </summary>
        private void UpdateProgress(int percentage, string status)
        {
            ProgressPercentage = percentage;
            CurrentStatus = status;

            ProgressChanged?.Invoke(this, new ProgressEventArgs
            {
                Percentage = percentage,
                Status = status
            });
        }

        /// <summary>
        /// Cancels the current generation process
        /// </summary>
        public void CancelGeneration()
        {
            // Cancel has no effect unless a generation is marked as running.
            if (IsGenerating)
            {
                // This sets the token that the image loop and PostAsync observe. Work already sent
                // still runs until the request returns or stops.
                _cancellationTokenSource.Cancel();
                UpdateProgress(0, "Cancelled");
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Generates an architectural visualization image using Gemini API
        /// </summary>
        public async Task<ImageGenerationResult> GenerateArchiVizImageAsync(
            string prompt,
            string baseImagePath,
            List<string> assetImagePaths,
            string apiKey,
            Dictionary<string, object> generationParams = null)
        {
            // A missing base image stops the call at once, while missing asset images are dropped
            // silently below.
            if (string.IsNullOrEmpty(baseImagePath) || !File.Exists(baseImagePath))
            {
                return new ImageGenerationResult { Image = null, ErrorMessage = "L'immagine base non esiste o il percorso non è valido." };
            }

            // Verify that asset paths exist
            var validAssetPaths = new List<string>();
            // Only assets that exist on disk are counted, so the count in the prompt matches the
            // images that are actually sent.
            foreach (var assetPath in assetImagePaths)
            {
                if (File.Exists(assetPath))
                {
                    validAssetPaths.Add(assetPath);
                }
            }

            // Construct an enhanced prompt with instructions
            string enhancedPrompt = ConstructArchivizPrompt(prompt, validAssetPaths.Count);

            // Create a list with all images (base image + assets)
            var allImages = new List<string> { baseImagePath };
            // The base image always goes first, which the prompt relies on when it refers to "the
            // base image" and "the other images".
            allImages.AddRange(validAssetPaths);

            // Call the image generation endpoint with all images
            return await GenerateImageWithParamsAsync(enhancedPrompt, allImages, apiKey, generationParams);
        }

        /// <summary>
        /// Crea un prompt strutturato per la visualizzazione architettonica con Gemini API
        /// </summary>
        /// <param name="userPrompt">Il prompt dell'utente</param>
        /// <param name="assetCount">Il numero di asset inclusi</param>
        /// <returns>Un prompt completo e strutturato</returns>
        private string ConstructArchivizPrompt(string userPrompt, int assetCount)
        {
            // Create a prompt focused on combining objects into an architectural scene
            string enhancedPrompt = "Combine the base image (a room or building) with the design/furniture objects shown in the other images. Create a photorealistic integrated rendering with consistent lighting, natural shadows, and correct proportions. ";

            // Add details about the asset images
            if (assetCount > 0)
            {
                // The count states how many asset images follow the base image; with no assets
                // this sentence is left out.
                enhancedPrompt += $"Integrate all {assetCount} design/furniture elements shown in the other images. ";
            }

            return enhancedPrompt + " " + userPrompt;
        }

        /// <summary>
        /// Generates an image using Gemini API with specified parameters
        /// </summary>
        public async Task<ImageGenerationResult> GenerateImageWithParamsAsync(
             string prompt,
             List<string> imagePaths,
             string apiKey,
             Dictionary<string, object> generationParams = null)
        {
            // Reset the cancellation token
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            IsGenerating = true;
            UpdateProgress(0, "Initializing");

            try
            {
                // Extract model from parameters, if provided
                string modelToUse = _defaultModel;
                // The model override is used only when the value is a string; any other type falls
                // back to the default model.
                if (generationParams != null && generationParams.ContainsKey("model"))
                {
                    if (generationParams["model"] is string modelName)
                    {
                        modelToUse = modelName;
                    }
                }

                // Prepare the request parameters
                UpdateProgress(5, "Preparing images");

                // Convert images to base64 and prepare content parts
                var contentParts = new List<object>();

                // Add prompt explicitly requesting generation
                string explicitPrompt = $"GENERATE A NEW IMAGE: {prompt}";
                contentParts.Add(new { text = explicitPrompt });

                // Add images
                UpdateProgress(10, "Processing reference images");
                int processed = 0;
                int totalAssets = imagePaths.Count;

                foreach (var imagePath in imagePaths)
                {
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return new ImageGenerationResult { Image = null, ErrorMessage = "Generation was cancelled" };
                    }

                    // Paths that do not exist are skipped here without an error and do not count
                    // toward progress.
                    if (File.Exists(imagePath))
                    {
                        try
                        {
                            byte[] imageBytes = File.ReadAllBytes(imagePath);
                            string imageBase64 = Convert.ToBase64String(imageBytes);
                            // Any extension other than .png, .webp or .gif is sent as JPEG, .bmp
                            // included.
                            string mimeType = "image/jpeg"; // Default

                            // Determine MIME type based on file extension
                            string extension = Path.GetExtension(imagePath).ToLower();
                            if (extension == ".png") mimeType = "image/png";
                            else if (extension == ".webp") mimeType = "image/webp";
                            else if (extension == ".gif") mimeType = "image/gif";

                            contentParts.Add(new
                            {
                                inlineData = new
                                {
                                    mimeType = mimeType,
                                    data = imageBase64
                                }
                            });

                            // Update progress proportionally
                            processed++;
                            // Progress here runs from 10 to 30 in proportion to images read; with
                            // 3 paths the first two give 10 + 20/3 = 16 and 10 + 40/3 = 23, by
                            // integer division. Paths that are missing or fail to read are not
                            // counted, so the value can stop short of 30.
                            int progressPercent = 10 + ((processed * 20) / Math.Max(1, totalAssets));
                            UpdateProgress(progressPercent, $"Processed image {processed} of {totalAssets}");
                        }
                        catch (Exception ex)
                        {
                            // Log the error but continue with other images
                            Console.WriteLine($"Error processing image {imagePath}: {ex.Message}");
                            // Continue with other images
                        }
                    }
                }

                // Prepare request parameters with correct structure
                var generationConfig = new Dictionary<string, object>
                {
                    { "temperature", 1.0 },
                    { "topK", 32 },
                    { "topP", 0.95 },
                    { "maxOutputTokens", 2048 },
                    // Include aspecific parameters for image generation
                    { "responseModalities", new[] { "Text", "Image" } }
                };

                // Update the progress
                UpdateProgress(30, "Building request");

                // Apply custom parameters, if any
                if (generationParams != null)
                {
                    // Write to log for debug
                    string requestLog = Path.Combine(Path.GetTempPath(), "gemini_api_params.log");
                    File.AppendAllText(requestLog, $"{DateTime.Now}: API parameters received:\n");

                    // Convert parameters to generationConfig
                    foreach (var param in generationParams)
                    {
                        File.AppendAllText(requestLog, $"  {param.Key}: {param.Value}\n");

                        // Skip model, it is not part of generationConfig
                        if (param.Key == "model")
                        {
                            File.AppendAllText(requestLog, $"    Skipping 'model' parameter as it's not part of generationConfig\n");
                            continue;
                        }

                        // Map numImages to candidateCount for API
                        if (param.Key == "numImages")
                        {
                            // numImages is sent to the service as candidateCount, which asks for
                            // several candidates in one response.
                            generationConfig["candidateCount"] = param.Value;
                            File.AppendAllText(requestLog, $"    Mapped 'numImages' to 'candidateCount': {param.Value}\n");
                        }
                        else
                        {
                            // Caller values replace the defaults above. Unknown keys are passed
                            // through as they stand, so a misspelled key reaches the service
                            // unchanged.
                            if (generationConfig.ContainsKey(param.Key))
                            {
                                generationConfig[param.Key] = param.Value;
                                File.AppendAllText(requestLog, $"    Overriding default value\n");
                            }
                            else
                            {
                                generationConfig.Add(param.Key, param.Value);
                                File.AppendAllText(requestLog, $"    Adding new parameter\n");
                            }
                        }
                    }

                    // Verify final state of the configuration
                    File.AppendAllText(requestLog, $"{DateTime.Now}: Final API configuration:\n");
                    foreach (var param in generationConfig)
                    {
                        File.AppendAllText(requestLog, $"  {param.Key}: {param.Value}\n");
                    }
                }

                // Use the custom seed, if specified
                if (generationParams?.ContainsKey("seed") == true && (int)generationParams["seed"] > 0)
                {
                    // The seed is applied only when it is positive; zero or a negative value
                    // leaves the service to choose.
                    generationConfig["seed"] = generationParams["seed"];
                }

                // Define safety settings
                var safetySettings = new List<object>
                {
                    new { category = "HARM_CATEGORY_HARASSMENT", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_HATE_SPEECH", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_SEXUALLY_EXPLICIT", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_DANGEROUS_CONTENT", threshold = "BLOCK_NONE" }
                };

                // FIX THE PROMPT TO BE EVEN MORE SPECIFIC AND DIRECT
                // The problem occurs because the AI interprets images as parts of a "prompt"
                // so it reads them instead of generating a new one

                // Modify the explicit prompt by emphasizing the instruction to generate the image
                string improvedPrompt = $"GENERATE A NEW IMAGE (NOT TEXT). Create an image that combines all the elements shown, without describing or commenting. Return ONLY the generated image. {explicitPrompt}";

                // Create new contentParts with the modified prompt
                var newContentParts = new List<object>();
                newContentParts.Add(new { text = improvedPrompt });

                // Add all images again (skipping the first element that was the old prompt)
                newContentParts.AddRange(contentParts.Skip(1));

                var requestBody = new
                {
                    contents = new[]
                    {
            new
            {
                parts = newContentParts
            }
        },
                    safetySettings = safetySettings,
                    generationConfig = generationConfig
                };

                // Serialize to JSON
                var jsonContent = JsonConvert.SerializeObject(requestBody, new JsonSerializerSettings
                {
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });

                var content = new StringContent(jsonContent, System.Text.Encoding.UTF8, "application/json");

                // Send the request
                UpdateProgress(40, "Sending request to Gemini API");
                string endpoint = $"{_apiBaseUrl}/models/{modelToUse}:generateContent?key={apiKey}";

                // The logged URL leaves out the query string, so the key does not appear in this
                // console line.
                Console.WriteLine($"Request to: {_apiBaseUrl}/models/{modelToUse}:generateContent");
                Console.WriteLine($"Request content: {jsonContent}");

                // Save request to file for debug
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "gemini_request.json"), jsonContent);

                // Send the request asynchronously
                var response = await _httpClient.PostAsync(endpoint, content, _cancellationTokenSource.Token);

                // Parse the response
                UpdateProgress(60, "Processing API response");
                string responseContent = await response.Content.ReadAsStringAsync();

                Console.WriteLine($"Response status: {response.StatusCode}");
                Console.WriteLine($"Response content: {responseContent}");

                // Save complete response for debugging
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "gemini_response.json"), responseContent);

                // VISUALIZZIAMO LA STRUTTURA COMPLETA DELLA RISPOSTA
                try
                {
                    // Deserializza la risposta completa per visualizzare tutti i campi
                    var fullResponse = JsonConvert.DeserializeObject<dynamic>(responseContent);
                    Console.WriteLine("==== COMPLETE RESPONSE STRUCTURE ====");
                    DumpStructure(fullResponse, 0);

                    // Cerchiamo esplicitamente inlineData nella prima parte del primo candidato
                    if (fullResponse.candidates != null &&
                        fullResponse.candidates.Count > 0)
                    {
                        var firstCandidate = fullResponse.candidates[0];
                        if (firstCandidate.content != null &&
                            firstCandidate.content.parts != null &&
                            firstCandidate.content.parts.Count > 0)
                        {
                            var part = firstCandidate.content.parts[0];
                            if (part.inlineData != null)
                            {
                                Console.WriteLine("FOUND inlineData!");

                                // Stampa le chiavi di inlineData senza usare Keys
                                Console.WriteLine("Keys in inlineData: " +
                                    string.Join(", ", ((JObject)part.inlineData).Properties().Select(p => p.Name)));

                                // Only the snake_case key is printed, so a camelCase mimeType does
                                // not appear on this line.
                                if (part.inlineData.mime_type != null)
                                {
                                    Console.WriteLine(string.Format("mime_type: {0}", part.inlineData.mime_type));
                                }

                                if (part.inlineData.data != null)
                                {
                                    string dataStr = part.inlineData.data.ToString();
                                    Console.WriteLine($"data length: {dataStr.Length}");
                                    if (dataStr.Length > 0)
                                    {
                                        // The preview is capped at 50 characters so the console
                                        // does not receive the whole image.
                                        Console.WriteLine($"data preview: {dataStr.Substring(0, Math.Min(50, dataStr.Length))}...");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error dumping structure: {ex.Message}");
                }

                // Check for API errors
                if (!response.IsSuccessStatusCode)
                {
                    UpdateProgress(0, "Error in API response");
                    return new ImageGenerationResult
                    {
                        Image = null,
                        ErrorMessage = $"API Error ({response.StatusCode}): {responseContent}",
                        RawResponse = responseContent
                    };
                }

                // Process the successful response
                UpdateProgress(70, "Parsing response");

                // IMPORT a MORE FLEXIBLE APPROACH for parsing the response
                var responseData = JsonConvert.DeserializeObject<dynamic>(responseContent);

                // Attempt to extract the generated image
                try
                {
                    UpdateProgress(80, "Extracting generated image");

                    // Create result object for images
                    var result = new ImageGenerationResult
                    {
                        RawResponse = responseContent
                    };

                    // Verify if the response has the expected structure with candidates
                    if (responseData.candidates != null)
                    {
                        // Iterate on all candidates to find the image
                        List<Bitmap> allGeneratedBitmaps = new List<Bitmap>();
                        int candidateIndex = 0;

                        foreach (var candidate in responseData.candidates)
                        {
                            candidateIndex++;

                            // Check if candidate has content and parts
                            if (candidate.content != null && candidate.content.parts != null)
                            {
                                foreach (var part in candidate.content.parts)
                                {
                                    // Cerca nella parte inlineData (questo è il formato che l'API sta utilizzando)
                                    if (part.inlineData != null)
                                    {
                                        try
                                        {
                                            // Only the snake_case "mime_type" key is read here. A
                                            // camelCase response leaves mimeType null, and the
                                            // empty-MIME rule below still accepts the data.
                                            string mimeType = part.inlineData.mime_type?.ToString();
                                            string data = part.inlineData.data?.ToString();

                                            // A part is accepted when it carries data and either
                                            // has no MIME type or one starting with "image/".
                                            // Text-only parts and other media types are skipped.
                                            if (!string.IsNullOrEmpty(data) && (string.IsNullOrEmpty(mimeType) || mimeType.StartsWith("image/")))
                                            {
                                                // The base64 data might contain a prefix "data:image/xyz;base64," to remove
                                                if (data.Contains("base64,"))
                                                {
                                                    // Only the text after the first "base64," marker is
                                                    // kept, so a data URI prefix such as
                                                    // "data:image/png;base64," is dropped before
                                                    // decoding.
                                                    data = data.Split(new[] { "base64," }, StringSplitOptions.None)[1];
                                                }

                                                try
                                                {
                                                    // Prova a convertire il base64
                                                    byte[] imageBytes = Convert.FromBase64String(data);
                                                    Console.WriteLine($"Successfully converted base64 to {imageBytes.Length} bytes");

                                                    // Salva l'immagine su disco per debug
                                                    string debugPath = Path.Combine(Path.GetTempPath(), $"gemini_image_debug_{candidateIndex}.jpg");
                                                    File.WriteAllBytes(debugPath, imageBytes);
                                                    Console.WriteLine($"Saved debug image to {debugPath}");

                                                    using (var ms = new MemoryStream(imageBytes))
                                                    using (var loaded = new Bitmap(ms))
                                                    {
                                                        var bitmap = new Bitmap(loaded);

                                                        Console.WriteLine($"Created Bitmap: {bitmap.Width}x{bitmap.Height}");

                                                        allGeneratedBitmaps.Add(bitmap);

                                                        // Aggiungi informazioni di debug al log
                                                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "gemini_images.log"),
                                                            $"{DateTime.Now}: Generated image {candidateIndex} - {bitmap.Width}x{bitmap.Height}\n");
                                                    }
                                                }
                                                catch (Exception innerEx)
                                                {
                                                    Console.WriteLine($"Error in conversion or image creation: {innerEx.Message}");
                                                    Console.WriteLine($"StackTrace: {innerEx.StackTrace}");
                                                }
                                            }
                                            else
                                            {
                                                Console.WriteLine($"Invalid image data. mimeType: {mimeType}, data length: {data?.Length.ToString() ?? "null"}");
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Error extracting data from inlineData: {ex.Message}");
                                            Console.WriteLine($"StackTrace: {ex.StackTrace}");
                                        }
                                    }
                                }
                            }
                        }

                        // If images were generated, we'll return them
                        if (allGeneratedBitmaps.Count > 0)
                        {
                            // Image is the first bitmap found and Images holds all of them.
                            // Callers that only read Image ignore the rest.
                            result.Image = allGeneratedBitmaps[0];
                            result.Images = allGeneratedBitmaps;

                            UpdateProgress(100, "Image generation completed");
                            IsGenerating = false;
                            return result;
                        }
                    }

                    // If we don't find the image, return the response in diagnostic format
                    string textContent = ""; // Collect potential text responses

                    // Try to extract the text response for debugging
                    foreach (var candidate in responseData.candidates)
                    {
                        if (candidate.content != null && candidate.content.parts != null)
                        {
                            foreach (var part in candidate.content.parts)
                            {
                                if (part.text != null)
                                {
                                    textContent += part.text.ToString() + "\n";
                                }
                            }
                        }
                    }

                    IsGenerating = false;
                    UpdateProgress(0, "No image found in response");
                    return new ImageGenerationResult
                    {
                        Image = null,
                        ErrorMessage = "No image found in the response. Text response: " + textContent,
                        RawResponse = responseContent
                    };
                }
                catch (Exception ex)
                {
                    IsGenerating = false;
                    UpdateProgress(0, "Error parsing response");
                    ErrorOccurred?.Invoke(this, new ErrorEventArgs
                    {
                        Message = ex.Message,
                        Exception = ex
                    });
                    return new ImageGenerationResult
                    {
                        Image = null,
                        ErrorMessage = $"Error parsing response: {ex.Message}",
                        RawResponse = responseContent
                    };
                }
            }
            catch (OperationCanceledException)
            {
                IsGenerating = false;
                UpdateProgress(0, "Generation cancelled");
                return new ImageGenerationResult
                {
                    Image = null,
                    ErrorMessage = "Generation was cancelled by the user"
                };
            }
            catch (Exception ex)
            {
                IsGenerating = false;
                UpdateProgress(0, "Error during generation");
                ErrorOccurred?.Invoke(this, new ErrorEventArgs
                {
                    Message = ex.Message,
                    Exception = ex
                });

                Console.WriteLine($"Error during API call: {ex.Message}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }

                return new ImageGenerationResult
                {
                    Image = null,
                    ErrorMessage = $"Error during API call: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Generates multiple images by sending concurrent requests to the API
        /// </summary>
        /// <param name="prompt">The generation prompt</param>
        /// <param name="imagePaths">The paths of the images to use as reference</param>
        /// <param name="apiKey">The API key</param>
        /// <param name="numberOfImages">The number of images to generate</param>
        /// <param name="generationParams">Custom generation parameters</param>
        /// <returns>Result with all generated images</returns>
        public async Task<ImageGenerationResult> GenerateMultipleImagesAsync(
            string prompt,
            List<string> imagePaths,
            string apiKey,
            int numberOfImages,
            Dictionary<string, object> generationParams = null)
        {
            // Create a container for the results
            var batchResult = new ImageGenerationResult
            {
                Images = new List<Bitmap>()
            };

            // Reset the cancellation token
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                // Same reset as in the single-image path. Without it, a cancel from an earlier run
                // would end this batch before its first image.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            IsGenerating = true;
            UpdateProgress(0, "Initializing batch generation");

            // Prepare parameters for individual generations
            Dictionary<string, object> singleImageParams;

            if (generationParams != null)
            {
                // Copy user-specified parameters
                singleImageParams = new Dictionary<string, object>(generationParams);

                // Remove settings incompatible with single image
                if (singleImageParams.ContainsKey("candidateCount"))
                    singleImageParams.Remove("candidateCount");

                // numImages is removed because the single-image path maps it to candidateCount.
                // Each call in this loop must ask for one candidate only.
                if (singleImageParams.ContainsKey("numImages"))
                    singleImageParams.Remove("numImages");
            }
            else
            {
                singleImageParams = new Dictionary<string, object>();
            }

            // Log for debugging
            string batchLog = Path.Combine(Path.GetTempPath(), "gemini_batch_generation.log");
            File.AppendAllText(batchLog, $"{DateTime.Now}: Starting batch generation of {numberOfImages} images\n");

            // Generate each image separately
            for (int i = 0; i < numberOfImages; i++)
            {
                // Verifica se è stata richiesta la cancellazione
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    batchResult.ErrorMessage = "Generation was cancelled";
                    return batchResult;
                }

                // Aggiorna il progresso generale
                UpdateProgress(5 + (i * 95 / numberOfImages), $"Generating image {i + 1} of {numberOfImages}");

                // Aggiungi variazione al prompt se necessario
                string variedPrompt = prompt;
                // The first image keeps the prompt unchanged. Later ones get a " (variation N)"
                // suffix, with N counting from 2.
                if (i > 0)
                {
                    // Piccola variazione per ogni immagine successiva
                    variedPrompt = $"{prompt} (variation {i + 1})";
                }

                // Usa seed changing se necessario
                if (!singleImageParams.ContainsKey("seed") && i > 0)
                {
                    // Genera un seed casuale per ogni immagine successiva
                    Random rnd = new Random(DateTime.Now.Millisecond + i * 1000);
                    // The seed is drawn from 1 to 9999, which keeps it above the zero threshold
                    // that the single-image path checks before adding a seed to generationConfig.
                    singleImageParams["seed"] = rnd.Next(1, 10000);

                    File.AppendAllText(batchLog, $"{DateTime.Now}: Image {i + 1} using seed: {singleImageParams["seed"]}\n");
                }

                // Genera l'immagine
                try
                {
                    var result = await GenerateImageWithParamsAsync(
                        variedPrompt,
                        imagePaths,
                        apiKey,
                        singleImageParams);

                    // Aggiungi l'immagine generata se tutto è andato bene
                    if (result.Image != null)
                    {
                        // Only the first image of each call is collected, even when that call
                        // returned several candidates.
                        batchResult.Images.Add(result.Image);
                        File.AppendAllText(batchLog, $"{DateTime.Now}: Successfully generated image {i + 1}\n");

                        // Se è la prima immagine, usa un riferimento anche nel risultato principale
                        if (i == 0)
                        {
                            // Image mirrors the first element of Images only when the first call
                            // succeeds. If image 1 fails, Image stays null while Images can still
                            // hold later results.
                            batchResult.Image = result.Image;
                        }
                    }
                    else
                    {
                        File.AppendAllText(batchLog, $"{DateTime.Now}: Failed to generate image {i + 1}: {result.ErrorMessage}\n");
                    }
                }
                catch (Exception ex)
                {
                    File.AppendAllText(batchLog, $"{DateTime.Now}: Exception generating image {i + 1}: {ex.Message}\n");
                    // Continua con la prossima immagine invece di fermarti all'errore
                }
            }

            UpdateProgress(100, "Batch generation completed");
            IsGenerating = false;

            // Verifica se abbiamo generato almeno un'immagine
            if (batchResult.Images.Count == 0)
            {
                batchResult.ErrorMessage = "Failed to generate any images in the batch";
                return batchResult;
            }

            // Aggiorna il log
            File.AppendAllText(batchLog, $"{DateTime.Now}: Batch generation completed. Generated {batchResult.Images.Count} of {numberOfImages} requested images\n");

            return batchResult;
        }

        /// <summary>
        /// Method to verify available models
        /// </summary>
        public async Task<string> CheckAvailableModelsAsync(string apiKey)
        {
            try
            {
                string url = $"{_apiBaseUrl}/models?key={apiKey}";
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                string responseContent = await response.Content.ReadAsStringAsync();

                // Save to file for analysis
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "gemini_models.json"), responseContent);

                // Print the result to console
                Console.WriteLine($"Available models response: {responseContent}");

                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error checking models: {ex.Message}";
            }
        }

        /// <summary>
        /// Internal method to dump the JSON structure for debugging
        /// </summary>
        private void DumpStructure(object obj, int level)
        {
            string indent = new string(' ', level * 2);

            if (obj is JObject jObj)
            {
                foreach (var prop in jObj.Properties())
                {
                    // Only scalar values are printed inline. Objects and arrays print an empty
                    // value and are expanded on the following lines.
                    Console.WriteLine($"{indent}{prop.Name}: {(prop.Value.Type == JTokenType.Object || prop.Value.Type == JTokenType.Array ? "" : prop.Value.ToString())}");

                    // Profondità maggiore per inlineData
                    if (prop.Name == "inlineData")
                    {
                        // inlineData gets its own summary so that the long base64 data is shown as
                        // a length and a 50-character preview.
                        if (prop.Value["mime_type"] != null)
                        {
                            Console.WriteLine($"{indent}  inlineData.mime_type: {prop.Value["mime_type"]}");
                        }

                        if (prop.Value["data"] != null)
                        {
                            string data = prop.Value["data"].ToString();
                            Console.WriteLine($"{indent}  inlineData.data length: {data.Length} characters");

                            if (data.Length > 0)
                            {
                                Console.WriteLine($"{indent}  inlineData.data preview: {data.Substring(0, Math.Min(50, data.Length))}...");
                            }
                        }
                    }

                    if (prop.Value.Type == JTokenType.Object)
                    {
                        DumpStructure(prop.Value, level + 1);
                    }
                    else if (prop.Value.Type == JTokenType.Array)
                    {
                        Console.WriteLine($"{indent}  [Array with {((JArray)prop.Value).Count} elements]");
                        foreach (var item in (JArray)prop.Value)
                        {
                            // Items of an array property are indented two levels, one for the
                            // property and one for the "[Array...]" line above them.
                            DumpStructure(item, level + 2);
                        }
                    }
                }
            }
            else if (obj is JArray jArr)
            {
                Console.WriteLine($"{indent}[Array with {jArr.Count} elements]");
                foreach (var item in jArr)
                {
                    DumpStructure(item, level + 1);
                }
            }
        }

        /// <summary>
        /// Dispose resources when object is no longer needed
        /// </summary>
        public void Dispose()
        {
            // Disposing the HttpClient ends the instance; any later call fails.
            _cancellationTokenSource?.Dispose();
            _httpClient?.Dispose();
        }

        public void SetApiKey(string apiKey)
        {
            _apiKey = apiKey;
        }

        /// <summary>
        /// Edits an image using the Gemini 2.5 Flash Image model
        /// </summary>
        public async Task<ImageGenerationResult> EditImageAsync(
            string modelName,
            string prompt,
            List<string> imagePaths,
            string aspectRatio = "1:1")
        {
            // Success starts false and becomes true only after a bitmap is built. Every early
            // return leaves it false with a message.
            var result = new ImageGenerationResult { Success = false, ErrorMessage = string.Empty };

            try
            {
                // Report progress
                OnProgressChanged(10, "Loading images...");

                // Validate inputs
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    result.ErrorMessage = "Prompt cannot be empty";
                    return result;
                }

                if (imagePaths == null || imagePaths.Count == 0)
                {
                    result.ErrorMessage = "At least one image is required";
                    return result;
                }

                // Imposta un limite ragionevole per le immagini
                if (imagePaths.Count > 3)
                {
                    result.ErrorMessage = "Maximum 3 images allowed";
                    return result;
                }

                // Verifica che tutti i percorsi delle immagini siano validi
                foreach (var path in imagePaths)
                {
                    if (!File.Exists(path))
                    {
                        result.ErrorMessage = $"Image not found: {path}";
                        return result;
                    }
                }

                // Report progress
                OnProgressChanged(20, "Encoding images...");

                // Build request payload using camelCase consistently
                var requestPayload = BuildNanoBananaRequestPayload(prompt, imagePaths, aspectRatio);

                // Report progress
                OnProgressChanged(40, "Sending request to Gemini API...");

                // Make API request - Utilizza la chiave dall'istanza se disponibile
                string apiKeyToUse = !string.IsNullOrEmpty(_apiKey) ? _apiKey : Environment.GetEnvironmentVariable("GEMINI_API_KEY");

                if (string.IsNullOrEmpty(apiKeyToUse))
                {
                    result.ErrorMessage = "API key not set";
                    return result;
                }

                // Usa il modello specificato dall'utente
                var endpoint = $"{_apiBaseUrl}/models/{modelName}:generateContent?key={apiKeyToUse}";

                var content = new StringContent(requestPayload, System.Text.Encoding.UTF8, "application/json");

                // Report progress
                OnProgressChanged(50, "Waiting for API response...");

                // Send request
                var response = await _httpClient.PostAsync(endpoint, content);
                var responseContent = await response.Content.ReadAsStringAsync();

                // Save request and response for debugging
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "nano_banana_request.json"), requestPayload);
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "nano_banana_response.json"), responseContent);

                // Check response
                if (!response.IsSuccessStatusCode)
                {
                    result.ErrorMessage = $"API Error: {response.StatusCode} - {responseContent}";
                    OnErrorOccurred(result.ErrorMessage);
                    return result;
                }

                // Report progress
                OnProgressChanged(70, "Processing response...");

                // Process response
                var jsonResponse = JObject.Parse(responseContent);

                // Try both data formats (the API might return either snake_case or camelCase)
                var imageData = ExtractImageFromNanoBananaResponse(jsonResponse);

                if (imageData != null)
                {
                    // Report progress
                    OnProgressChanged(90, "Converting image...");

                    // Convert base64 to image
                    var imageBytes = Convert.FromBase64String(imageData);
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        result.Image = new Bitmap(ms);
                    }

                    result.Success = true;
                    OnProgressChanged(100, "Image editing completed");
                }
                else
                {
                    result.ErrorMessage = "No image data found in API response";
                    OnErrorOccurred(result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Exception: {ex.Message}";
                OnErrorOccurred(result.ErrorMessage);
            }

            return result;
        }

        /// <summary>
        /// Build request payload for Nano Banana - Using exact format from working sample
        /// </summary>
        private string BuildNanoBananaRequestPayload(string prompt, List<string> imagePaths, string aspectRatio)
        {
            var requestBody = new JObject();

            // Create contents array
            var contentsArray = new JArray();

            // Create the main content object
            var contentObject = new JObject();

            // Create parts array inside content
            var partsArray = new JArray();

            // Add text part (using the format from the working sample)
            partsArray.Add(new JObject
            {
                ["text"] = prompt
            });

            // Add image parts
            foreach (var path in imagePaths)
            {
                var mimeType = GetMimeTypeFromPath(path);
                var base64Data = ConvertImageToBase64(path);

                partsArray.Add(new JObject
                {
                    ["inline_data"] = new JObject
                    {
                        ["mime_type"] = mimeType,
                        ["data"] = base64Data
                    }
                });
            }

            // Assemble the content object
            contentObject["parts"] = partsArray;
            contentsArray.Add(contentObject);
            requestBody["contents"] = contentsArray;

            // Configura la generazione
            var configObject = new JObject();

            // A 1:1 ratio, or no ratio at all, leaves out imageConfig so the service uses its
            // default framing.
            if (!string.IsNullOrEmpty(aspectRatio) && aspectRatio != "1:1")
            {
                configObject["imageConfig"] = new JObject
                {
                    ["aspectRatio"] = aspectRatio
                };
            }

            // Aggiungi la parte responseModalities a livello di generationConfig, non di imageConfig
            configObject["responseModalities"] = new JArray { "IMAGE" };

            requestBody["generationConfig"] = configObject;

            // Convert to string
            return requestBody.ToString(Formatting.None);
        }

        /// <summary>
        /// Extract image from Nano Banana response
        /// </summary>
        private string ExtractImageFromNanoBananaResponse(JObject response)
        {
            try
            {
                // Get candidates array
                if (!(response["candidates"] is JArray candidates) || candidates.Count == 0)
                    return null;

                // Get first candidate
                if (!(candidates[0] is JObject firstCandidate))
                    return null;

                // Get content object
                if (!(firstCandidate["content"] is JObject content))
                    return null;

                // Get parts array
                if (!(content["parts"] is JArray parts) || parts.Count == 0)
                    return null;

                // Look for image data in either snake_case or camelCase format
                foreach (var part in parts)
                {
                    // Handle both potential response formats (inline_data or inlineData)
                    var inlineData = part["inline_data"] ?? part["inlineData"];
                    if (inlineData != null)
                    {
                        var data = inlineData["data"]?.ToString();
                        if (!string.IsNullOrEmpty(data))
                        {
                            return data;
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                // Unexpected failures are reported through the event and then treated the same as
                // no image.
                OnErrorOccurred($"Error extracting image from response: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Convert image file to base64 string
        /// </summary>
        private string ConvertImageToBase64(string imagePath)
        {
            var bytes = File.ReadAllBytes(imagePath);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Get MIME type from file path
        /// </summary>
        private string GetMimeTypeFromPath(string path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();

            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".webp":
                    return "image/webp";
                case ".bmp":
                    return "image/bmp";
                default:
                    // Unknown or missing extensions are sent as JPEG whatever the real file
                    // content is.
                    return "image/jpeg"; // Default to JPEG
            }
        }

        /// <summary>
        /// Trigger progress event
        /// </summary>
        private void OnProgressChanged(int percentage, string status)
        {
            // Unlike UpdateProgress, this leaves ProgressPercentage and CurrentStatus unchanged.
            ProgressChanged?.Invoke(this, new ProgressEventArgs { Percentage = percentage, Status = status });
        }

        /// <summary>
        /// Trigger error event
        /// </summary>
        private void OnErrorOccurred(string message)
        {
            // Errors raised this way carry only a message; Exception stays null.
            ErrorOccurred?.Invoke(this, new ErrorEventArgs { Message = message });
        }

        /// <summary>
        /// Event arguments for progress reporting
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public int Percentage { get; set; }
            public string Status { get; set; }
        }

        /// <summary>
        /// Event arguments for error reporting
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            public string Message { get; set; }
            /// <summary>
            /// Null when the error was raised from a message alone, as in the editing path.
            /// </summary>
            public Exception Exception { get; set; }
        }
    }
}
