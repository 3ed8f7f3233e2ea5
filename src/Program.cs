/*
 * Starts the Windows Forms app. It hooks assembly resolution so the two WebView2 libraries load
 * from embedded resources, and parses command-line switches into static fields. It then loads
 * stored data, swapping in sample subjects in demo mode, measures DPI into Theme.Scale and runs
 * MainForm. The resolve handler is attached first, so any later failed load of those assemblies
 * reaches it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace GradeCalc
{
    static class Program
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string path);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// For the two WebView2 names, this reads the matching embedded resource into memory and
        /// loads the assembly from its bytes; any other name returns null, so normal resolution
        /// continues.
        /// </summary>
        static Assembly Resolve(object s, ResolveEventArgs a)
        {
            string n = new AssemblyName(a.Name).Name;
            string res = n == "Microsoft.Web.WebView2.Core" ? "wv2core.dll"
                       : n == "Microsoft.Web.WebView2.WinForms" ? "wv2wf.dll" : null;
            if (res == null) return null;
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(res))
            using (MemoryStream m = new MemoryStream())
            { st.CopyTo(m); return Assembly.Load(m.ToArray()); }
        }

        /// <summary>
        /// -1 means no --theme switch was given.
        /// </summary>
        public static int ForceDark = -1;          // 1 = dark, 0 = light
        public static System.Drawing.Color? ForceAccent;
        public static int StartTab;
        public static bool Demo;

        static void AddDemo(string name, string grades)
        {
            SubjectData d = new SubjectData();
            d.Name = name; d.Grades = grades;
            Store.Data.Subjects.Add(d);
        }

        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            foreach (string a in args)
            {
                // Later switches override earlier ones, and unrecognized arguments are ignored.
                if (a == "--theme=dark") ForceDark = 1;
                else if (a == "--theme=light") ForceDark = 0;
                else if (a.StartsWith("--accent=") && a.Length >= 9 + 6)
                {
                    // For example, "--accent=#1a2b3c" trims '#' and parses 1a, 2b, 3c as red 26,
                    // green 43, blue 60; bad hex or too few digits throws into the empty catch,
                    // leaving ForceAccent null.
                    try {
                        string h = a.Substring(9).TrimStart('#');
                        ForceAccent = System.Drawing.Color.FromArgb(
                            Convert.ToInt32(h.Substring(0, 2), 16), Convert.ToInt32(h.Substring(2, 2), 16), Convert.ToInt32(h.Substring(4, 2), 16));
                    } catch {}
                }
                else if (a.StartsWith("--tab=")) int.TryParse(a.Substring(6), out StartTab);
                else if (a == "--demo") Demo = true;
            }
            Store.Load();
            // Store.Load runs first, so demo subjects replace whatever was loaded.
            if (Demo)
            {
                Store.NoPersist = true;
                Store.Data.Subjects.Clear();
                AddDemo("Математика", "6 5 5 4 6");
                AddDemo("Български език", "5 5 6 4");
                AddDemo("Английски", "6 6 6 5");
                AddDemo("История", "4 5 4 5 3");
                AddDemo("Физика", "5 4 4 5");
                AddDemo("Биология", "6 5 6 6");
                AddDemo("Информатика", "6 6 6");
            }
            try { SetProcessDPIAware(); } catch { }
            // SetProcessDPIAware is called before this so the real DPI is reported; for example,
            // 144 DPI divided by the 96 baseline gives a scale of 1.5.
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                Theme.Scale = g.DpiX / 96f;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
