/*
 * Builds a fixed-size, dark-themed dialog that announces a special-code event. The constructor
 * stores the event and the message, then lays out a vertical stack of labels, two links and an
 * accept button. A running y offset places each control below the one before it. The heading is
 * taken from the event's category text, or from its arm limit when that text is empty. Links open
 * through the system shell, the form closes from the button or a click on its own background, and
 * the final height is fitted to the content.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalneTix.ExtraComps
{
    /// <summary>
    /// Popup form for special code events
    /// </summary>
    public class FrostTouchEventForm : Form
    {
        /// <summary>
        /// Read during layout for the category, the arm count and the end date, so it must be set
        /// before InitializeForm runs, as the constructor does.
        /// </summary>
        private LicenseControlManager.FrostTouchEvent _event;
        private string _message;

        public FrostTouchEventForm(LicenseControlManager.FrostTouchEvent evt, string message)
        {
            _event = evt;
            // Only null falls back to the default line; an empty string is kept, and the message
            // label then shows nothing.
            _message = message ?? "☃️ Jack Frost's Touch is upon you!";
            InitializeForm();
        }

        private void InitializeForm()
        {
            this.Text = "☃️ Jack Frost's Touch";
            this.Size = new Size(520, 500);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(15, 25, 50);

            // yPos is the top of the next control, and each block adds its height plus a gap. For
            // example, it starts at 25, and the 45-pixel header plus a 10-pixel gap moves it to 80
            // for the category label. Fixed-width labels are ClientSize.Width - 50 wide at x = 25,
            // which leaves equal 25-pixel margins.
            int yPos = 25;
            int margin = 25;

            // Header title
            Label lblHeader = new Label
            {
                Text = "☃️ JACK FROST'S TOUCH ☃️",
                Font = new Font("Segoe UI", 20, FontStyle.Bold),
                ForeColor = Color.FromArgb(100, 200, 255),
                AutoSize = false,
                Size = new Size(ClientSize.Width - 50, 45),
                Location = new Point(margin, yPos),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblHeader);
            yPos += 55;

            // Category or Arms text
            string categoryDisplay = GetCategoryDisplay(_event.Category, _event.MaxArms);

            Label lblCategory = new Label
            {
                Text = categoryDisplay,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                ForeColor = Color.Gold,
                AutoSize = false,
                Size = new Size(ClientSize.Width - 50, 35),
                Location = new Point(margin, yPos),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblCategory);
            yPos += 50;

            // Message
            Label lblMessage = new Label
            {
                Text = _message,
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.White,
                MaximumSize = new Size(ClientSize.Width - 50, 0),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // MaximumSize with height 0 wraps the text at the label width without limiting its
            // height. The label is centred by its preferred width, and PreferredHeight then sets
            // the next offset, so a longer wrapped message pushes every later control down.
            lblMessage.Location = new Point((ClientSize.Width - lblMessage.PreferredWidth) / 2, yPos);
            this.Controls.Add(lblMessage);
            yPos += lblMessage.PreferredHeight + 15;

            // Arms info
            Label lblArms = new Label
            {
                Text = $"❄️ Random generation: up to {_event.MaxArms} arms unlocked!",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                ForeColor = Color.FromArgb(150, 230, 255),
                AutoSize = false,
                Size = new Size(ClientSize.Width - 50, 35),
                Location = new Point(margin, yPos),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblArms);
            yPos += 40;
            
            // Expiry date
            Label lblExpiry = new Label
            {
                Text = $"⏰ This blessing expires: {_event.EndDate:MMMM dd, yyyy}",
                Font = new Font("Segoe UI", 11, FontStyle.Regular),
                ForeColor = Color.FromArgb(255, 200, 100),
                AutoSize = false,
                Size = new Size(ClientSize.Width - 50, 30),
                Location = new Point(margin, yPos),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The end date is written with the current culture's full month name, a two-digit day
            // and a four-digit year.
            this.Controls.Add(lblExpiry);
            yPos += 50;

            // Instagram link - events
            LinkLabel lnk1 = new LinkLabel
            {
                Text = "Follow @example.winterlab for more events! ✻",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                LinkColor = Color.FromArgb(100, 200, 255),
                ActiveLinkColor = Color.White,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            // AutoSize links have no fixed width, so their preferred width is used to centre them.
            lnk1.Location = new Point((ClientSize.Width - lnk1.PreferredWidth) / 2, yPos);
            // The handler passes a fixed address to OpenLink, which launches only web addresses.
            lnk1.LinkClicked += (s, e) => OpenLink("https://instagram.com/example.winterlab");
            this.Controls.Add(lnk1);
            yPos += 22;

            // Instagram link - developer
            LinkLabel lnk2 = new LinkLabel
            {
                Text = "Follow @example.elfdesigner (Jack Frost's Computational Elf) ★",
                Font = new Font("Segoe UI", 9, FontStyle.Regular),
                LinkColor = Color.CornflowerBlue,
                ActiveLinkColor = Color.White,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            lnk2.Location = new Point((ClientSize.Width - lnk2.PreferredWidth) / 2, yPos);
            lnk2.LinkClicked += (s, e) => OpenLink("https://instagram.com/example.elfdesigner");
            this.Controls.Add(lnk2);
            yPos += 30;

            // Accept button
            Button btnAccept = new Button
            {
                Text = "❄️ Let the Magic Begin! ❄️",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Size = new Size(280, 50),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 130, 190),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            // The button has a fixed size, so its Width is already known and can be used for
            // centring.
            btnAccept.Location = new Point((ClientSize.Width - btnAccept.Width) / 2, yPos);
            btnAccept.FlatAppearance.BorderColor = Color.FromArgb(100, 200, 255);
            btnAccept.FlatAppearance.BorderSize = 2;
            btnAccept.Click += (s, e) => this.Close();
            this.Controls.Add(btnAccept);

            // Allow clicking anywhere to close
            this.Click += (s, e) => this.Close();

            // Adds the 50-pixel button height plus a 10-pixel gap. The client height is then set
            // to the running total, so the form grows or shrinks to fit the content while keeping
            // its width.
            yPos += 60;
            this.ClientSize = new Size(ClientSize.Width, yPos);
        }

        /// <summary>
        /// A non-empty category always wins. Otherwise the arm limit is checked from the highest
        /// threshold down: for example, 22 fails 31 and 25 and matches 21. A value of 12 or less,
        /// including zero or a negative number, gets the last title.
        /// </summary>
        string GetCategoryDisplay(string category, int maxArms)
        {
            if (!string.IsNullOrEmpty(category))
                return "✨ " + category + " ✨";
            else if (maxArms >= 31)
                return "🌌 Infinite Crystal 🌌";
            else if (maxArms >= 25)
                return "❄️ Eternal Frost ❄️";
            else if (maxArms >= 21)
                return "☃️ Jack's Blessing ☃️";
            else if (maxArms >= 17)
                return "🌨️ Blizzard Crown 🌨️";
            else if (maxArms >= 13)
                return "❄️ Winter's Whisper ❄️";
            else
                return "✨ Frost Touch ✨";
        }

        private void OpenLink(string url)
        {
            try
            {
                // The prefix check is case-sensitive. UseShellExecute hands the address to the
                // system's default handler, and any exception while launching is caught, so
                // nothing is shown if the launch fails.
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }
    }
}
