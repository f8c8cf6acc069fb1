/*
 * A fixed-size dialog showing the program's name and the executing assembly's version, closed by
 * its OK button.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Evvovik.NGServerController {
    /// <summary>
    /// The program's name and version.
    /// </summary>
    public class About : Form {
        public About() {
            Text = "About";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(300, 90);
            Label label = new Label();
            // The version is read from the running assembly at run time, so it follows the build.
            label.Text = "Evvovik Control Server Controller\nVersion " + Assembly.GetExecutingAssembly().GetName().Version;
            label.SetBounds(12, 12, 276, 40);
            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(212, 56, 76, 24);
            ok.Click += (sender, e) => Close();
            Controls.Add(label);
            Controls.Add(ok);
        }
    }
}
