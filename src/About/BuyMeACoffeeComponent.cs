/*
 * A Grasshopper component with no inputs, outputs or solving logic, drawn as an image banner that
 * leads to a support page. Its nested attributes class decodes the banner from a Base64 string
 * when it is constructed. Layout then sizes the component to the banner's aspect ratio, and Render
 * paints the banner with an outline. Double-clicking inside the banner area shows a modal message
 * box and then opens a browser page. The context-menu items open web pages or a dialog, and the
 * three public flags keep toggle state for those items between clicks.
 */
using GalneTix.Utils;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using Grasshopper.Kernel.Types;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

namespace GalneTix.About
{
    public class BuyMeACoffeeComponent : GH_Component
    {
        /// <summary>
        /// Each flag flips on every click of its menu item, and the item's action runs only when
        /// the flip leaves the flag true.
        /// </summary>
        public bool myMenu_info = false;
        public bool myMenu_A = false;
        public bool myMenu_B = false;
        public BuyMeACoffeeComponent()
          : base("ATk Support-BuyMeACoffee", "LA_ATk-BuyMeACoffee",
            "Thank the author for this work by inviting him for a coffee. Right click on this component for more info.\nby Ralsavan Peltenix",
            "Zallenia", "0.About")
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new BuyMeACoffeeAttributes(this);
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }               

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // These are reset before every solution, so the canvas always shows the double-click
            // prompt, and turning off MutableNickName keeps users from renaming the component.
            this.Description = "A double click away from being invited for a coffee.";
            this.Message = "Double-click me";
            MutableNickName = false;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Items are added after the base menu entries, and each handler is paired with its own
            // icon resource.
            Menu_AppendItem(menu, "ZalleniaDEV Log", Menu_info_DoClick, Properties.Resources.Zallenia_DEV_logo_24);
            Menu_AppendItem(menu, "About this component", Menu_B_DoClick, Properties.Resources.AboutComp_icon1_24);
            Menu_AppendItem(menu, "Pending Coffee meaning", Menu_A_DoClick, Properties.Resources.ATk_bmc_icons3_24);
        }
        private void Menu_info_DoClick(Object sender, EventArgs e)
        {
            // The assignment inside the condition toggles the flag first, so the page opens on the
            // first, third and fifth clicks but not on the clicks in between.
            if (myMenu_info = !myMenu_info)
            {
                Process.Start("https://toolkit-blog.example/blog/toolkit/");
            }
        }
        private void Menu_A_DoClick(Object sender, EventArgs e)
        {
            // Same toggle as the info item: the dialog appears only when the flag flips to true.
            if (myMenu_A = !myMenu_A)
            {
                var message = "\nI convert \"na' tazzulel e' cafè\" (a Neapolitan little cup of espresso coffee)\ninto research, tools, workflows whatever could be helpful for architects and designers.\n\n\"In Naples, once upon a time, there was a beautiful habit: when a person was excited and had a coffee at the bar, instead of one he paid for two.The second, named \"caffè sospeso\" (pending coffee) was reserved for the customer who came immediately after. In other words, it was a coffee offered to humanity.\"\n\nIf you come around Naples ...a \"caffè sospeso\" always still waiting for you!";
                CustomMsgBoxBMCpend MBox = new CustomMsgBoxBMCpend(message);
                // ShowDialog blocks until the box is closed.
                MBox.ShowDialog();
                
            }
        }
        private void Menu_B_DoClick(Object sender, EventArgs e)
        {
            if (myMenu_B = !myMenu_B)
            {
                Process.Start("https://toolkit-blog.example/blog/atk-v1-2-9-fix-and-small-updates/#tc_bmc");
            }
        }


        /// <summary>
        /// Left empty because the component produces no data and exists only for its drawing and
        /// click handling.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {           
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.ATk_bmc_icons3_24;
        public override Guid ComponentGuid => new Guid("FED337D4-10E9-4DA3-83F1-D01157CD5679");

        public class BuyMeACoffeeAttributes : GH_ComponentAttributes
        {
            /// <summary>
            /// Decoded banner, which stays null if decoding fails; Render then skips drawing it.
            /// </summary>
            Image _bannerImage;
            /// <summary>
            /// Canvas rectangle of the banner, set by Layout and used by Render for both the image
            /// and its outline.
            /// </summary>
            RectangleF _bannerBox;
            public BuyMeACoffeeAttributes(IGH_Component component) : base(component)
            {
                BannersCollection bannersColl = new BannersCollection();

                string BannerString = bannersColl.banner03;


                try
                {
                    // Malformed Base64 or unreadable image data raises an exception, which is
                    // caught below and reported in a message box.
                    byte[] imageBytes = Convert.FromBase64String(BannerString);

                    using (MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length))
                    {
                        _bannerImage = Image.FromStream(ms, true);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Errore durante la conversione dell'immagine: " + ex.Message);
                }
            }

            protected override void Layout()
            {
                // After the base layout runs, its Bounds height is reused below as the banner
                // height.
                Owner.IconDisplayMode = GH_IconDisplayMode.name;
                base.Layout();

                // The banner keeps its aspect ratio while matching the base layout's height. For a
                // 40-unit-high layout and a 200×50 image, the scale is 0.8 and the box becomes
                // 160×40.
                float _scale = Bounds.Height / _bannerImage.Height;
                m_innerBounds = new RectangleF(Bounds.X, Bounds.Y, _bannerImage.Width * _scale, _bannerImage.Height * _scale);
                _bannerBox = m_innerBounds;

                // Parameters are laid out against the banner box, but this component registers
                // none, so both loops below run over empty lists.
                LayoutInputParams(Owner, m_innerBounds);
                LayoutOutputParams(Owner, m_innerBounds);

                foreach (IGH_Param param in Owner.Params.Input)
                {
                    RectangleF bounds = param.Attributes.Bounds;
                    // Each input grip would move to the right edge of its slot and narrow to 5
                    // units, while output grips collapse to zero width.
                    bounds.X = bounds.Right;
                    bounds.Width = 5;
                    param.Attributes.Bounds = bounds;
                }

                foreach (IGH_Param param in Owner.Params.Output)
                {
                    RectangleF bounds = param.Attributes.Bounds;
                    bounds.Width = 0;
                    param.Attributes.Bounds = bounds;
                }

                // The final bounds come from the banner box plus the parameter layout, so the
                // component's outline follows the banner.
                Bounds = LayoutBounds(Owner, m_innerBounds);
            }

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
            {
                RectangleF bounds = Bounds;
                // Only the objects channel is drawn here; wires and the other channels use the
                // base rendering.
                if (channel == GH_CanvasChannel.Objects)
                {
                    // Drawing is skipped when the bounds, grown by a 10-unit margin, fall outside
                    // the viewport.
                    if (canvas.Viewport.IsVisible(ref bounds, 10.0f))
                    {
                        // The capsule is drawn first so the banner image paints over it.
                        RenderComponentCapsule(canvas, graphics, true, false, false, true, false, false);

                        if (_bannerImage != null)
                        {
                            graphics.DrawImage(_bannerImage, _bannerBox);

                            // A 5-unit rounded outline is drawn over the image edge, and its style
                            // follows the selected, locked and hidden states.
                            GraphicsPath path = GH_CapsuleRenderEngine.CreateRoundedRectangle(_bannerBox, 5);
                            GH_PaletteStyle style = GH_CapsuleRenderEngine.GetImpliedStyle(GH_Palette.White, Selected, Owner.Locked,
                                Owner.Hidden);

                            using (Pen pen = new Pen(style.Edge) { LineJoin = LineJoin.Round })
                            {
                                graphics.DrawPath(pen, path);
                            }

                        }

                    }
                }
                else
                {
                    base.Render(canvas, graphics, channel);
                }
            }

            public override void SetupTooltip(PointF point, GH_TooltipDisplayEventArgs e)
            {
                e.Title = "Support to Ralsavan Peltenix with BuyMe a Coffee!";
                e.Text = "Show your appreciation to the author by inviting him for a coffee ☕\nRight-click to learn about \"pending coffee\"\n";
                e.Description = "Double-click to visit:\n\rhttps://coffee-support.example/author";

                // The tooltip uses the component's own 24-pixel icon.
                e.Icon = Owner.Icon_24x24;

            }

            public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
            {
                // The hit area is a fixed 250×50 canvas-unit rectangle anchored at Pivot, separate
                // from the banner's laid-out size. Double-clicks outside it fall through to the
                // base handler.
                RectangleF logoBounds = new RectangleF(Pivot, new SizeF(250, 50));
                if (logoBounds.Contains(e.CanvasLocation))
                {
                    CustomMsgBoxBMC MBox = new CustomMsgBoxBMC();
                    // The browser page opens only after the modal box is closed, and returning
                    // Handled stops further handling of the double-click.
                    MBox.ShowDialog();
                    Process.Start("https://coffee-support.example/author");
                    return GH_ObjectResponse.Handled;
                }

                return base.RespondToMouseDoubleClick(sender, e);
            }
        }
    }
}
