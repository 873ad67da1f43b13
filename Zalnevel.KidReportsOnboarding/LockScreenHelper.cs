using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LockScreenHelper
{
    /// <summary>
    /// Gathers an extra's open forms under its main form while the desktop program is locked and
    /// puts them back afterwards.
    /// </summary>
    public class FormIterate
    {
        private readonly string formName;
        private readonly Dictionary<Form, Point> savedPositions = new Dictionary<Form, Point>();

        public FormIterate(string formName)
        {
            this.formName = formName;
        }

        /// <summary>
        /// Centres every open form on the main form, remembering where each stood, and returns
        /// the largest width and height among them: the size a splash must cover.
        /// </summary>
        public Size RepositionOpenForms()
        {
            var size = Size.Empty;
            var mainForm = Application.OpenForms[formName];
            if (mainForm == null)
            {
                return size;
            }

            var centre = new Point(mainForm.Left + mainForm.Width / 2, mainForm.Top + mainForm.Height / 2);
            foreach (Form form in Application.OpenForms)
            {
                if (!savedPositions.ContainsKey(form))
                {
                    savedPositions.Add(form, form.Location);
                }

                form.Location = new Point(centre.X - form.Width / 2, centre.Y - form.Height / 2);
                size = new Size(System.Math.Max(size.Width, form.Width), System.Math.Max(size.Height, form.Height));
            }

            return size;
        }

        public void RestoreOpenFormPositions()
        {
            foreach (var saved in savedPositions)
            {
                if (!saved.Key.IsDisposed)
                {
                    saved.Key.Location = saved.Value;
                }
            }

            savedPositions.Clear();
        }
    }

    /// <summary>
    /// The splash that covers an extra's forms while the desktop program is locked.
    /// </summary>
    public class LockSplash : Form
    {
        public LockSplash(ref Form parent, Size size)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Size = size;
            Location = new Point(parent.Left + (parent.Width - size.Width) / 2, parent.Top + (parent.Height - size.Height) / 2);
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Locked. Unlock the desktop program to continue."
            });
        }
    }
}
