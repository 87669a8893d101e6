/*
 * Drives the main form through the Window helper on the shared UI thread. Each test first writes
 * or clears the settings file, then builds source images in fresh temp folders, starts a form with
 * those paths as arguments, and checks the drop label, the result label and the files written.
 * Message boxes are answered by a timer that is registered before the click that opens them. Runs
 * are awaited by pumping messages until the result label shows a summary. One test also starts the
 * built program as a separate process and feeds it paths over a named pipe.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SeldeNex.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Settings written before the form starts set its controls: size=6 selects index 6 with 25
        /// in the number box, fmt=2 selects the third format and noup=0 clears the 小さい画像 box. Index
        /// 6 scales by percent, so the 400×300 image shows as 100×75 in the drop label.
        /// </summary>
        [Fact]
        public void StartReadsSettingsAndAddsArguments() => Ui.Run(() =>
        {
            Files.Settings("size=6", "fmt=2", "noup=0", "c6=25");
            var a = Files.Image(Path.Combine(Files.Folder(), "a.jpg"), 400, 300);
            using (var w = new Window(true, a))
            {
                Assert.Equal(6, w.Size.SelectedIndex);
                Assert.Equal(25, w.Num.Value);
                Assert.Equal(2, w.Fmt.SelectedIndex);
                Assert.False(w.Box("小さい画像").Checked);
                Assert.StartsWith("画像 1枚", w.Drop.Text);
                Assert.EndsWith("a.jpg　400×300 → 100×75", w.Drop.Text);
            }
        });

        /// <summary>
        /// Switching from the percent mode at index 6 to index 4 and back must restore 50 rather
        /// than carry over 2400. A run then halves the 4000×3000 source to 2000×1500, which proves
        /// the restored value is the one used.
        /// </summary>
        [Fact]
        public void PercentKeepsItsValueAfterLongEdge() => Ui.Run(() =>
        {
            Files.Settings();
            var a = Files.Image(Path.Combine(Files.Folder(), "a.jpg"), 4000, 3000);
            using (var w = new Window(true, a))
            {
                w.Size.SelectedIndex = 6;
                Assert.Equal(50, w.Num.Value);
                w.Size.SelectedIndex = 4;
                Assert.Equal(2400, w.Num.Value);
                w.Size.SelectedIndex = 6;
                Assert.Equal(50, w.Num.Value);
                w.RunAll();
                Assert.Equal(new Size(2000, 1500), Files.Dims(Path.ChangeExtension(a, null) + "_small.jpg"));
            }
        });
        [Fact]
        public void AddTakesImagesOfFoldersOnce() => Ui.Run(() =>
        {
            Files.Settings();
            // The arguments mix a file, its folder and a text file. The folder adds b.png, a.jpg
            // is not added twice and notes.txt is dropped, so two images remain. The label names
            // the first with ほか and sums both sizes through Logic.Bytes.
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 400, 300), b = Files.Image(Path.Combine(d, "b.png"), 40, 30);
            File.WriteAllText(Path.Combine(d, "notes.txt"), "x");
            using (var w = new Window(true, a, d, Path.Combine(d, "notes.txt")))
            {
                string sum = Logic.Bytes(new FileInfo(a).Length + new FileInfo(b).Length);
                Assert.Equal("画像 2枚（合計 " + sum + "）\na.jpg ほか　400×300 → 400×300", w.Drop.Text);
                // Dropping the folder and b again adds nothing; only the new c.jpg from another
                // folder raises the count to 3.
                w.Drag(d, b);
                Assert.StartsWith("画像 2枚", w.Drop.Text);
                w.Drag(Files.Image(Path.Combine(Files.Folder(), "c.jpg"), 40, 30));
                Assert.StartsWith("画像 3枚", w.Drop.Text);
            }
        });

        [Fact]
        public void ClearEmptiesTheList() => Ui.Run(() =>
        {
            Files.Settings();
            using (var w = new Window(true, Files.Image(Path.Combine(Files.Folder(), "a.jpg"), 40, 30)))
            {
                // Clearing returns the drop label to its empty prompt and disables the start
                // button, so an empty list can't be run.
                Window.Click(w.Link("空にする"));
                Assert.StartsWith("ここに画像やフォルダをドラッグ", w.Drop.Text);
                Assert.False(w.Go.Enabled);
            }
        });

        [Fact]
        public void SizeModesShowTheirTargetAndKeepTheirValues() => Ui.Run(() =>
        {
            Files.Settings();
            using (var w = new Window(true, Files.Image(Path.Combine(Files.Folder(), "a.jpg"), 4000, 3000)))
            {
                var shown = new[] { "1920×1440", "1280×960", "800×600", "2000×1500" };
                // For indexes 0 to 3 the number box is hidden and the 4000×3000 source maps to a
                // fixed target each; index 3 yields exactly half the size.
                for (int i = 0; i < 4; i++) { w.Size.SelectedIndex = i; Assert.EndsWith("→ " + shown[i], w.Drop.Text); Assert.False(w.Num.Visible); }
                // Indexes 4 and 5 take their value from the number box: 1000 gives 1000×750 and
                // 300 gives 300×225, both kept at the 4:3 ratio.
                w.Size.SelectedIndex = 4; w.Num.Value = 1000;
                Assert.EndsWith("→ 1000×750", w.Drop.Text);
                w.Size.SelectedIndex = 5; w.Num.Value = 300;
                Assert.EndsWith("→ 300×225", w.Drop.Text);
                // Index 7 shows the size cap instead of dimensions; returning to index 4 must
                // bring back its own 1000.
                w.Size.SelectedIndex = 7;
                Assert.EndsWith("→ 500KB以下", w.Drop.Text);
                w.Size.SelectedIndex = 4;
                Assert.Equal(1000, w.Num.Value);
            }
        });

        [Fact]
        public void FormatAndQuality() => Ui.Run(() =>
        {
            Files.Settings();
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 40, 30), b = Files.Image(Path.Combine(d, "b.png"), 40, 30);
            using (var w = new Window(true, a))
            {
                // Format index 2 writes PNG whatever the source type, so a_small.png made from a
                // JPEG source must decode as PNG, and the quality slider is disabled with its
                // lossless note.
                w.Fmt.SelectedIndex = 2;
                Assert.Equal("画質：（PNGは劣化なし）", w.QLabel.Text);
                Assert.False(w.Quality.Enabled);
                w.RunAll();
                using (var img = Image.FromFile(Path.Combine(d, "a_small.png"))) Assert.Equal(ImageFormat.Png.Guid, img.RawFormat.Guid);

                // Format index 1 forces JPEG and shows the slider value; the size-cap mode at
                // index 7 then sets quality to automatic and disables the slider again.
                w.Fmt.SelectedIndex = 1; w.Quality.Value = 60;
                Assert.Equal("JPEGの画質：60", w.QLabel.Text);
                w.Size.SelectedIndex = 7;
                Assert.Equal("画質：自動", w.QLabel.Text);
                Assert.False(w.Quality.Enabled);
                // Back at size index 0, the PNG source b is written as JPEG under the .jpg name.
                w.Size.SelectedIndex = 0;
                w.Form.Add(new[] { b }, false);
                w.RunAll();
                using (var img = Image.FromFile(Path.Combine(d, "b_small.jpg"))) Assert.Equal(ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
            }
        });

        [Fact]
        public void SaveBesideNumberedOrInFolder() => Ui.Run(() =>
        {
            Files.Settings();
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 40, 30);
            using (var w = new Window(true, a))
            {
                w.RunAll();
                // A second run on the same source doesn't overwrite the first output, so it takes
                // the numbered name a_small (2).jpg.
                w.Form.Add(new[] { a }, false);
                w.RunAll();
                Assert.True(File.Exists(Path.Combine(d, "a_small.jpg")));
                Assert.True(File.Exists(Path.Combine(d, "a_small (2).jpg")));
                // Output index 1 saves into a 縮小 subfolder beside the source and keeps the
                // original name without the suffix.
                w.Out.SelectedIndex = 1;
                w.Form.Add(new[] { a }, false);
                w.RunAll();
                Assert.True(File.Exists(Path.Combine(d, "縮小", "a.jpg")));
            }
        });

        [Fact]
        public void ReplaceAsksThenSendsTheOriginalToTheTrash() => Ui.Run(() =>
        {
            // out=2 replaces the source in place, and the form asks before doing so.
            Files.Settings("out=2");
            string a = Files.Image(Path.Combine(Files.Folder(), "replace.jpg"), 4000, 3000);
            var original = File.ReadAllBytes(a);
            using (var w = new Window(true, a))
            {
                // The answer is queued before the click because the message box is modal, and
                // PerformClick returns only once the box closes.
                var asked = w.Answer(DialogResult.Cancel);
                w.Go.PerformClick();
                Assert.NotNull(asked());
                // Cancel must leave the source bytes and the list untouched.
                Assert.Equal(original, File.ReadAllBytes(a));
                Assert.StartsWith("画像 1枚", w.Drop.Text);

                // With OK the run goes ahead. The first answer's timer stopped when it closed its
                // box, so only this one is waiting.
                w.Answer(DialogResult.OK);
                Assert.StartsWith("1枚 ", w.RunAll());
            }
            // The source now holds the 1920×1440 result with no other file beside it, and the
            // original bytes turn up in the per-user trash folder under HOME.
            Assert.Equal(new Size(1920, 1440), Files.Dims(a));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(a)));
            var trash = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local/share/Trash/files");
            Assert.Contains(Directory.GetFiles(trash, "replace*"), f => File.ReadAllBytes(f).SequenceEqual(original));
        });

        [Fact]
        public void OptionsKeepSmallImagesAndTheFileTime() => Ui.Run(() =>
        {
            // Under size=4 the target of 2400 exceeds the 800×600 source, so the 小さい画像 box decides
            // whether the image is enlarged.
            Files.Settings("size=4");
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 800, 600);
            var when = new DateTime(2020, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(a, when);
            using (var w = new Window(true, a))
            {
                // With both boxes at their defaults, the output keeps 800×600 and the source's
                // write time.
                w.RunAll();
                Assert.Equal(new Size(800, 600), Files.Dims(Path.Combine(d, "a_small.jpg")));
                Assert.Equal(when, File.GetLastWriteTime(Path.Combine(d, "a_small.jpg")));

                // Clearing both boxes enlarges the image to 2400×1800 and leaves the output with
                // the time it was written.
                w.Box("小さい画像").Checked = false; w.Box("ファイルの日時").Checked = false;
                w.Form.Add(new[] { a }, false);
                w.RunAll();
                Assert.Equal(new Size(2400, 1800), Files.Dims(Path.Combine(d, "a_small (2).jpg")));
                Assert.NotEqual(when, File.GetLastWriteTime(Path.Combine(d, "a_small (2).jpg")));
            }
        });

        [Fact]
        public void RunShowsTheSummaryCopiesAndOpensTheFolder() => Ui.Run(() =>
        {
            Files.Settings();
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 4000, 3000), o = Path.Combine(d, "a_small.jpg");
            // An explorer.exe of the test's own, which writes down what it was given.
            string bin = Files.Folder(), said = Path.Combine(bin, "said");
            // The stub writes its first argument to said. It is put first on PATH so that the
            // form's folder opening runs it, and PATH is restored in finally so later tests see
            // the real one.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > '" + said + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var w = new Window(true, a))
                {
                    string text = w.RunAll();
                    // The result text is the summary for one image followed by the clipboard note,
                    // computed from the real input and output sizes.
                    Assert.Equal(Logic.Summary(1, new FileInfo(a).Length, new FileInfo(o).Length, 0) + "\nコピーもしました（そのまま貼り付けできます）", text);
                    Assert.Equal(1, w.Bar.Value);
                    Assert.True(Clipboard.ContainsImage());
                    Assert.True(w.Link("フォルダを開く").Visible);
                    Window.Click(w.Link("フォルダを開く"));
                    // said may exist before echo has finished writing, so the short sleep lets the
                    // line land before it is read.
                    Ui.Pump(() => File.Exists(said), 10000);
                    Thread.Sleep(200);
                    // The folder is opened with the output file selected.
                    Assert.Equal("/select," + o, File.ReadAllText(said).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        });

        [Fact]
        public void MaxKBFitsByQualityThenByShrinking() => Ui.Run(() =>
        {
            // size=7 with c7=100 caps the output at 100KB. Noise from a fixed seed resists
            // compression, so besides fitting the cap the width must also drop below 1600.
            Files.Settings("size=7", "c7=100");
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 1600, 1200, noise: true);
            using (var w = new Window(true, a)) w.RunAll();
            var o = Path.Combine(d, "a_small.jpg");
            Assert.InRange(new FileInfo(o).Length, 1, 100 * 1024);
            Assert.True(Files.Dims(o).Width < 1600);
        });

        [Fact]
        public void RefusedFilesAreCountedAndListedWithTheirReasons() => Ui.Run(() =>
        {
            Files.Settings();
            string d = Files.Folder();
            // Two frames of 1×1, each with its own delay, looping.
            byte[] loop = new byte[] { 0x21, 0xFF, 11 }.Concat(Encoding.ASCII.GetBytes("NETSCAPE2.0")).Concat(new byte[] { 3, 1, 0, 0, 0 }).ToArray();
            byte[] frame = { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x44, 1, 0 };
            var gif = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 0, 1, 0, 0x80, 0, 0, 0, 0, 0, 255, 255, 255 }
                .Concat(loop).Concat(frame).Concat(frame).Concat(new byte[] { 0x3B }).ToArray();
            File.WriteAllBytes(Path.Combine(d, "anim.gif"), gif);
            File.WriteAllText(Path.Combine(d, "broken.jpg"), "not a picture");
            File.WriteAllText(Path.Combine(d, "photo.heic"), "not a picture");
            // The folder holds only three files the form refuses, so nothing is written. The
            // summary shows zero images plus the three refusals, and the folder link stays hidden.
            using (var w = new Window(true, d))
            {
                Assert.Equal("0枚 1KB → 1KB　読めなかった 3枚（押すと理由）", w.RunAll());
                Assert.False(w.Link("フォルダを開く").Visible);
                // Clicking the result label opens a box with one reason per file; the lines are
                // sorted so the check doesn't depend on their order.
                var list = w.Answer(DialogResult.OK);
                Window.Click(w.Result);
                var lines = list().Split('\n').OrderBy(l => l).ToArray();
                Assert.StartsWith("anim.gif：動くGIF", lines[0]);
                Assert.StartsWith("broken.jpg：画像として読めません", lines[1]);
                Assert.StartsWith("photo.heic：このパソコンでは読めない形式です", lines[2]);
            }
        });

        /// <summary>
        /// Key for the image context-menu command under the current user; the tests read it
        /// directly from the registry.
        /// </summary>
        const string MENU = @"Software\Classes\SystemFileAssociations\image\shell\SeldeNex\command";

        [Fact]
        public void MenuIsRegisteredOnTheFirstRealRunOnlyAndFollowsItsBox() => Ui.Run(() =>
        {
            Files.Settings();
            // demo false makes the form start as a real start. With no settings file it writes
            // one, checks the menu box and registers a command whose last argument is the quoted
            // %1.
            using (var w = new Window(false))
            {
                Assert.True(File.Exists(Files.SettingsFile));
                Assert.True(w.Box("右クリックメニュー").Checked);
                using (var k = Registry.CurrentUser.OpenSubKey(MENU)) Assert.EndsWith("\" \"%1\"", (string)k.GetValue(""));
                // Unchecking the box removes the key at once.
                w.Box("右クリックメニュー").Checked = false;
                Assert.Null(Registry.CurrentUser.OpenSubKey(MENU));
            }
            // A second real start reads the saved settings file, so the box stays cleared.
            using (var w = new Window(false)) Assert.False(w.Box("右クリックメニュー").Checked);
        });

        [Fact]
        public void MenuStartRunsByItselfWithoutAsking() => Ui.Run(() =>
        {
            // auto=1 starts the run on launch and out=2 replaces in place. No answer is queued,
            // and the source ending at 1920×1440 shows the run went through without a prompt.
            Files.Settings("auto=1", "out=2");
            string a = Files.Image(Path.Combine(Files.Folder(), "menu.jpg"), 4000, 3000);
            using (var w = new Window(true, a)) Ui.Pump(() => w.Result.Text.StartsWith("1枚 "), 20000);
            Assert.Equal(new Size(1920, 1440), Files.Dims(a));
        });

        [Fact]
        public void LaterLaunchesHandTheirPathsThroughThePipe()
        {
            // A later launch as Send makes it: its paths joined by '\n', or "" when it has none.
            void Launch(string text)
            {
                using (var c = new NamedPipeClientStream(".", "SeldeNex.Files", PipeDirection.Out))
                {
                    // Connect waits up to 30 seconds, which gives the child process time to open
                    // the pipe; disposing the client closes its end after the single write.
                    c.Connect(30000);
                    var data = Encoding.UTF8.GetBytes(text);
                    c.Write(data, 0, data.Length);
                }
            }
            Files.Settings("auto=1");
            string d = Files.Folder(), a = Files.Image(Path.Combine(d, "a.jpg"), 400, 300), b = Files.Image(Path.Combine(d, "b.jpg"), 400, 300);
            // Starts the built program under mono with no arguments, so the paths arrive only
            // through the pipe. The process is killed in finally whether or not the outputs
            // appeared.
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\"") { UseShellExecute = false }))
            {
                try
                {
                    Launch(a + "\n" + b);
                    // Polls for the second output for up to 30 seconds, then checks both outputs.
                    var end = DateTime.Now.AddSeconds(30);
                    while (!File.Exists(Path.Combine(d, "b_small.jpg")) && DateTime.Now < end) Thread.Sleep(100);
                    Assert.True(File.Exists(Path.Combine(d, "a_small.jpg")));
                    Assert.True(File.Exists(Path.Combine(d, "b_small.jpg")));
                }
                finally { p.Kill(); }
            }
            // In this process, in Main's order: a launch that comes before the window is shown is
            // kept, and one with no paths adds nothing and starts no run.
            Files.Settings("auto=1", "out=2");
            string e = Files.Image(Path.Combine(d, "e.jpg"), 4000, 3000), g = Files.Image(Path.Combine(d, "g.jpg"), 4000, 3000);
            Ui.Run(() =>
            {
                // The form is built without being shown, and its private Listen is called by
                // reflection, so the pipe is open before the window exists.
                var f = new MainForm(new string[0], true);
                typeof(MainForm).GetMethod("Listen", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                // The half-second sleep lets the listener take e before the window is shown.
                Launch(e); Thread.Sleep(500);
                using (var w = new Window(f))
                {
                    // Once the window is shown, the kept path runs; this waits for the summary of
                    // one image.
                    Ui.Pump(() => w.Result.Text.StartsWith("1枚 "), 20000);
                    // g is dropped without a run, then an empty launch arrives. After two seconds
                    // of pumping g must still be 4000×3000, because with out=2 any run would have
                    // replaced it.
                    w.Drag(g); Launch("");
                    var end = DateTime.Now.AddSeconds(2);
                    Ui.Pump(() => DateTime.Now > end);
                    Assert.Equal(new Size(4000, 3000), Files.Dims(g));
                }
            });
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndReadAtStart() => Ui.Run(() =>
        {
            Files.Settings();
            using (var w = new Window(true))
            {
                // Closing through Dispose is what writes the settings file read below.
                w.Size.SelectedIndex = 5; w.Num.Value = 640; w.Fmt.SelectedIndex = 1; w.Quality.Value = 70;
                w.Box("ファイルの日時").Checked = false; w.Box("右クリックから").Checked = true;
            }
            var saved = File.ReadAllLines(Files.SettingsFile);
            // Subset checks that every listed line appears in the file, which may hold others; the
            // 右クリックから box is saved as auto=1.
            Assert.Subset(saved.ToHashSet(), new[] { "size=5", "c5=640", "fmt=1", "q=70", "time=0", "auto=1" }.ToHashSet());
            using (var w = new Window(true))
            {
                Assert.Equal(5, w.Size.SelectedIndex);
                Assert.Equal(640, w.Num.Value);
                Assert.Equal(70, w.Quality.Value);
            }
        });
    }
}
