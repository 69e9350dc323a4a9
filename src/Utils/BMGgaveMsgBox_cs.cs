/*
 * Builds two small fixed-size WinForms dialogs that share one layout. Each is a 2×2
 * TableLayoutPanel with a banner picture in the top-left cell, a text label in the top-right cell
 * and a close button across the bottom row. The banner is decoded from BannersCollection.image01,
 * read as base64, and the window icon is made from the tab_icon_Zallenia resource bitmap.
 * CustomMsgBoxBMC shows a fixed message in a 300×180 window with an enlarged top row.
 * CustomMsgBoxBMCpend shows the text its caller passes in a 300×380 window.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using GalneTix.Properties;

namespace GalneTix.Utils{
    /// <summary>
    /// All layout happens in the constructor and the message text is fixed, so a caller only
    /// creates the form and shows it.
    /// </summary>
    public class CustomMsgBoxBMC : Form {
        private PictureBox pictureBox;
        private Label messageLabel;
        private Button closeButton;
        private TableLayoutPanel tableLayoutPanel;

        public CustomMsgBoxBMC() {
            this.Size = new Size(300, 180);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Text = "GalneTix";
            // Builds the window icon by copying the resource bitmap, turning it into an HICON
            // handle and wrapping that handle in an Icon.
            Bitmap bmp = new Bitmap(Properties.Resources.tab_icon_Zallenia);
            IntPtr Hicon = bmp.GetHicon();
            Icon NewIcon = System.Drawing.Icon.FromHandle(Hicon);
            this.Icon = NewIcon;


            tableLayoutPanel = new TableLayoutPanel {
                ColumnCount = 2,
                RowCount = 2,
                Dock = DockStyle.Fill
            };
            
            // The column percentages split the width 40/60: the picture gets the narrower left
            // column and the message the wider right one, about 120 and 180 pixels of a 300-pixel
            // window before borders.
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));      
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));     

            // Percent rows are sized relative to each other, so 95 and 5 give the top row almost
            // all the height and leave a thin strip for the button.
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 95));     
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 5));     
   
            this.Controls.Add(tableLayoutPanel);
            
            // Row Height
            tableLayoutPanel.RowStyles[0].Height = 300;      

            // Convert.FromBase64String throws FormatException when image01 is not valid base64,
            // and that exception leaves the constructor uncaught.
            BannersCollection bmc = new BannersCollection();
            string imageBase64 = bmc.image01;
            byte[] imageBytes = Convert.FromBase64String(imageBase64);
            using (MemoryStream ms = new MemoryStream(imageBytes)) {
                // Decodes the bytes into an image; Zoom keeps its aspect ratio while fitting it
                // inside the left cell.
                Image image = Image.FromStream(ms);
                pictureBox = new PictureBox {
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Fill
                };
            }
            tableLayoutPanel.Controls.Add(pictureBox, 0, 0);
            tableLayoutPanel.SetRowSpan(pictureBox, 1);


            messageLabel = new Label {
                Text = "You are awesome! Thank you for this \"tazzulel e' cafè\"! <3",
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            };
            tableLayoutPanel.Controls.Add(messageLabel, 1, 0);


            closeButton = new Button {
                Text = "Enjoy!",
                Dock = DockStyle.Right
            };
            // Closing is the button's only action, and no DialogResult is set here.
            closeButton.Click += (sender, e) => this.Close();
            // The button spans the whole bottom row from column 0; a span running past the last
            // column is refused by some WinForms layouts (Mono's) and the dialog never opens.
            tableLayoutPanel.Controls.Add(closeButton, 0, 1);
            tableLayoutPanel.SetColumnSpan(closeButton, 2);
        }
    }
    
    /// <summary>
    /// Uses the same layout as CustomMsgBoxBMC, but the label shows the caller's text, the window
    /// is 380 pixels tall and the top row keeps its plain 95/5 split.
    /// </summary>
    public class CustomMsgBoxBMCpend : Form {
        private PictureBox pictureBox;
        private Label messageLabel;
        private Button closeButton;
        private TableLayoutPanel tableLayoutPanel;

        public CustomMsgBoxBMCpend(String stringText) {
            this.Size = new Size(300, 380);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Text = "GalneTix";
            Bitmap bmp = new Bitmap(Properties.Resources.tab_icon_Zallenia);
            IntPtr Hicon = bmp.GetHicon();
            Icon NewIcon = System.Drawing.Icon.FromHandle(Hicon);
            this.Icon = NewIcon;

            tableLayoutPanel = new TableLayoutPanel {
                ColumnCount = 2,
                RowCount = 2,
                Dock = DockStyle.Fill
            };
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));      
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));     
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 95));     
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 5));     
            this.Controls.Add(tableLayoutPanel);

            BannersCollection bmc = new BannersCollection();
            string imageBase64 = bmc.image01;
            byte[] imageBytes = Convert.FromBase64String(imageBase64);
            using (MemoryStream ms = new MemoryStream(imageBytes)) {
                Image image = Image.FromStream(ms);
                pictureBox = new PictureBox {
                    Image = image,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Dock = DockStyle.Fill
                };
            }
            tableLayoutPanel.Controls.Add(pictureBox, 0, 0);
            tableLayoutPanel.SetRowSpan(pictureBox, 1); 

            // The caller's text fills the right-hand cell, centred vertically and aligned to the
            // left.
            messageLabel = new Label {
                Text = stringText,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill
            };
            tableLayoutPanel.Controls.Add(messageLabel, 1, 0);

            closeButton = new Button {
                Text = "Close!",
                Dock = DockStyle.Right
            };
            closeButton.Click += (sender, e) => this.Close();
            // Uses the same placement as the first dialog: row 1 from column 0, spanning both
            // columns and docked to the right edge of that span.
            tableLayoutPanel.Controls.Add(closeButton, 0, 1);
            tableLayoutPanel.SetColumnSpan(closeButton, 2);  
        }
    }
}
