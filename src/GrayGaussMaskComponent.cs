/*
 * Defines a Grasshopper component that turns one source image into two PNG masks: a thresholded
 * grayscale mask and a Gaussian-blurred copy of it. SolveInstance reads and checks the inputs,
 * then processes only on a false-to-true edge of the run toggle. The image work happens on a
 * BackgroundWorker that calls ConvertToGrayscale, CreateMask, ApplyGaussianBlur and
 * SaveBitmapSafely in that order. The worker and the canvas share the message and path lists and
 * the isProcessing flag. When the worker finishes, its completion handler expires the solution so
 * the component re-runs and outputs the stored results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;

/// <summary>
/// Keeps results between solutions: the worker fills the message and path lists, and later
/// solutions return them unchanged until a new run starts.
/// </summary>
public class GrayGaussMaskComponent : GH_Component
{
    /// <summary>
    /// Paths of the masks written by the latest run; the worker appends to this list, and
    /// SolveInstance reads it on every solution.
    /// </summary>
    private List<string> currentOutputPaths;
    /// <summary>
    /// Status lines for output 0; this list is replaced by a new one on validation failure or a new
    /// run, and appended to by the worker.
    /// </summary>
    private List<string> currentMessages;
    /// <summary>
    /// True from when the worker is started until its completion handler runs; while true,
    /// SolveInstance only reports progress.
    /// </summary>
    private bool isProcessing = false;
    /// <summary>
    /// The RunProcess value seen on the previous solution, used to detect a rising edge so that a
    /// toggle left on does not reprocess on every recompute.
    /// </summary>
    private bool previousButtonState = false;
    /// <summary>
    /// Flipped on each click of the extra menu item.
    /// </summary>
    private bool myMenu_info = false;

    public GrayGaussMaskComponent()
      : base("GrayGaussMask", "LA_GrayGaussMask",
          "Creates image grayscale masks with gaussian blur effects.\nRight click on this component for more settings and info.\nby Jordan Sample", "Zallenia", "2.Image")
    {
        currentOutputPaths = new List<string>();
        currentMessages = new List<string>();
    }

    public override void CreateAttributes()
    {
        // Passes the current value of isProcessing, which is false when the component is created.
        m_attributes = new CustomComponentAttributes(this, isProcessing);
    }

    /// <summary>
    /// Eight inputs, read by index in SolveInstance: 0 BaseImage, 1 MaskPath, 2 MaskName, 3
    /// PaintThreshold, 4 Strength, 5 KernelSize, 6 Sigma, 7 RunProcess.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        // Required inputs
        pManager.AddTextParameter("BaseImage", "BaseIMG",
            "Full path to the source image file. This image will be used to generate grayscale and blurred masks.",
            GH_ParamAccess.item);

        pManager.AddTextParameter("MaskPath", "MaskPath",
            "Output directory path where generated mask images will be saved. If the directory doesn't exist, it will be created automatically.",
            GH_ParamAccess.item);

        // Optional inputs
        pManager.AddTextParameter("MaskName", "MaskName",
            "Base name for the output mask files. This will be used to generate unique filenames for the grayscale and blurred masks.",
            GH_ParamAccess.item, "GBMsk");

        pManager.AddIntegerParameter("PaintThreshold", "PaintThres",
            "Pixel intensity threshold for mask creation (0-255). Pixels below this value will be set to black, above to white. Lower values create more black areas, higher values create more white areas. Default is 150.",
            GH_ParamAccess.item, 150);

        pManager.AddNumberParameter("Strength", "Strength",
            "Mask opacity strength (0-1). Controls the intensity of the mask effect. 0 creates a completely transparent mask, 1 creates a fully opaque mask. Values between 0 and 1 create partially transparent masks. Default is 0.2.",
            GH_ParamAccess.item, 0.2);

        pManager.AddIntegerParameter("KernelSize", "Ksize",
          "Size of the Gaussian blur kernel (odd values between 1-101). Larger values create a more pronounced blur effect. Must be an odd number. Increasing kernel size increases processing time. Default is 11.",
          GH_ParamAccess.item, 11);

        pManager.AddIntegerParameter("Sigma", "Sigma",
            "Standard deviation for Gaussian blur (1-50). Controls the spread of the blur. Higher values create a more intense blur effect. Lower values create a subtle blur. Default is 20.",
            GH_ParamAccess.item, 20);
        pManager.AddBooleanParameter("RunProcess", "Run",
           "Trigger to start mask generation. Connect a boolean toggle or button component. Set to TRUE to generate masks, FALSE to stop processing. Masks are only created when this switches from FALSE to TRUE.",
           GH_ParamAccess.item, false);
        // Indices 2 to 6 are optional, so only BaseImage and MaskPath can stop a solution for lack
        // of data.
        pManager[2].Optional = true;
        pManager[3].Optional = true;
        pManager[4].Optional = true;
        pManager[5].Optional = true;
        pManager[6].Optional = true;
        // Locks the nicknames of all inputs so users cannot rename them on the canvas.
        for (int i = 0; i < pManager.ParamCount; i++)
        {
            pManager[i].MutableNickName = false;
        }

    }

    /// <summary>
    /// Output 0 carries the status messages and output 1 the paths of the saved masks.
    /// </summary>
    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Messages", "Msg", "Status messages", GH_ParamAccess.list);
        pManager.AddTextParameter("Output", "Out", "Generated mask paths", GH_ParamAccess.list);
        for (int i = 0; i < pManager.ParamCount; i++)
        {
            pManager[i].MutableNickName = false;
        }
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        // Re-applies the nickname lock on the component itself before each solution.
        MutableNickName = false;
    }
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Adds an extra context-menu entry that shows an embedded logo and is handled by
        // Menu_info_DoClick.
        GH_DocumentObject.Menu_AppendItem(menu, "ZalleniaDEV Log", new EventHandler(this.Menu_info_DoClick), GalneTix.Properties.Resources.Zallenia_DEV_logo_24);
    }


    private void Menu_info_DoClick(Object sender, EventArgs e)
    {
        // The assignment flips myMenu_info and tests the new value, so the page opens only on
        // clicks that set the flag to true, which is every other click.
        if (this.myMenu_info = !this.myMenu_info)
        {
            System.Diagnostics.Process.Start("https://toolkit-author.example/blog/toolkit/");
        }
    }

    /// <summary>
    /// There are three outcomes: report progress while busy, return the cached results when there
    /// is no new activation, or validate the inputs and start a background run.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // This branch is reached when something expires the component while the worker is still
        // running; the paths already saved are shown with a progress message.
        if (isProcessing)
        {
            // Show processing status
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Processing in progress...");
            DA.SetDataList(0, new List<string> { "Processing in progress..." });
            DA.SetDataList(1, currentOutputPaths);
            // Requests a canvas redraw so the warning appears right away.
            OnDisplayExpired(true);
        }
        else
        {
            // Get inputs
            string baseImagePath = string.Empty;
            string maskName = "GrGaMsk";
            string maskPath = string.Empty;
            int paintThreshold = 150;
            double strength = 0.2;
            int kernelSize = 11;
            int sigma = 20;
            bool runProcess = false;

            // Without a source path or output folder the solution ends with nothing assigned to
            // either output.
            if (!DA.GetData(0, ref baseImagePath)) return;
            if (!DA.GetData(1, ref maskPath)) return;
            // The optional reads leave the local defaults unchanged when no data arrives; note
            // that the local MaskName default differs from the parameter default registered above.
            DA.GetData(2, ref maskName);
            DA.GetData(3, ref paintThreshold);
            DA.GetData(4, ref strength);
            DA.GetData(5, ref kernelSize);
            DA.GetData(6, ref sigma);
            DA.GetData(7, ref runProcess);

            // Process only when toggle goes from false to true
            bool isNewActivation = runProcess && !previousButtonState;
            // The previous state is stored before any validation, so a false-to-true edge is used
            // up even if validation then rejects the inputs.
            previousButtonState = runProcess;

            // For example, once the worker completes and expires the solution, RunProcess is still
            // true and previousButtonState is true, so the stored results are output here.
            if (!isNewActivation)
            {
                // Just output the last results without reprocessing
                DA.SetDataList(0, currentMessages);
                DA.SetDataList(1, currentOutputPaths);
                return;
            }

            try
            {
                // Build full mask path
                baseImagePath = Path.GetFullPath(baseImagePath.Trim().Replace("\"", ""));
                // Both paths are trimmed and stripped of double quotes, which covers paths pasted
                // with quotes, and then made absolute; an empty or malformed path throws here and
                // is caught by the outer catch.
                maskPath = Path.GetFullPath(maskPath.Trim().Replace("\"", ""));

                // Verify source image exists
                if (!File.Exists(baseImagePath))
                {
                    currentMessages = new List<string> { $"Source image not found at: {baseImagePath}" };
                    DA.SetDataList(0, currentMessages);
                    return;
                }
                // Buil validatation
                if (string.IsNullOrEmpty(maskPath))
                {
                    currentMessages = new List<string> { "Target image path is required" };
                    DA.SetDataList(0, currentMessages);
                    return;
                }

                // All range checks run before returning, so every out-of-range value is reported
                // at once instead of only the first.
                List<string> validationMessages = new List<string>();

                if (paintThreshold < 0 || paintThreshold > 255)
                    validationMessages.Add("PaintThreshold value not supported (0-255)");

                if (strength < 0 || strength > 1.0)
                    validationMessages.Add("Strength value not supported (0-1)");

                // Even sizes are rejected because the kernel is centred on the pixel with radius
                // size/2; for example 11 gives radius 5 and an 11 by 11 window.
                if (kernelSize < 1 || kernelSize > 101 || kernelSize % 2 == 0)
                    validationMessages.Add("KernelSize value not supported (odd values 1-101)");

                if (sigma < 1 || sigma > 50)
                    validationMessages.Add("Sigma value not supported (1-50)");

                if (validationMessages.Count > 0)
                {
                    currentMessages = validationMessages;
                    DA.SetDataList(0, currentMessages);
                    return;
                }
                // State changes happen before the worker starts so the next redraw, or any
                // re-solve, sees the busy state, and old paths are cleared because the worker
                // appends new ones.
                isProcessing = true;
                Message = "Processing...";
                currentMessages = new List<string> { "Processing started..." };
                currentOutputPaths.Clear();
                OnDisplayExpired(true);
                Instances.ActiveCanvas.Invalidate();

                // Process on background thread
                BackgroundWorker worker = new BackgroundWorker();
                // Runs on a thread-pool thread; every failure inside is turned into an Error
                // message, so the completion handler always runs with isProcessing still to be
                // reset.
                worker.DoWork += (object sender, DoWorkEventArgs e) =>
                {
                    try
                    {
                        // Create output directory if it doesn't exist
                        if (!Directory.Exists(maskPath))
                        {
                            // SaveBitmapSafely also creates missing folders; creating the folder
                            // here is what adds the message.
                            Directory.CreateDirectory(maskPath);
                            currentMessages.Add($"Created directory: {maskPath}");
                        }

                        // The nested using blocks dispose each intermediate bitmap after the next
                        // stage has read from it.
                        using (Bitmap originalImage = new Bitmap(baseImagePath))
                        {
                            // Create grayscale image
                            using (Bitmap grayImage = ConvertToGrayscale(originalImage))
                            {
                                // Create mask image
                                using (Bitmap maskImage = CreateMask(grayImage, paintThreshold, strength))
                                {
                                    // Save mask image
                                    string maskFileName = $"GrayMsk_{Path.GetFileNameWithoutExtension(maskName)}_{paintThreshold}_{strength}_{kernelSize}_{sigma}.png";

                                    // With MaskName "GBMsk" and the defaults, the name is
                                    // GrayMsk_GBMsk_150_0.2_11_20.png, because any extension on
                                    // MaskName is removed first. The double strength uses the
                                    // current culture's formatting, so the decimal separator can
                                    // vary between machines.
                                    string maskOutputPath = Path.Combine(maskPath, maskFileName);
                                    SaveBitmapSafely(maskImage, maskOutputPath);
                                    currentMessages.Add($"Saved gray mask: {maskOutputPath}");
                                    currentOutputPaths.Add(maskOutputPath);
                                    // The blur reads the saved thresholded mask rather than the
                                    // grayscale image, so the blurred output is a softened version
                                    // of the same mask.
                                    using (Bitmap blurredMask = ApplyGaussianBlur(maskImage, kernelSize, sigma))
                                    {
                                        // Save blurred output
                                        string blurFileName = $"BlurMsk_{Path.GetFileNameWithoutExtension(maskName)}_{paintThreshold}_{strength}_{kernelSize}_{sigma}.png";
                                        string blurOutputPath = Path.Combine(maskPath, blurFileName);
                                        SaveBitmapSafely(blurredMask, blurOutputPath);
                                        currentMessages.Add($"Saved blurred mask: {blurOutputPath}");
                                        currentOutputPaths.Add(blurOutputPath);
                                    }
                                }
                            }
                        }
                        currentMessages.Add("Processing completed successfully");
                    }
                    catch (Exception ex)
                    {
                        // Any failure appears as one message, and paths saved before the failure
                        // stay in the path list.
                        currentMessages.Add($"Error: {ex.Message}");
                    }
                };

                // BackgroundWorker raises this on the thread that called RunWorkerAsync when that
                // thread has a synchronization context. Here it clears the busy flag and expires
                // the solution so SolveInstance runs again and outputs the final lists.
                worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                {
                    isProcessing = false;
                    Message = "Ready";
                    OnDisplayExpired(true);
                    Instances.ActiveCanvas.Invalidate();
                    ExpireSolution(true);
                };

                // Returns at once; the outputs set just below show only "Processing started..."
                // and the cleared path list.
                worker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Reached when path normalisation or worker setup throws; resetting the flag keeps
                // the component from staying in the busy branch.
                currentMessages = new List<string> { $"Error: {ex.Message}" };
                isProcessing = false;
            }

            DA.SetDataList(0, currentMessages);
            DA.SetDataList(1, currentOutputPaths);
        }
    }

    /// <summary>
    /// Returns a new 24-bit bitmap the caller must dispose, where all three channels of each pixel
    /// hold the same luminance value.
    /// </summary>
    private Bitmap ConvertToGrayscale(Bitmap source)
    {
        // Drawing the source into a fixed 24bppRgb bitmap makes the byte layout known: 3 bytes per
        // pixel in blue, green, red order, whatever the source format.
        Bitmap grayImage = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);

        using (Graphics g = Graphics.FromImage(grayImage))
        {
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }

        Rectangle rect = new Rectangle(0, 0, grayImage.Width, grayImage.Height);
        System.Drawing.Imaging.BitmapData bmpData = grayImage.LockBits(rect, ImageLockMode.ReadWrite, grayImage.PixelFormat);

        // The result is 3 for this format; rows are addressed with Stride because each row may be
        // padded past Width * 3 bytes.
        int bytesPerPixel = Image.GetPixelFormatSize(grayImage.PixelFormat) / 8;
        int totalBytes = bmpData.Stride * grayImage.Height;
        byte[] pixelData = new byte[totalBytes];

        System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixelData, 0, pixelData.Length);

        for (int y = 0; y < grayImage.Height; y++)
        {
            int rowOffset = y * bmpData.Stride;
            for (int x = 0; x < grayImage.Width; x++)
            {
                int byteOffset = rowOffset + (x * bytesPerPixel);

                // Red is at +2, green at +1 and blue at +0. For B=100, G=150, R=200: 60 + 88.5 +
                // 11 = 159.5, which the cast truncates to 159.
                byte gray = (byte)((pixelData[byteOffset + 2] * 0.3) +
                              (pixelData[byteOffset + 1] * 0.59) +
                              (pixelData[byteOffset] * 0.11));

                pixelData[byteOffset] = gray;
                pixelData[byteOffset + 1] = gray;
                pixelData[byteOffset + 2] = gray;
            }
        }

        System.Runtime.InteropServices.Marshal.Copy(pixelData, 0, bmpData.Scan0, pixelData.Length);
        grayImage.UnlockBits(bmpData);

        return grayImage;
    }

    /// <summary>
    /// Expects the equal-channel image from ConvertToGrayscale, so reading the blue byte alone
    /// gives the gray level.
    /// </summary>
    private Bitmap CreateMask(Bitmap grayImage, int threshold, double strength)
    {
        Bitmap maskImage = new Bitmap(grayImage.Width, grayImage.Height, PixelFormat.Format24bppRgb);

        using (Graphics g = Graphics.FromImage(maskImage))
        {
            g.DrawImage(grayImage, 0, 0);
        }

        Rectangle rect = new Rectangle(0, 0, maskImage.Width, maskImage.Height);
        System.Drawing.Imaging.BitmapData bmpData = maskImage.LockBits(rect, ImageLockMode.ReadWrite, maskImage.PixelFormat);

        int bytesPerPixel = Image.GetPixelFormatSize(maskImage.PixelFormat) / 8;
        int totalBytes = bmpData.Stride * maskImage.Height;
        byte[] pixelData = new byte[totalBytes];
        // Sets the lowest output value: strength 0.2 gives (int)(255*0.8) = 204, strength 1 gives
        // 0, and strength 0 gives 255.
        int strengthOffset = (int)(255 * (1.0 - strength));

        System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixelData, 0, pixelData.Length);

        for (int y = 0; y < maskImage.Height; y++)
        {
            int rowOffset = y * bmpData.Stride;
            for (int x = 0; x < maskImage.Width; x++)
            {
                int byteOffset = rowOffset + (x * bytesPerPixel);

                // Applica la soglia
                byte val = (byte)(pixelData[byteOffset] < threshold ? 0 : 255);

                // Applica l'intensitÃ  di pittura
                val = (byte)((val * (255 - strengthOffset) / 255.0) + strengthOffset);

                // Pixels below the threshold become 0, others 255, and the result is then scaled
                // into the range from strengthOffset to 255. With offset 204, black maps to 204
                // and white to 51 + 204 = 255, so lower strength gives a paler mask.
                pixelData[byteOffset] = val;
                pixelData[byteOffset + 1] = val;
                pixelData[byteOffset + 2] = val;
            }
        }

        System.Runtime.InteropServices.Marshal.Copy(pixelData, 0, bmpData.Scan0, pixelData.Length);
        maskImage.UnlockBits(bmpData);

        return maskImage;
    }



    /// <summary>
    /// Returns a new bitmap the caller must dispose; the blur is a direct two-dimensional
    /// convolution costing kernelSize squared samples per pixel, which is 121 for the default size
    /// 11.
    /// </summary>
    private Bitmap ApplyGaussianBlur(Bitmap source, int kernelSize, double sigma)
    {
        Bitmap blurredImage = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        double[,] kernel = CreateGaussianKernel(kernelSize, sigma);
        // Integer division gives the radius on each side of the centre, for example 11 / 2 = 5.
        int kernelRadius = kernelSize / 2;

        using (Graphics g = Graphics.FromImage(blurredImage))
        {
            g.DrawImage(source, 0, 0);
        }

        Rectangle rect = new Rectangle(0, 0, blurredImage.Width, blurredImage.Height);
        System.Drawing.Imaging.BitmapData bmpData = blurredImage.LockBits(rect, ImageLockMode.ReadWrite, blurredImage.PixelFormat);

        int bytesPerPixel = Image.GetPixelFormatSize(blurredImage.PixelFormat) / 8;
        int totalBytes = bmpData.Stride * blurredImage.Height;
        byte[] pixelData = new byte[totalBytes];
        // The result goes to a separate buffer so each output pixel is computed from unblurred
        // neighbours only.
        byte[] resultData = new byte[totalBytes];

        System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixelData, 0, pixelData.Length);

        for (int y = 0; y < blurredImage.Height; y++)
        {
            for (int x = 0; x < blurredImage.Width; x++)
            {
                double sumB = 0;
                double sumKernel = 0;

                for (int ky = -kernelRadius; ky <= kernelRadius; ky++)
                {
                    // Coordinates outside the image are clamped to the nearest edge row or column,
                    // so border pixels reuse edge values instead of reading outside the buffer.
                    int yPos = Math.Max(0, Math.Min(blurredImage.Height - 1, y + ky));
                    int rowOffset = yPos * bmpData.Stride;

                    for (int kx = -kernelRadius; kx <= kernelRadius; kx++)
                    {
                        int xPos = Math.Max(0, Math.Min(blurredImage.Width - 1, x + kx));
                        int pixelOffset = rowOffset + (xPos * bytesPerPixel);

                        double kernelValue = kernel[ky + kernelRadius, kx + kernelRadius];
                        sumB += pixelData[pixelOffset] * kernelValue;
                        sumKernel += kernelValue;
                    }
                }

                // Dividing by the summed weights normalises the kernel, so the constant factor in
                // CreateGaussianKernel cancels out and a uniform area keeps its value.
                byte newPixelValue = (byte)(sumB / sumKernel);
                int outputOffset = y * bmpData.Stride + (x * bytesPerPixel);
                resultData[outputOffset] = newPixelValue;
                resultData[outputOffset + 1] = newPixelValue;
                resultData[outputOffset + 2] = newPixelValue;
            }
        }

        System.Runtime.InteropServices.Marshal.Copy(resultData, 0, bmpData.Scan0, resultData.Length);
        blurredImage.UnlockBits(bmpData);

        return blurredImage;
    }

    /// <summary>
    /// Writes a PNG, creating the folder if needed; FileMode.Create overwrites an existing file
    /// with the same name.
    /// </summary>
    private void SaveBitmapSafely(Bitmap bitmap, string path)
    {
        try
        {
            // Ensure directory exists
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Save with explicit PNG format
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                bitmap.Save(fs, ImageFormat.Png);
            }
        }
        catch (Exception ex)
        {
            // The message is rethrown with the target path added and the original exception kept
            // as the inner exception; inside the worker it becomes an Error message.
            throw new Exception($"Error saving file {path}: {ex.Message}", ex);
        }
    }
    protected override Bitmap Icon => GalneTix.Properties.Resources.GreyGaussMask_icon;
    public override GH_Exposure Exposure => GH_Exposure.primary;
    /// <summary>
    /// Returns size by size weights indexed [y + radius, x + radius], which is centred only when
    /// size is odd, as the validation requires.
    /// </summary>
    private double[,] CreateGaussianKernel(int size, double sigma)
    {
        double[,] kernel = new double[size, size];
        int radius = size / 2;
        double sigma2 = sigma * sigma;
        // This factor does not matter for the output, because ApplyGaussianBlur divides by the sum
        // of all weights.
        double normalizer = 1.0 / (2.0 * Math.PI * sigma2);

        for (int y = -radius; y <= radius; y++)
        {
            for (int x = -radius; x <= radius; x++)
            {
                // For size 3 and sigma 1 the centre weight is 1/(2π) ≈ 0.159 and a direct
                // neighbour gets 0.159 * exp(-0.5) ≈ 0.097; a large sigma relative to the size
                // makes the weights nearly flat, close to a box blur.
                double exponent = -(x * x + y * y) / (2.0 * sigma2);
                kernel[y + radius, x + radius] = normalizer * Math.Exp(exponent);
            }
        }

        return kernel;
    }

    public override Guid ComponentGuid => new Guid("54B06044-92AA-4BDE-8819-B1865B3653F6");
}
