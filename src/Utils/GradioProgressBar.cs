/*
 * Shows a live progress window for a generation job on a web server at baseUrl by polling its
 * /sdapi/v1/progress endpoint. The constructor starts a separate STA thread that builds the form
 * and runs its own message loop. All later label and bar changes are marshalled onto that thread
 * through UpdateUI. StartMonitoring then polls every 50 ms: each JSON reply updates the display
 * and is tested by IsJobComplete, and ten failed fetches in a row, cancellation or an error end
 * the loop. The Skip and Interrupt buttons post to the server, and a successful Interrupt also
 * clears isGenerating so the loop stops.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalneTix.Utils {    
    /// <summary>
    /// A ProgressBar drawn by its own OnPaint; turning on UserPaint stops the system from drawing
    /// the bar, so the fill colour can be chosen.
    /// </summary>
    public class CustomProgressBar : ProgressBar {
        public CustomProgressBar(){
            this.SetStyle(ControlStyles.UserPaint, true);
        }
 
        protected override void OnPaint(PaintEventArgs e){
            Rectangle rec = e.ClipRectangle;
            // The fill width is the clip width scaled by Value/Maximum; with a 300-pixel clip and
            // Value 43 of 100, the fill is (int)(300 × 0.43) = 129 pixels.
            rec.Width = (int)(rec.Width * ((double)Value / Maximum));
            // Draws the themed empty track first when visual styles allow it, then paints the flat
            // #00CFE6 fill over it from the left edge.
            if (ProgressBarRenderer.IsSupported)
                ProgressBarRenderer.DrawHorizontalBar(e.Graphics, e.ClipRectangle);
            Brush _color = new SolidBrush(ColorTranslator.FromHtml("#00CFE6"));
            e.Graphics.FillRectangle(_color, 0, 0, rec.Width, rec.Height);
        }
    }
    public class SDProgressMonitor : IDisposable {
        private readonly string baseUrl;
        private readonly HttpClient httpClient;
        private Form progressForm;
        private TableLayoutPanel mainLayout;
        private CustomProgressBar progressBar;
        private Label lblProgress;
        private Label lblETA;
        private Label lblStep;
        private Label lblStatus;
        private Label lblDebug;
        private Button skipButton;
        private Button interruptButton;
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// True while StartMonitoring's loop should keep running; a successful InterruptGeneration
        /// and the loop's finally block set it back to false.
        /// </summary>
        private bool isGenerating = false;
        /// <summary>
        /// Latches once any poll shows work, meaning job_count above 0 or progress above 0, so
        /// IsJobComplete can tell an idle server before the job from one after it.
        /// </summary>
        private bool jobSeen = false;

        public SDProgressMonitor(string baseUrl) {
            this.baseUrl = baseUrl;
            // The 5-second timeout bounds each poll, so ten timeouts in a row take about 50
            // seconds, plus the 50 ms pauses, before the loop reports a lost connection.
            this.httpClient = new HttpClient {
                Timeout = TimeSpan.FromSeconds(5)
            };
            this.cancellationTokenSource = new CancellationTokenSource();
            // The window is created here, so it appears as soon as the monitor is constructed,
            // before StartMonitoring is called.
            CreateProgressForm();
        }

        private void CreateProgressForm() {
            // The version from ToolkitVersionProperties appears in the window title, prefixed with
            // v.
            string YourVers = "v" + new ToolkitVersionProperties().Version;
            // The form lives on its own thread with its own Application.Run loop, so it keeps
            // repainting while the caller awaits; progressForm and the controls are assigned from
            // that thread.
            var thread = new Thread(() => {
                progressForm = new Form {
                    Text = $"ATk {YourVers} - SD Progress Monitor",
                    Size = new Size(380, 320),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    BackColor = Color.White,
                    Icon = Icon.FromHandle(Properties.Resources.tab_icon_Zallenia.GetHicon())
                };

                mainLayout = new TableLayoutPanel {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 7,
                    Padding = new Padding(20),
                    BackColor = Color.White
                };

                // Sets fixed pixel heights for rows 0 to 6: title label (40), bar, ETA, step and
                // status (30 each), the button row (40) and the debug line (30).
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

                InitializeControls();

                var buttonLayout = new TableLayoutPanel {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    Padding = new Padding(0),
                    BackColor = Color.White
                };

                skipButton = new Button {
                    Text = "Skip",
                    BackColor = Color.FromArgb(240, 240, 240),
                    ForeColor = Color.FromArgb(64, 64, 64),
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 0, 5, 0),
                    Font = new Font("Segoe UI", 9),
                    FlatStyle = FlatStyle.Flat
                };
                // The handlers run on the form's thread; awaiting the POST keeps the window
                // responsive while the request is pending.
                skipButton.Click += async (s, e) => await SkipGeneration();

                interruptButton = new Button {
                    Text = "Interrupt",
                    BackColor = Color.FromArgb(220, 53, 69),
                    ForeColor = Color.White,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(5, 0, 0, 0),
                    Font = new Font("Segoe UI", 9),
                    FlatStyle = FlatStyle.Flat
                };
                interruptButton.Click += async (s, e) => await InterruptGeneration();

                buttonLayout.Controls.Add(skipButton, 0, 0);
                buttonLayout.Controls.Add(interruptButton, 1, 0);

                var topMostCheckBox = new CheckBox {
                    Text = "Set always on top",
                    AutoSize = true,
                    Dock = DockStyle.Right,
                    Font = new Font("Segoe UI", 9),
                    Margin = new Padding(0, 0, 0, 0),
                    ForeColor = Color.FromArgb(64, 64, 64)
                };
                // Pins the window above other windows or releases it; the handler already runs on
                // the form's thread, so no Invoke is needed.
                topMostCheckBox.CheckedChanged += (s, e) => {
                    progressForm.TopMost = topMostCheckBox.Checked;
                };

                mainLayout.Controls.Add(lblProgress, 0, 0);
                mainLayout.Controls.Add(progressBar, 0, 1);
                mainLayout.Controls.Add(lblETA, 0, 2);
                mainLayout.Controls.Add(lblStep, 0, 3);
                mainLayout.Controls.Add(lblStatus, 0, 4);
                mainLayout.Controls.Add(buttonLayout, 0, 5);
                mainLayout.Controls.Add(lblDebug, 0, 6);
                mainLayout.Controls.Add(topMostCheckBox, 0, 7);

                progressForm.Controls.Add(mainLayout);
                // Blocks this thread in the form's message loop until the form closes.
                Application.Run(progressForm);
            }) {
                // A foreground thread: the process does not exit while this window's message loop
                // is running.
                IsBackground = false
            };

            // WinForms controls need a single-threaded apartment, and the apartment must be set
            // before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Gives the UI thread a short head start. If progressForm is still null or has no
            // handle after 100 ms, UpdateUI skips the update or logs the Invoke error.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Only creates the controls; CreateProgressForm calls it before adding them to mainLayout,
        /// so the fields are set by the time they are placed.
        /// </summary>
        private void InitializeControls() {
            lblProgress = new Label {
                Text = "Initializing...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                ForeColor = Color.FromArgb(64, 64, 64)
            };

            progressBar = new CustomProgressBar {
                Minimum = 0,
                Maximum = 100,
                Height = 25,
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Continuous
            };

            lblETA = new Label {
                Text = "ETA: Calculating...",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(64, 64, 64)
            };

            lblStep = new Label {
                Text = "Step: --/--",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(64, 64, 64)
            };

            lblStatus = new Label {
                Text = "Status: Waiting to start",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(64, 64, 64)
            };

            // Stays hidden until LogDebug first writes to it, and then keeps showing the latest
            // message in red.
            lblDebug = new Label {
                Text = "",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.FromArgb(200, 0, 0),
                Visible = false
            };
        }

        /// <summary>
        /// Runs action on the form's thread with Invoke, which waits until the action finishes. A
        /// missing or disposed form skips the action, and errors such as a form without a handle
        /// are only written to debug output.
        /// </summary>
        private void UpdateUI(Action action) {
            if (progressForm != null && !progressForm.IsDisposed) {
                try {
                    progressForm.Invoke(action);
                } catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine($"UI update error: {ex.Message}");
                }
            }
        }

        private void LogDebug(string message) {
            // Writes to debug output first, so the message is kept even when the form cannot show
            // it.
            System.Diagnostics.Debug.WriteLine($"SDProgressMonitor: {message}");
            UpdateUI(() => {
                lblDebug.Text = message;
                lblDebug.Visible = true;
            });
        }

        /// <summary>
        /// Call this after construction; its task completes only after the loop ends, the
        /// two-second pause passes and the form is asked to close.
        /// </summary>
        public async Task StartMonitoring() {
            LogDebug("Starting monitoring...");
            this.isGenerating = true;

            try {
                // Every successful poll resets this counter, so only ten failures in a row end the
                // loop, not ten in total.
                int consecutiveFailures = 0;

                while (this.isGenerating && !cancellationTokenSource.Token.IsCancellationRequested) {
                    try {
                        var progressData = await FetchProgressData();

                        if (progressData != null) {
                            consecutiveFailures = 0;
                            UpdateProgressDisplay(progressData);

                            // IsJobComplete reads the raw reply, not the progress with 1 added
                            // that is shown on screen.
                            if (IsJobComplete(progressData)) {
                                UpdateUI(() => lblStatus.Text = "Generation Complete!");
                                break;
                            }
                        } else {
                            consecutiveFailures++;
                            if (consecutiveFailures >= 10) {
                                UpdateUI(() => lblStatus.Text = "Error: Connection lost");
                                break;
                            }
                        }

                        // Waits 50 ms between polls. Cancelling the token makes this throw
                        // OperationCanceledException, which ends the loop with the status
                        // Generation Cancelled.
                        await Task.Delay(50, cancellationTokenSource.Token);
                    } catch (OperationCanceledException) {
                        UpdateUI(() => lblStatus.Text = "Generation Cancelled");
                        break;
                    } catch (Exception ex) {
                        LogDebug($"Monitoring error: {ex.Message}");
                        UpdateUI(() => lblStatus.Text = "Error Occurred");
                        break;
                    }
                }
            } finally {
                this.isGenerating = false;
                // Keeps the last status readable for two seconds before the window closes; this
                // delay does not observe cancellation.
                await Task.Delay(2000);
                CloseProgressForm();
            }
        }

        /// <summary>
        /// Posts to the skip endpoint but leaves isGenerating unchanged, so monitoring goes on and
        /// later polls decide when to stop.
        /// </summary>
        private async Task SkipGeneration() {
            try {
                UpdateUI(() => lblStatus.Text = "Skipping current generation...");
                var response = await httpClient.PostAsync(
                    $"{baseUrl}/sdapi/v1/skip",
                    null,
                    cancellationTokenSource.Token
                );

                if (response.IsSuccessStatusCode) {
                    LogDebug("Generation skipped successfully");
                } else {
                    LogDebug($"Skip failed: {response.StatusCode}");
                }
            } catch (Exception ex) {
                LogDebug($"Skip error: {ex.Message}");
            }
        }

        /// <summary>
        /// After a success status, the loop stops at its next condition check and its finally block
        /// closes the window; after a failed POST, monitoring keeps running.
        /// </summary>
        private async Task InterruptGeneration() {
            try {
                UpdateUI(() => lblStatus.Text = "Interrupting generation...");
                var response = await httpClient.PostAsync(
                    $"{baseUrl}/sdapi/v1/interrupt",
                    null,
                    cancellationTokenSource.Token
                );

                if (response.IsSuccessStatusCode) {
                    LogDebug("Generation interrupted successfully");
                    this.isGenerating = false;
                } else {
                    LogDebug($"Interrupt failed: {response.StatusCode}");
                }
            } catch (Exception ex) {
                LogDebug($"Interrupt error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the parsed JSON on a success status and null otherwise. Exceptions, including
        /// timeouts, cancellation and a body that is not a JSON object, are logged and also give
        /// null, which StartMonitoring counts as a failure.
        /// </summary>
        private async Task<JObject> FetchProgressData() {
            try {
                var response = await httpClient.GetAsync(
                    $"{baseUrl}/sdapi/v1/progress?skip_current_image=false",
                    cancellationTokenSource.Token
                );

                if (response.IsSuccessStatusCode) {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    return JObject.Parse(responseBody);
                }
            } catch (Exception ex) {
                LogDebug($"Progress fetch error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Gives MM:SS under an hour and HH:MM:SS above it: 75 gives 01:15, 3725 gives 01:02:05,
        /// and 0 or less gives 00:00:00. Hours is only the hours part, so 90000 seconds prints
        /// 01:00:00.
        /// </summary>
        private string FormatTimeSpan(double seconds) {
            if (seconds <= 0) return "00:00:00";

            var timeSpan = TimeSpan.FromSeconds(seconds);
            return timeSpan.Hours > 0
                ? $"{timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}"
                : $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
        }

        /// <summary>
        /// All values are read inside the UI-thread action, so a missing or wrongly typed field is
        /// caught and logged there instead of ending the poll loop.
        /// </summary>
        private void UpdateProgressDisplay(JObject progressData) {
            if (progressData == null) return;

            UpdateUI(() => {
                try {
                    // Get raw progress value and add 1%
                    double rawProgress = progressData["progress"]?.Value<double>() ?? 0;
                    // Example: a raw progress of 0.42 gives 43, shown as 43.0%, while 0.995 gives
                    // 100.5, capped at 100, which sets the status to Finishing up.... A raw 0
                    // still gives 1, so it shows 1.0% and Generating....
                    double progress = Math.Min((rawProgress * 100) + 1, 100);

                    // Get step values and add 1 to current step
                    var state = progressData["state"];
                    int currentStep = state?["sampling_step"]?.Value<int>() ?? 0;
                    int totalSteps = state?["sampling_steps"]?.Value<int>() ?? 0;
                    if (currentStep > 0 && totalSteps > 0) {
                        // Shows steps counted from 1: sampling_step 4 of 20 shows Step 5 of 20,
                        // and 20 of 20 stays at 20; a step of 0 is left as 0.
                        currentStep = Math.Min(currentStep + 1, totalSteps);
                    }

                    // Get ETA
                    double eta = progressData["eta_relative"]?.Value<double>() ?? 0;
                    var etaFormatted = FormatTimeSpan(eta);

                    // Update UI elements
                    if (progress > 0) {
                        // The cast truncates, so 43.7 sets the bar to 43 while the label shows
                        // 43.7%; the earlier cap keeps the value within the bar's 0–100 range.
                        progressBar.Value = (int)progress;
                        lblProgress.Text = $"Progress: {progress:F1}%";
                    }
                    lblETA.Text = $"Estimated Time: {etaFormatted}";
                    lblStep.Text = $"Step {currentStep} of {totalSteps}";
                    lblStatus.Text = progress <= 0 ? "Initializing..." :
                                   progress < 100 ? "Generating..." :
                                   "Finishing up...";
                } catch (Exception ex) {
                    LogDebug($"Update display error: {ex.Message}");
                }
            });
        }

        private bool IsJobComplete(JObject progressData) {
            try {
                var state = progressData["state"];
                int jobCount = state?["job_count"]?.Value<int>() ?? 0;
                double progress = progressData["progress"]?.Value<double>() ?? 0;

                // Example: a first poll with job_count 0 and progress 0 leaves jobSeen false and
                // returns false, so a job that has not started yet is not taken as finished.
                if (jobCount > 0 || progress > 0) jobSeen = true;

                // The job counts as complete once a job has been seen, no jobs remain and progress
                // has reached 1.0 or been reset to zero. A read error also counts as complete, so
                // the loop stops instead of polling on.
                return jobSeen && jobCount == 0 && (progress >= 1.0 || progress <= 0);
            } catch (Exception ex) {
                LogDebug($"Job complete check error: {ex.Message}");
                return true;
            }
        }

        private void CloseProgressForm() {
            if (progressForm != null && !progressForm.IsDisposed) {
                try {
                    // Close must run on the form's own thread, so it goes through Invoke; closing
                    // ends Application.Run and lets that thread finish.
                    progressForm.Invoke(new Action(() => progressForm.Close()));
                } catch (Exception ex) {
                    System.Diagnostics.Debug.WriteLine($"Error closing form: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Cancels first so pending requests and the poll delay stop, then closes the window, and
        /// only after that disposes the token source, the client and the form.
        /// </summary>
        public void Dispose() {
            cancellationTokenSource?.Cancel();
            CloseProgressForm();
            cancellationTokenSource?.Dispose();
            httpClient?.Dispose();
            progressForm?.Dispose();
        }
    }
}
