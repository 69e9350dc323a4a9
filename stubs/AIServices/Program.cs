// Stand-in for the AI services GalneTix calls: the Stable Diffusion web UI API on 127.0.0.1:7860 and the Gemini / OpenAI image APIs on a second loopback port. Entry point, HTTP plumbing and the cloud routes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIServices
{
    /// <summary>
    /// Usage: AIServices.exe [--sd-port N] [--cloud-port N] [--step-ms N]. Runs until killed.
    /// </summary>
    internal static class Program
    {
        private static int _sdPort = 7860;
        private static int _cloudPort = 7861;

        private static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                int value;
                if (!int.TryParse(args[i + 1], out value))
                {
                    Console.Error.WriteLine($"AIServices: {args[i]} needs a number");
                    return 2;
                }
                switch (args[i])
                {
                    case "--sd-port":
                        _sdPort = value;
                        break;
                    case "--cloud-port":
                        _cloudPort = value;
                        break;
                    case "--step-ms":
                        SdWebUi.StepMs = Math.Max(0, value);
                        break;
                    default:
                        Console.Error.WriteLine($"AIServices: unknown option {args[i]}");
                        return 2;
                }
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_sdPort}/");
            listener.Prefixes.Add($"http://127.0.0.1:{_cloudPort}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("AIServices: cannot listen: " + ex.Message);
                return 1;
            }
            Console.WriteLine($"AIServices listening on http://127.0.0.1:{_sdPort}/ (Stable Diffusion web UI API) and http://127.0.0.1:{_cloudPort}/ (Gemini /v1beta, OpenAI /v1)");

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private static void Serve(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod;
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            bool sd = ctx.Request.LocalEndPoint.Port == _sdPort;
            try
            {
                bool handled = sd ? SdWebUi.Handle(ctx, method, path) : Cloud.Handle(ctx, method, path);
                if (!handled)
                {
                    Http.Send(ctx, 404, sd
                        ? new JObject { ["detail"] = "Not Found" }
                        : Cloud.GoogleError(404, $"The requested URL {path} was not found on this server.", "NOT_FOUND"));
                }
            }
            catch (JsonException ex)
            {
                Http.Send(ctx, sd ? 422 : 400, sd
                    ? new JObject { ["detail"] = new JArray { new JObject { ["type"] = "json_invalid", ["msg"] = ex.Message } } }
                    : Cloud.GoogleError(400, "Invalid JSON payload received. " + ex.Message, "INVALID_ARGUMENT"));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"AIServices: {method} {path}: {ex}");
                Http.Send(ctx, 500, new JObject { ["error"] = ex.GetType().Name, ["detail"] = "", ["body"] = "", ["errors"] = ex.Message });
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method} {ctx.Request.Url.Port}{path} -> {ctx.Response.StatusCode}");
        }
    }

    internal static class Http
    {
        /// <summary>
        /// The request body as a JSON object (an empty object for an empty body).
        /// </summary>
        public static JObject ReadJson(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(body))
            {
                return new JObject();
            }
            JToken token = JToken.Parse(body);
            if (!(token is JObject))
            {
                throw new JsonReaderException("the body must be a JSON object");
            }
            return (JObject)token;
        }

        public static void Send(HttpListenerContext ctx, int status, JToken json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                // The client went away; nothing to answer.
                Console.WriteLine("AIServices: reply not sent: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Stand-in for the Gemini API (POST /v1beta/models/{model}:generateContent) and the
    /// OpenAI Images API (POST /v1/images/generations).
    /// </summary>
    internal static class Cloud
    {
        private static readonly Regex GenerateRoute = new Regex(@"^/v1beta/models/([^/:]+):generateContent$");

        // Gemini 2.5 Flash Image output sizes per aspect ratio.
        private static readonly Dictionary<string, Size> GeminiSizes = new Dictionary<string, Size>
        {
            ["1:1"] = new Size(1024, 1024), ["2:3"] = new Size(832, 1248), ["3:2"] = new Size(1248, 832),
            ["3:4"] = new Size(864, 1184), ["4:3"] = new Size(1184, 864), ["4:5"] = new Size(896, 1152),
            ["5:4"] = new Size(1152, 896), ["9:16"] = new Size(768, 1344), ["16:9"] = new Size(1344, 768),
            ["21:9"] = new Size(1536, 672),
        };

        // DALL-E 2, the model used when a request names none.
        private static readonly string[] OpenAiSizes = { "256x256", "512x512", "1024x1024" };

        public static bool Handle(HttpListenerContext ctx, string method, string path)
        {
            Match match = GenerateRoute.Match(path);
            if (method == "POST" && match.Success)
            {
                GenerateContent(ctx, match.Groups[1].Value);
                return true;
            }
            if (method == "POST" && path == "/v1/images/generations")
            {
                ImagesGenerations(ctx);
                return true;
            }
            return false;
        }

        public static JObject GoogleError(int code, string message, string status)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["status"] = status } };
        }

        /// <summary>
        /// The key from ?key=; without one, sends the 403 and returns null.
        /// </summary>
        private static string GoogleKey(HttpListenerContext ctx)
        {
            // Any non-empty key is accepted, and only the key query parameter is read; the Gemini
            // API also takes the key in the x-goog-api-key header and rejects keys it does not
            // know, and this stub does neither.
            string key = ctx.Request.QueryString["key"];
            if (string.IsNullOrEmpty(key))
            {
                Http.Send(ctx, 403, GoogleError(403, "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API.", "PERMISSION_DENIED"));
                return null;
            }
            return key;
        }

        /// <summary>
        /// Gemini generateContent: one candidate per candidateCount, each with an optional text
        /// part and an inlineData PNG. Without sent images the PNG is drawn from the prompt; with
        /// images it is an edit of the first one (cropped to the aspect ratio, later images
        /// blended in, tinted by the drawing of the prompt).
        /// </summary>
        private static void GenerateContent(HttpListenerContext ctx, string model)
        {
            if (GoogleKey(ctx) == null)
            {
                return;
            }
            JObject req = Http.ReadJson(ctx);
            var texts = new List<string>();
            var images = new List<Bitmap>();
            try
            {
                foreach (JToken content in req["contents"] as JArray ?? new JArray())
                {
                    foreach (JToken part in content["parts"] as JArray ?? new JArray())
                    {
                        if (part["text"] != null)
                        {
                            texts.Add((string)part["text"]);
                        }
                        JToken inline = part["inlineData"];
                        if (inline != null)
                        {
                            images.Add(Renderer.Decode((string)inline["data"]));
                        }
                    }
                }
                if (texts.Count == 0 && images.Count == 0)
                {
                    Http.Send(ctx, 400, GoogleError(400, "* GenerateContentRequest.contents: contents is not specified", "INVALID_ARGUMENT"));
                    return;
                }

                string prompt = string.Join("\n", texts);
                var config = req["generationConfig"] as JObject ?? new JObject();
                int count = Math.Max(1, Math.Min(8, SdWebUi.Int(config, "candidateCount", 1)));
                // Without a seed in the request, the seed comes from the prompt, so the same
                // request always returns the same picture; the Gemini API does not repeat its
                // output this way.
                long seed = config["seed"] != null ? SdWebUi.Long(config, "seed", 0) : (long)(Renderer.Hash(prompt) & 0x7fffffff);
                string ratio = (string)config["imageConfig"]?["aspectRatio"];
                Size size;
                if (ratio == null || !GeminiSizes.TryGetValue(ratio, out size))
                {
                    size = GeminiSizes["1:1"];
                    if (ratio == null && images.Count > 0)
                    {
                        // Without a ratio an edit keeps the first image's shape.
                        double shape = (double)images[0].Width / images[0].Height;
                        size = GeminiSizes.Values.OrderBy(s => Math.Abs(Math.Log((double)s.Width / s.Height / shape))).First();
                    }
                }
                var modalities = config["responseModalities"] as JArray;
                bool withText = modalities == null || modalities.Any(m => ((string)m).Equals("text", StringComparison.OrdinalIgnoreCase));

                var candidates = new JArray();
                for (int i = 0; i < count; i++)
                {
                    // The picture is a drawing made from the prompt text, not generated content;
                    // an edit blends the sent images with that drawing and does not change them as
                    // the prompt asks.
                    Bitmap picture = Renderer.Draw(size.Width, size.Height, prompt, seed + i);
                    if (images.Count > 0)
                    {
                        using (Bitmap drawn = picture)
                        using (Bitmap baseImage = Renderer.Fit(images[0], size.Width, size.Height, true))
                        {
                            Bitmap edit = (Bitmap)baseImage.Clone();
                            for (int k = 1; k < images.Count; k++)
                            {
                                using (Bitmap other = Renderer.Fit(images[k], size.Width, size.Height, true))
                                using (Bitmap previous = edit)
                                {
                                    edit = Renderer.Blend(previous, other, 0.4 / k);
                                }
                            }
                            using (edit)
                            {
                                picture = Renderer.Blend(edit, drawn, 0.35);
                            }
                        }
                    }
                    using (picture)
                    {
                        Renderer.Label(picture, prompt, $"{model}  seed {seed + i}  {size.Width}x{size.Height}" + (images.Count > 0 ? $"  edit of {images.Count} image(s)" : ""));
                        var parts = new JArray();
                        if (withText)
                        {
                            parts.Add(new JObject { ["text"] = images.Count > 0 ? $"Here is the edited image: {prompt}" : $"Here is the generated image: {prompt}" });
                        }
                        parts.Add(new JObject
                        {
                            ["inlineData"] = new JObject
                            {
                                ["mimeType"] = "image/png",
                                ["data"] = Convert.ToBase64String(Renderer.ToPng(picture)),
                            },
                        });
                        candidates.Add(new JObject
                        {
                            ["content"] = new JObject { ["parts"] = parts, ["role"] = "model" },
                            ["finishReason"] = "STOP",
                            ["index"] = i,
                        });
                    }
                }
                // The token counts are worked out from the word count and the image count with
                // fixed amounts, not counted by a tokenizer as the Gemini API does.
                int promptTokens = prompt.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length + 258 * images.Count;
                int outputTokens = 1290 * count;
                Http.Send(ctx, 200, new JObject
                {
                    ["candidates"] = candidates,
                    ["usageMetadata"] = new JObject
                    {
                        ["promptTokenCount"] = promptTokens,
                        ["candidatesTokenCount"] = outputTokens,
                        ["totalTokenCount"] = promptTokens + outputTokens,
                    },
                    ["modelVersion"] = model,
                    ["responseId"] = Renderer.Hash(prompt + seed).ToString("x16"),
                });
            }
            finally
            {
                foreach (Bitmap image in images)
                {
                    image?.Dispose();
                }
            }
        }

        private static JObject OpenAiError(string message, string param)
        {
            return new JObject
            {
                ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error", ["param"] = param, ["code"] = null },
            };
        }

        /// <summary>
        /// OpenAI images/generations (DALL-E 2): n PNGs of size, as b64_json.
        /// </summary>
        private static void ImagesGenerations(HttpListenerContext ctx)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            // Any non-empty Bearer token passes; the OpenAI API answers 401 for a key it does not
            // know.
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Substring(7).Trim().Length == 0)
            {
                Http.Send(ctx, 401, OpenAiError("You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", null));
                return;
            }
            JObject req = Http.ReadJson(ctx);
            // The model field is never read, so every request is checked against the DALL-E 2
            // sizes; the OpenAI API accepts other models and their own sizes.
            string prompt = SdWebUi.Str(req, "prompt", null);
            string size = SdWebUi.Str(req, "size", "1024x1024");
            int n = SdWebUi.Int(req, "n", 1);
            string format = SdWebUi.Str(req, "response_format", "url");
            if (string.IsNullOrEmpty(prompt))
            {
                Http.Send(ctx, 400, OpenAiError("Missing required parameter: 'prompt'.", "prompt"));
                return;
            }
            if (!OpenAiSizes.Contains(size))
            {
                Http.Send(ctx, 400, OpenAiError($"'{size}' is not one of [{string.Join(", ", OpenAiSizes.Select(s => "'" + s + "'"))}] - 'size'", "size"));
                return;
            }
            if (n < 1 || n > 10)
            {
                Http.Send(ctx, 400, OpenAiError($"{n} is not within [1, 10] - 'n'", "n"));
                return;
            }
            // The format defaults to url but only b64_json is accepted, so a request without
            // response_format fails here, while the OpenAI API answers it with image URLs.
            if (format != "b64_json")
            {
                Http.Send(ctx, 400, OpenAiError($"'{format}' is not one of ['b64_json'] - 'response_format'", "response_format"));
                return;
            }
            string[] wh = size.Split('x');
            int width = int.Parse(wh[0]), height = int.Parse(wh[1]);
            // The seed comes from the prompt, so the same prompt returns the same images on every
            // call, and the n images differ only by their seed offset.
            long seed = (long)(Renderer.Hash(prompt) & 0x7fffffff);
            var data = new JArray();
            for (int i = 0; i < n; i++)
            {
                byte[] png;
                using (Bitmap picture = Renderer.Draw(width, height, prompt, seed + i))
                {
                    Renderer.Label(picture, prompt, $"dall-e-2  {width}x{height}  #{i + 1}");
                    png = Renderer.ToPng(picture);
                }
                data.Add(new JObject { ["b64_json"] = Convert.ToBase64String(png) });
            }
            Http.Send(ctx, 200, new JObject
            {
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["data"] = data,
            });
        }
    }
}
