using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GradeCalc.Tests
{
    // Starts GradeCalc as a user does, through Program.Main on a UI thread of its own, in the
    // tests' own home (tests.runsettings). While it runs, a timer answers message boxes, noting
    // their text, and runs the steps a test has queued for windows that open later.
    static class App
    {
        public static string DataDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GradeCalc"); } }
        public static string DataFile { get { return Path.Combine(DataDir, "data.json"); } }
        public static readonly List<string> Messages = new List<string>();
        public static DialogResult Answer = DialogResult.Yes;
        static readonly List<Func<bool>> steps = new List<Func<bool>>();

        // One UI thread for every start, as in the program: Mono's WinForms posts the
        // continuations of awaits to the first thread that had a window.
        static readonly BlockingCollection<Action> runs = new BlockingCollection<Action>();
        static App()
        {
            var ui = new Thread(() => { foreach (var run in runs.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        /// <summary>Writes the saved data that the next start will read.</summary>
        public static void Save(params string[] nameGrades)
        {
            Store.Data = new AppData();
            for (int i = 0; i < nameGrades.Length; i += 2)
                Store.Data.Subjects.Add(new SubjectData { Name = nameGrades[i], Grades = nameGrades[i + 1] });
            Store.NoPersist = false;
            Store.Save();
        }

        /// <summary>Starts the program with args, runs drive once its window is shown, then closes it.</summary>
        public static void Run(string[] args, Action<MainForm> drive)
        {
            Program.ForceDark = -1; Program.ForceAccent = null; Program.StartTab = 0; Program.Demo = false;
            Store.NoPersist = false;
            Messages.Clear(); steps.Clear(); Answer = DialogResult.Yes;
            Exception error = null;
            var done = new ManualResetEventSlim();
            runs.Add(() =>
            {
                bool driven = false;
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f.GetType().Name == "MessageBoxForm")
                        {
                            Messages.Add(f.Text + ": " + Field<string>(f, "msgbox_text"));
                            f.DialogResult = Answer;
                        }
                    try
                    {
                        if (steps.Count > 0 && steps[0]()) steps.RemoveAt(0);
                    }
                    catch (Exception e)
                    {
                        // A failed step closes the dialogs, so that the test goes on to fail.
                        error = e; steps.Clear();
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (!(f is MainForm)) f.Close();
                    }
                    var main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                    if (driven || main == null || !main.Visible) return;
                    driven = true;
                    // Outside the tick: Mono does not fire a timer again while its Tick runs, and
                    // the drive may open dialogs that the timer must answer.
                    main.BeginInvoke((Action)delegate
                    {
                        try { drive(main); }
                        catch (Exception e) { error = e; }
                        main.Close();
                    });
                };
                timer.Start();
                try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
                catch (TargetInvocationException e) { error = error ?? e.InnerException; }
                timer.Dispose();
                done.Set();
            });
            if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("GradeCalc did not close");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Queues a step for a window that opens later; it runs on each tick until it returns true, then the next.</summary>
        public static void Then(Func<bool> step) { steps.Add(step); }

        /// <summary>Lets the program work (timers, browser) until cond holds.</summary>
        public static void WaitFor(Func<bool> cond, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!cond())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in time");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }

        public static void Call(object o, string method, params object[] args)
        {
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)
                .Invoke(o, args);
        }

        public static object Prop(object o, string name) { return o.GetType().GetProperty(name).GetValue(o); }

        /// <summary>What a click does: the control's own OnClick.</summary>
        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }

        public static void Key(Control c, Keys k) { Call(c, "OnKeyDown", new KeyEventArgs(k)); }

        /// <summary>The controls of type T under root, in the order they were added.</summary>
        public static List<T> All<T>(Control root) where T : Control
        {
            var list = new List<T>();
            foreach (Control c in root.Controls) { if (c is T) list.Add((T)c); list.AddRange(All<T>(c)); }
            return list;
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            return All<T>(root).Single(c => c.Text == text);
        }
    }
}
