/*
 * Shows a small topmost dialog with a status label, a 0 to 100 progress bar and a cancel button
 * while a long operation runs, and lets that operation learn it was cancelled. The work reads
 * cancellation through the token from GetCancellationToken or by polling IsCancelled, and reports
 * through UpdateProgress. Pressing the cancel button or the user closing the window sets a shared
 * flag, cancels the single token source and raises ProgressCancelled. Methods that touch the
 * controls marshal onto the form's thread through Invoke when called from another thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace GalneTix.Utils.GeminiAPI
{
    /// <summary>
    /// Monitor di progresso per le chiamate API a Gemini
    /// </summary>
    public class GeminiProgressMonitor : IDisposable
    {
        private Form _progressForm;
        private ProgressBar _progressBar;
        private Label _statusLabel;
        private Button _cancelButton;
        /// <summary>
        /// One source per monitor, created in the constructor; its token is handed out by
        /// GetCancellationToken and cancelled by the button or a user close, and nothing resets it,
        /// so a monitor serves a single run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        
        /// <summary>
        /// Evento scatenato quando l'utente annulla l'operazione
        /// </summary>
        public event EventHandler ProgressCancelled;
        
        /// <summary>
        /// Set just before the token is cancelled so IsCancelled and the FormClosing guard agree
        /// with the token; it is never cleared.
        /// </summary>
        private bool _isCancelled = false;
        
        public GeminiProgressMonitor()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            // The form is only built here, not shown; Show must be called before the user sees it.
            InitializeForm();
        }
        
        private void InitializeForm()
        {
            _progressForm = new Form
            {
                Text = "Gemini Image Generation",
                Size = new Size(400, 150),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowIcon = false,
                ShowInTaskbar = false,
                TopMost = true
            };
            
            _statusLabel = new Label
            {
                Text = "Inizializzazione...",
                Width = 380,
                Height = 20,
                Location = new Point(10, 10)
            };
            
            _progressBar = new ProgressBar
            {
                Width = 380,
                Height = 25,
                Location = new Point(10, 40),
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };
            
            _cancelButton = new Button
            {
                Text = "Annulla",
                Width = 100,
                Height = 30,
                Location = new Point(290, 80)
            };
            
            // Runs on the UI thread, so the label and button are touched directly; disabling the
            // button stops a second click from raising ProgressCancelled again.
            _cancelButton.Click += (s, e) =>
            {
                _isCancelled = true;
                _cancellationTokenSource.Cancel();
                ProgressCancelled?.Invoke(this, EventArgs.Empty);
                _statusLabel.Text = "Annullamento in corso...";
                _cancelButton.Enabled = false;
            };
            
            _progressForm.Controls.Add(_statusLabel);
            _progressForm.Controls.Add(_progressBar);
            _progressForm.Controls.Add(_cancelButton);
            
            // Gestisci la chiusura del form
            _progressForm.FormClosing += (s, e) =>
            {
                // The flag check keeps a close after the button was pressed from cancelling and
                // raising the event twice; other close reasons, such as application shutdown,
                // leave the token untouched.
                if (!_isCancelled && e.CloseReason == CloseReason.UserClosing)
                {
                    _isCancelled = true;
                    _cancellationTokenSource.Cancel();
                    ProgressCancelled?.Invoke(this, EventArgs.Empty);
                }
            };
        }
        
        /// <summary>
        /// Mostra la finestra di progresso
        /// </summary>
        public void Show()
        {
            // Invoke blocks the calling thread until the UI thread has run the action, so these
            // methods may be called from a worker thread.
            if (_progressForm.InvokeRequired)
            {
                _progressForm.Invoke(new Action(() => _progressForm.Show()));
            }
            else
            {
                _progressForm.Show();
            }
        }
        
        /// <summary>
        /// Chiude la finestra di progresso
        /// </summary>
        public void Close()
        {
            if (_progressForm.InvokeRequired)
            {
                _progressForm.Invoke(new Action(() => _progressForm.Close()));
            }
            else
            {
                _progressForm.Close();
            }
        }
        
        /// <summary>
        /// Aggiorna il progresso e lo stato
        /// </summary>
        public void UpdateProgress(int percentage, string status)
        {
            if (_progressForm.InvokeRequired)
            {
                _progressForm.Invoke(new Action(() =>
                {
                    // ProgressBar rejects values outside its 0 to 100 range, so input is clamped
                    // first: 150 becomes 100 and -5 becomes 0.
                    _progressBar.Value = Math.Min(100, Math.Max(0, percentage));
                    _statusLabel.Text = status;
                }));
            }
            else
            {
                _progressBar.Value = Math.Min(100, Math.Max(0, percentage));
                _statusLabel.Text = status;
            }
        }
        
        /// <summary>
        /// Restituisce il token di cancellazione
        /// </summary>
        public CancellationToken GetCancellationToken()
        {
            return _cancellationTokenSource.Token;
        }
        
        /// <summary>
        /// Indica se l'operazione è stata annullata
        /// </summary>
        public bool IsCancelled()
        {
            return _isCancelled;
        }
        
        /// <summary>
        /// Libera le risorse
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Dispose();
            // Disposing the form also disposes the label, bar and button it holds.
            _progressForm?.Dispose();
        }
    }
}
