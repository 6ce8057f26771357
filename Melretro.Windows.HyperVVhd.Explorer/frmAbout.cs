/*
 * Builds a small fixed-size About dialog in code, without a designer file: a logo on the left, a
 * two-line label with the executing assembly's name and version, and an OK button. The button's
 * DialogResult together with AcceptButton lets a click or Enter close the form when it is shown
 * with ShowDialog. The assembly name is also used in the window title.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Melretro.Windows.HyperVVhd.Explorer
{
    /// <summary>
    /// About box: the program's name and version.
    /// </summary>
    public class frmAbout : Form
    {
        public frmAbout()
        {
            // GetExecutingAssembly is the assembly containing this form, so the name and version
            // shown are its own.
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();

            this.picLogo = new PictureBox();
            this.lblProduct = new Label();
            this.cmdOK = new Button();
            // 
            // picLogo
            // 
            this.picLogo.Image = Melretro.Windows.HyperVVhd.Explorer.Properties.Resources.BelvoFenImage;
            this.picLogo.Location = new Point(12, 12);
            this.picLogo.Size = new Size(64, 64);
            this.picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            // 
            // lblProduct
            // 
            this.lblProduct.Location = new Point(88, 12);
            this.lblProduct.Size = new Size(260, 64);
            this.lblProduct.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}\nVersion {1}", name.Name, name.Version);
            // 
            // cmdOK
            // 
            this.cmdOK.DialogResult = DialogResult.OK;
            // The button's right edge, 273 + 75 = 348, matches the label's, 88 + 260 = 348,
            // leaving a 12-pixel margin in the 360-pixel-wide client area.
            this.cmdOK.Location = new Point(273, 86);
            this.cmdOK.Size = new Size(75, 23);
            this.cmdOK.Text = "OK";
            // 
            // frmAbout
            // 
            this.AcceptButton = this.cmdOK;
            this.BackColor = Color.FromArgb(183, 208, 248);
            this.ClientSize = new Size(360, 121);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.lblProduct);
            this.Controls.Add(this.cmdOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            // The chained assignment sets all three properties to false.
            this.MaximizeBox = this.MinimizeBox = this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "About " + name.Name;
        }

        private PictureBox picLogo;
        private Label lblProduct;
        private Button cmdOK;
    }
}
