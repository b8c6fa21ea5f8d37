using System;
using System.Windows.Forms;

namespace ralnoRen
{
    static class Program
    {
        /// <summary>
        /// Shows the disk screen in a window of its own size.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = "HDD Info";
            form.ClientSize = new System.Drawing.Size(600, 480);
            form.Controls.Add(new uc_HDDInfo());
            Application.Run(form);
        }
    }
}
