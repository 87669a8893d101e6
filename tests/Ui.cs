/*
 * Runs every form test on one STA thread that drains a queue of actions. The Window wrapper finds
 * MainForm's controls by type and position and fires its protected handlers by reflection. Files
 * builds temp folders, test images and the settings file the form reads. Parallel runs are
 * switched off because the tests share this thread, the settings file, the clipboard and
 * environment variables such as PATH.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeldeNex.Tests
{
    // Every form lives on one STA thread; a test hands its body to it and waits.
    static class Ui
    {
        /// <summary>
        /// Queue of test bodies, drained in order by the single UI thread.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Ui()
        {
            // The loop never ends; as a background thread it doesn't keep the test process alive.
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // WinForms needs STA for the clipboard and drag-and-drop data.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
        public static void Run(Action body)
        {
            ExceptionDispatchInfo err = null;
            using (var done = new ManualResetEventSlim())
            {
                // Any exception is captured on the UI thread, and done is set in finally so the
                // caller isn't left waiting.
                work.Add(() => { try { body(); } catch (Exception e) { err = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } });
                done.Wait();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack in the test
            // failure.
            err?.Throw();
        }

        /// <summary>
        /// Processes window messages every 10 ms until the condition holds, so timers and events
        /// queued by worker threads get to run; it throws TimeoutException once ms have passed.
        /// </summary>
        public static void Pump(Func<bool> until, int ms = 60000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!until())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Application.DoEvents(); Thread.Sleep(10);
            }
        }
    }

    // MainForm as Main makes it, found through its Controls.
    sealed class Window : IDisposable
    {
        public readonly MainForm Form;
        public Window(bool demo, params string[] args) : this(new MainForm(args, demo)) { }
        /// <summary>
        /// DoEvents after Show lets the load and shown handlers run before the test looks at any
        /// control.
        /// </summary>
        public Window(MainForm form) { Form = form; Form.Show(); Application.DoEvents(); }
        /// <summary>
        /// Close runs the form's closing handlers; the settings test relies on them to write
        /// settings.txt.
        /// </summary>
        public void Dispose() { if (!Form.IsDisposed) Form.Close(); Form.Dispose(); }

        /// <summary>
        /// The lookups below rely on the order of Form.Controls: the combo boxes come in size,
        /// format, output order, the quality label sits just before the slider and the result label
        /// just after the progress bar.
        /// </summary>
        Control[] All => Form.Controls.Cast<Control>().ToArray();
        public ComboBox Size => All.OfType<ComboBox>().ElementAt(0);
        public ComboBox Fmt => All.OfType<ComboBox>().ElementAt(1);
        public ComboBox Out => All.OfType<ComboBox>().ElementAt(2);
        public NumericUpDown Num => All.OfType<NumericUpDown>().Single();
        public TrackBar Quality => All.OfType<TrackBar>().Single();
        public Label QLabel => (Label)All[Array.IndexOf(All, Quality) - 1];
        public Label Drop => All.OfType<Label>().First();
        public ProgressBar Bar => All.OfType<ProgressBar>().Single();
        public Label Result => (Label)All[Array.IndexOf(All, Bar) + 1];
        public Button Go => All.OfType<Button>().Single();
        public LinkLabel Link(string text) => All.OfType<LinkLabel>().Single(l => l.Text == text);
        public CheckBox Box(string start) => All.OfType<CheckBox>().Single(c => c.Text.StartsWith(start));

        // Presses the button and waits until the worker has written its summary.
        public string RunAll()
        {
            Go.PerformClick();
            // Done when the text no longer starts with the progress message and carries a count
            // with 枚.
            Ui.Pump(() => !Result.Text.StartsWith("縮小しています") && Result.Text.Contains("枚 "));
            return Result.Text;
        }

        // A click as the user makes it, on controls that have no public PerformClick.
        public static void Click(Control c)
        {
            // LinkLabel clicks go through OnLinkClicked with the label's first link.
            if (c is LinkLabel l) Invoke(c, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
            else Invoke(c, "OnClick", EventArgs.Empty);
        }
        /// <summary>
        /// Delivers the paths as file-drop data, as if they had been dragged onto the form.
        /// </summary>
        public void Drag(params string[] paths) =>
            Invoke(Form, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        static void Invoke(object o, string name, object arg) =>
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new[] { arg });

        // Answers the next message box with r and hands back its text.
        public Func<string> Answer(DialogResult r)
        {
            string text = null;
            // Call this before the action that opens the box: the timer's ticks still fire inside
            // the modal loop, find the box, stop the timer and close it with r. The returned
            // function gives null until then.
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Modal);
                if (box == null) return;
                t.Stop();
                // Mono's message box keeps its text in an internal property for UI automation.
                text = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.DialogResult = r;
            };
            t.Start();
            return () => text;
        }
    }

    static class Files
    {
        public static string Folder()
        {
            // A new GUID-named folder per call, so tests don't share folders; nothing here deletes
            // them.
            var d = Path.Combine(Path.GetTempPath(), "nekotest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Image(string path, int w, int h, bool noise = false)
        {
            using (var b = new Bitmap(w, h, PixelFormat.Format24bppRgb))
            {
                // Fixed dpi and pixel content keep the files repeatable; noise uses seed 1, so
                // compressed sizes stay the same between runs.
                b.SetResolution(96, 96);
                var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, b.PixelFormat);
                var px = new byte[d.Stride * h];
                if (noise) new Random(1).NextBytes(px); else for (int i = 0; i < px.Length; i++) px[i] = (byte)(i % 3 == 2 ? 200 : 60);
                Marshal.Copy(px, 0, d.Scan0, px.Length);
                b.UnlockBits(d);
                // Only an exact .png extension saves as PNG; every other name is saved as JPEG.
                b.Save(path, Path.GetExtension(path) == ".png" ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return path;
        }

        /// <summary>
        /// Disposing the bitmap frees the file, so tests can read or replace it afterwards.
        /// </summary>
        public static Size Dims(string path) { using (var i = new Bitmap(path)) return i.Size; }

        public static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldeNex", "settings.txt");
        // Writes settings.txt as the program saves it, or removes it when no line is given.
        public static void Settings(params string[] lines)
        {
            // No lines means the form starts with its defaults; File.Delete doesn't throw when the
            // file is missing.
            if (lines.Length == 0) { File.Delete(SettingsFile); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllLines(SettingsFile, lines);
        }
    }
}
