using System;
using System.Windows.Forms;

namespace GarriLin
{
    /// <summary>
    /// Example: a form holding one GlowProgressBar whose Value comes from the command line (50
    /// without one).
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            GlowProgressBar bar = new GlowProgressBar();
            bar.Value = args.Length > 0 ? int.Parse(args[0]) : 50;
            bar.SetBounds(12, 12, 206, 26);
            Form form = new Form();
            form.Text = "GlowProgressBar " + bar.Value;
            form.ClientSize = new System.Drawing.Size(230, 50);
            form.Controls.Add(bar);
            Application.Run(form);
        }
    }
}
