/*
 * Shows a fixed-size window filled by one clickable image; a click tries to open a web page,
 * reports a launch failure in a message box, then closes the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Zalnevel.KidReportsOnboarding.Properties;

namespace Zalnevel.KidReportsOnboarding
{
    public class frmUpsell : Form
    {
        private const string UpsellTargetUri = "http://vendor.example/products-and-services/services/kidreports/";

        private IContainer components;
        private PictureBox picUpsell;

        public frmUpsell()
        {
            InitializeComponent();
        }

        private void picUpsell_Click(object sender, EventArgs e)
        {
            try
            {
                // Any exception from launching the page is caught by the bare catch below and
                // shown to the user instead.
                Process.Start(UpsellTargetUri);
            }
            catch
            {
                MessageBox.Show(
                    "There was an error launching the page: http://vendor.example/products-and-services/services/kidreports/");
            }

            // Reached after success or failure, so every click closes the form.
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.picUpsell = new PictureBox();
            ((ISupportInitialize)this.picUpsell).BeginInit();
            this.SuspendLayout();
            // 
            // picUpsell
            // 
            this.picUpsell.Cursor = Cursors.Hand;
            this.picUpsell.Dock = DockStyle.Fill;
            this.picUpsell.Image = Resources.kidreports_popup_2018;
            this.picUpsell.Location = new Point(0, 0);
            this.picUpsell.Name = "picUpsell";
            this.picUpsell.Size = new Size(801, 530);
            this.picUpsell.TabIndex = 11;
            this.picUpsell.TabStop = false;
            this.picUpsell.Click += new EventHandler(this.picUpsell_Click);
            // 
            // frmUpsell
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(801, 530);
            this.Controls.Add(this.picUpsell);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "frmUpsell";
            this.Text = "Zalnevel Cloud";
            ((ISupportInitialize)this.picUpsell).EndInit();
            this.ResumeLayout(false);
        }
    }
}
