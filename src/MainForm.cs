/*
 * Batch-shrinks image files from one WinForms window; paths come from the command line, drag and
 * drop, a file dialog, or a later launch that passes them over a named pipe, and are gathered in
 * the files list. Run snapshots the controls into an Opt and copies the list on the UI thread,
 * then a background thread calls Shrink per file and posts progress and the summary back with
 * BeginInvoke. Settings persist as key=value lines per user, and an optional Explorer menu entry
 * lives under the current user's registry hive. While running is set, adding, clearing and
 * starting again are refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;

namespace SeldeNex
{
    // ネコまとめて縮小（Windows 版）
    // ─ C#。WinForms。管理者権限は要らない。
    internal class MainForm : Form
    {
        /// <summary>
        /// Pipe name shared by Send in a later launch and Listen in the running instance; both
        /// sides must use the same string.
        /// </summary>
        const string PIPE = "SeldeNex.Files";
        /// <summary>
        /// Registry key under HKCU for the shell verb on image files; IsMenu tests for its command
        /// subkey and SetMenu creates or deletes the whole tree.
        /// </summary>
        const string MENU = @"Software\Classes\SystemFileAssociations\image\shell\SeldeNex";

        /// <summary>
        /// Pending input paths, compared case-insensitively in Add so the same file is queued once;
        /// cleared only when a run finishes or the user empties it.
        /// </summary>
        readonly List<string> files = new List<string>();
        readonly Label drop = new Label(), qLabel = new Label(), unit = new Label(), result = new Label();
        readonly ComboBox size = new ComboBox(), fmt = new ComboBox(), outMode = new ComboBox();
        readonly NumericUpDown num = new NumericUpDown();
        readonly TrackBar quality = new TrackBar();
        readonly CheckBox noUp = new CheckBox(), strip = new CheckBox(), keepTime = new CheckBox(), auto = new CheckBox(), menu = new CheckBox();
        readonly Button go = new Button();
        readonly ProgressBar bar = new ProgressBar();
        readonly LinkLabel openDir = new LinkLabel();
        /// <summary>
        /// Starts again on each menu launch, so a burst of launches shorter than 500 ms apart ends
        /// in one auto-run.
        /// </summary>
        readonly System.Windows.Forms.Timer settle = new System.Windows.Forms.Timer { Interval = 500 };

        // オレンジはロゴと同じ（素の #F59E0B だと白で 2.15:1 だった。#A35F00 なら 4.9:1）
        static readonly Color Amber = Color.FromArgb(245, 158, 11);
        static readonly Color Ink = Color.FromArgb(18, 18, 18);
        static readonly Color Paper = Color.FromArgb(255, 251, 240);
        static readonly Color Deep = Color.FromArgb(163, 95, 0);
        static readonly string[] SizeItems = { "長い辺 1920px（SNS・ブログ）", "長い辺 1280px（メール・チャット）", "長い辺 800px（小さめ）", "半分（50%）", "長い辺を指定（px）", "幅を指定（px）", "％で指定", "ファイルを指定のKB以下に" };
        /// <summary>
        /// Only indices 4 to 7 are read or written, one slot per custom size item: long edge 2400
        /// px, width 1000 px, 50 percent and 500 KB by default.
        /// </summary>
        int[] custom = { 0, 0, 0, 0, 2400, 1000, 50, 500 };
        /// <summary>
        /// loading stays true until the constructor has applied saved settings, so change handlers
        /// neither refresh the preview nor write the registry while controls are being filled.
        /// </summary>
        bool running, fromMenu, loading = true;
        string lastOut;
        readonly bool demo;
        /// <summary>
        /// Per-user folder under the roaming application data directory that holds settings.txt.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldeNex"); } }

        /// <summary>
        /// Passing -1 for both sizes is how Trim asks Windows to release the process working set.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);
        [DllImport("shell32.dll")] static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string id);
        [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr v);

        /// <summary>
        /// The demo flag keeps the registry untouched: SetMenu returns at once and first-run
        /// registration is skipped.
        /// </summary>
        public MainForm(string[] args, bool demo)
        {
            this.demo = demo;
            Text = "ネコまとめて縮小";
            // Extraction failure only leaves the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { /* アイコンが無くても動く */ }
            // Every SetBounds value below is in 96-dpi units and is scaled by the form on high-DPI
            // screens.
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Yu Gothic UI", 10);
            BackColor = Paper; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            ClientSize = new Size(400, 528); KeyPreview = true; AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;

            var head = new Panel { BackColor = Amber }; head.SetBounds(0, 0, 400, 40);
            Controls.Add(head);
            // 応援リンク
            var sup = new LinkLabel { Text = "♥ 応援", AutoSize = false, Width = 64, Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleCenter, LinkColor = Ink, ActiveLinkColor = Ink };
            sup.LinkClicked += delegate { Open("https://vendor.example/tools/image-resize/#support"); };
            head.Controls.Add(sup);
            head.Controls.Add(new Label { Text = "＝・ω・＝  ネコまとめて縮小", Dock = DockStyle.Fill, Font = new Font("Yu Gothic UI", 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) });

            drop.SetBounds(12, 50, 376, 64); drop.BorderStyle = BorderStyle.FixedSingle; drop.BackColor = Color.White;
            drop.TextAlign = ContentAlignment.MiddleCenter; drop.Cursor = Cursors.Hand;
            drop.Click += delegate { Pick(); };
            Controls.Add(drop);
            var clr = new LinkLabel { Text = "空にする", AutoSize = true, Location = new Point(330, 116), Font = new Font("Yu Gothic UI", 8.5f) };
            // Ignored during a run because the worker already holds its own copy of the list.
            clr.LinkClicked += delegate { if (!running) { files.Clear(); ShowFiles(); } };
            Controls.Add(clr);

            int y = 138;
            Row("大きさ", y); size.SetBounds(80, y, 210, 26); size.DropDownStyle = ComboBoxStyle.DropDownList;
            size.Items.AddRange(SizeItems); Controls.Add(size);
            num.SetBounds(296, y, 64, 26); num.Maximum = 20000; num.Minimum = 1; Controls.Add(num);
            unit.SetBounds(362, y + 4, 34, 22); Controls.Add(unit);
            size.SelectedIndexChanged += delegate { Preset(); };
            // Only custom modes store the spinner value, into the slot of the selected mode; the
            // preview is refreshed so the arrow target in the drop box follows the new number.
            num.ValueChanged += delegate { if (size.SelectedIndex >= 4) { custom[size.SelectedIndex] = (int)num.Value; if (!loading) ShowFiles(); } };
            y += 36;
            Row("形式", y); fmt.SetBounds(80, y, 308, 26); fmt.DropDownStyle = ComboBoxStyle.DropDownList;
            fmt.Items.AddRange(new object[] { "元のまま", "JPEG（写真向き・いちばん小さい）", "PNG（文字・図・透明向き）" });
            Controls.Add(fmt); fmt.SelectedIndexChanged += delegate { QLabel(); };
            y += 36;
            qLabel.SetBounds(12, y + 4, 140, 22); Controls.Add(qLabel);
            quality.SetBounds(150, y, 238, 30); quality.Minimum = 40; quality.Maximum = 100; quality.TickFrequency = 10; quality.Value = 85; quality.AutoSize = false;
            quality.ValueChanged += delegate { QLabel(); }; Controls.Add(quality);
            y += 38;
            Row("保存先", y); outMode.SetBounds(80, y, 308, 26); outMode.DropDownStyle = ComboBoxStyle.DropDownList;
            outMode.Items.AddRange(new object[] { "同じ場所に「_small」を付けて保存", "同じ場所の「縮小」フォルダに保存", "元の画像と入れ替え（元の画像はごみ箱へ）" });
            Controls.Add(outMode);
            y += 38;
            Check(noUp, "小さい画像は大きくしない", y, true, "指定より小さい画像は、そのままの大きさで保存します"); y += 26;
            Check(strip, "位置情報（GPS）などの写真の情報を消す", y, true, "SNS やメールで送る前に。撮った場所が知られないように"); y += 26;
            Check(keepTime, "ファイルの日時を元の画像と同じにする", y, true, "写真の並びが変わらないように"); y += 26;
            Check(menu, "右クリックメニューに「ネコでまとめて縮小」を出す", y, true, "画像を右クリック（Windows 11 は「その他のオプションを確認」）から使えます"); y += 26;
            Check(auto, "右クリックから開いたら、すぐ縮小する（確認しない）", y, false, "いつも同じ設定で縮小する人向け。手数が1つ減ります");
            menu.CheckedChanged += delegate { if (!loading) SetMenu(menu.Checked); };
            y += 34;
            go.SetBounds(12, y, 376, 44); go.Text = "縮小する（Enter）"; go.FlatStyle = FlatStyle.Flat; go.BackColor = Ink; go.ForeColor = Color.White;
            go.Font = new Font("Yu Gothic UI", 12, FontStyle.Bold); go.Click += delegate { Run(); }; Controls.Add(go);
            AcceptButton = go;
            y += 52;
            bar.SetBounds(12, y, 376, 8); Controls.Add(bar); y += 12;
            result.SetBounds(12, y, 300, 40); result.ForeColor = Deep; Controls.Add(result);
            // Shows at most 30 reasons; with 45 failures the box lists 30 lines and then a line
            // saying 15 more.
            result.Click += delegate { if (failed.Count > 0) MessageBox.Show(this, string.Join("\n", failed.Take(30)) + (failed.Count > 30 ? "\nほか " + (failed.Count - 30) + "枚" : ""), "縮小できなかった画像"); };
            openDir.Text = "フォルダを開く"; openDir.AutoSize = true; openDir.Location = new Point(300, y); openDir.Visible = false;
            // Explorer is started with /select so the last written output is highlighted in its
            // folder.
            openDir.LinkClicked += delegate { if (lastOut != null) Open("explorer.exe", "/select,\"" + lastOut + "\""); };
            Controls.Add(openDir);
            // Shrinks the form to end just below the result row, wherever the layout counter
            // stopped.
            ClientSize = new Size(400, y + 48);

            DragEnter += delegate (object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            DragDrop += delegate (object s, DragEventArgs e) { Add((string[])e.Data.GetData(DataFormats.FileDrop), false); };
            // Auto-run happens only when the files came from a menu launch and the user enabled
            // running without confirmation.
            settle.Tick += delegate { settle.Stop(); if (fromMenu && auto.Checked && files.Count > 0) Run(); };

            // Must be checked before LoadSettings, since a missing settings file is what marks the
            // first launch.
            bool first = !File.Exists(Path.Combine(Dir, "settings.txt"));
            LoadSettings();
            // SaveSettings writes the file, so later launches are no longer treated as first and
            // never re-register the menu on their own.
            if (first && !demo) { SetMenu(true); SaveSettings(); }  // 初回だけ登録。以後は勝手に触らない
            // Set while loading is still true, so reflecting the registry state does not trigger
            // SetMenu.
            menu.Checked = IsMenu();
            loading = false;
            // Arguments from the command line count as a menu start, which arms the auto-run
            // timer.
            Add(args, args.Length > 0);
        }

        void Row(string t, int y) { Controls.Add(new Label { Text = t, Location = new Point(12, y + 4), AutoSize = true }); }
        /// <summary>
        /// Each checkbox gets its own ToolTip component that shows the given hint.
        /// </summary>
        void Check(CheckBox c, string t, int y, bool on, string tip)
        {
            c.Text = t; c.SetBounds(12, y, 380, 24); c.Checked = on;
            new ToolTip().SetToolTip(c, tip); Controls.Add(c);
        }
        void Preset()
        {
            int i = size.SelectedIndex;
            bool sel = i >= 4;
            num.Enabled = sel; num.Visible = sel; unit.Visible = sel;
            // Index 7 is the KB limit, 6 is percent, and 4 and 5 are pixel values.
            unit.Text = i == 7 ? "KB" : i == 6 ? "%" : "px";
            // Percent is capped at 100 and the other custom modes at 20000. The stored value is
            // clamped before assignment because NumericUpDown throws when Value is outside its
            // range. The range is widened first and narrowed after, because a new Maximum clamps
            // Value and raises ValueChanged, which would store the previous mode's value here.
            if (sel) { num.Maximum = 20000; num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, custom[i])); num.Maximum = i == 6 ? 100 : 20000; }
            QLabel();
            if (!loading) ShowFiles();
        }
        void QLabel()
        {
            // The slider applies only when the output may be JPEG: not when PNG is forced, and not
            // in KB mode, where Shrink picks quality itself.
            bool jpg = fmt.SelectedIndex != 2 && size.SelectedIndex != 7;
            quality.Enabled = jpg;
            qLabel.Text = size.SelectedIndex == 7 ? "画質：自動" : jpg ? "JPEGの画質：" + quality.Value : "画質：（PNGは劣化なし）";
        }
        void Pick()
        {
            if (running) return;
            // The filter includes HEIC, WebP and AVIF, which Shrink routes through the Wic
            // decoder.
            using (var dlg = new OpenFileDialog { Multiselect = true, Filter = "画像|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.heic;*.heif;*.webp;*.avif" })
                if (dlg.ShowDialog(this) == DialogResult.OK) Add(dlg.FileNames, false);
        }
        public void Add(IEnumerable<string> items, bool menuStart)
        {
            // Paths that arrive during a run, including those from another launch, are dropped
            // rather than queued.
            if (running) return;
            // Directory listing errors are turned into an empty list so one unreadable folder does
            // not stop the others from being collected.
            List<string> add = Logic.Collect(items, Directory.Exists, d => { try { return Directory.GetFiles(d); } catch (Exception) { return new string[0]; } });
            foreach (var item in add)
                if (!files.Contains(item, StringComparer.OrdinalIgnoreCase)) files.Add(item);
            if (menuStart) { fromMenu = true; result.Text = ""; openDir.Visible = false; settle.Stop(); settle.Start(); } // 右クリックは「追加」の続きを待つ
            ShowFiles();
        }
        void ShowFiles()
        {
            // With an empty list the start button is disabled, so Enter cannot call Run either.
            if (files.Count == 0) { drop.Text = "ここに画像やフォルダをドラッグ\n（押して選ぶこともできます）"; drop.ForeColor = Color.Gray; go.Enabled = false; return; }
            // Files that vanished or cannot be read count as zero bytes in the total.
            long total = files.Sum(f => { try { return new FileInfo(f).Length; } catch (Exception) { return 0L; } });
            // The size preview is computed for the first file only.
            drop.Text = "画像 " + files.Count + "枚（合計 " + Logic.Bytes(total) + "）\n" + Path.GetFileName(files[0]) + (files.Count > 1 ? " ほか" : "") + Preview(files[0]);
            drop.ForeColor = Ink; go.Enabled = true;
        }
        string Preview(string f)
        {
            try
            {
                Size src;
                // Logic.IsWic decides the decoder here and in Shrink, so the preview and the real
                // run read the same format path.
                if (Logic.IsWic(f)) src = Wic.Dims(f);   // HEIC 系は WIC で読む。PNG・JPEG は GDI+
                else using (var fs = File.OpenRead(f))
                using (var img = Image.FromStream(fs, false, false))
                {
                    src = img.Size;
                    // EXIF orientation values 5 to 8 include a quarter turn, so width and height
                    // are swapped to show the upright size; for example a 4000×3000 photo with
                    // value 6 previews as 3000×4000.
                    if (img.PropertyIdList.Contains(0x0112) && BitConverter.ToUInt16(img.GetPropertyItem(0x0112).Value, 0) >= 5) src = new Size(src.Height, src.Width);
                }
                var o = Options();
                if (o.Mode == SizeMode.MaxKB) return "　" + src.Width + "×" + src.Height + " → " + o.Value + "KB以下";
                var t = Logic.Fit(src.Width, src.Height, o.Mode, o.Value, o.NoUp);
                return "　" + src.Width + "×" + src.Height + " → " + t.Width + "×" + t.Height;
            }
            catch (Exception) { return ""; }
        }
        void Run()
        {
            if (running || files.Count == 0) return;
            // Replacing originals asks for confirmation, except in an auto-run from the menu,
            // where the user chose to skip prompts.
            if (outMode.SelectedIndex == 2 && !(fromMenu && auto.Checked))
            {
                if (MessageBox.Show(this, "元の画像と入れ替えます。元の画像はごみ箱に入ります（ごみ箱から戻せます）。よろしいですか？", "ネコまとめて縮小", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                    return;
            }
            // Settings are saved before the worker starts so the options used for this run are the
            // ones kept.
            SaveSettings();
            running = true; go.Enabled = false; bar.Maximum = files.Count; bar.Value = 0; result.Text = "縮小しています…"; openDir.Visible = false;
            // The worker reads only this copy and opt, never the controls or files, which the UI
            // thread keeps owning.
            var job = files.ToList();
            var opt = Options();
            new Thread(delegate ()
            {
                long before = 0, after = 0; int ok = 0, bad = 0; string last = null;
                var why = new List<string>();
                foreach (var f in job)
                {
                    // before and after add up only for successful files, so the summary ratio
                    // ignores failures.
                    try { last = Shrink(f, opt, out long b, out long a); before += b; after += a; ok++; }
                    catch (Exception e) { bad++; why.Add(Path.GetFileName(f) + "：" + e.Message); }
                    // Clamped to Maximum so the progress bar can never throw from an extra
                    // increment.
                    BeginInvoke((Action)delegate { bar.Value = Math.Min(bar.Maximum, bar.Value + 1); });
                }
                BeginInvoke((Action)delegate
                {
                    // All state the worker touched is reset here, on the UI thread, after the last
                    // file.
                    running = false; fromMenu = false; files.Clear(); ShowFiles();
                    result.Text = Logic.Summary(ok, before, after, bad);
                    lastOut = last; openDir.Visible = last != null;
                    failed = why; result.Cursor = why.Count > 0 ? Cursors.Hand : Cursors.Default;
                    if (why.Count > 0) result.Text += "（押すと理由）";
                    // 1枚だけなら、出来たものをクリップボードにも入れる（メールやチャットにそのまま貼れる）
                    // The clipboard gets a copy of its own: a clipboard that keeps the object it is
                    // given, as Mono's does, would otherwise hold a disposed bitmap.
                    if (ok == 1 && job.Count == 1 && last != null) { try { using (var im = new Bitmap(last)) Clipboard.SetImage(new Bitmap(im)); result.Text += "\nコピーもしました（そのまま貼り付けできます）"; } catch (Exception) { } }
                    // Frees the decoded bitmaps and encode buffers left from the run and then
                    // hands the pages back to Windows.
                    GC.Collect(); Trim();
                });
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Reasons from the last run, replaced wholesale by the worker's list when it finishes.
        /// </summary>
        List<string> failed = new List<string>();

        /// <summary>
        /// Plain snapshot of the controls, so the worker needs no UI access.
        /// </summary>
        class Opt { public SizeMode Mode; public int Value, Quality; public string Fmt; public OutMode Out; public bool NoUp, Strip, KeepTime; }
        Opt Options()
        {
            int i = size.SelectedIndex;
            // Math.Max guards against an unselected combo box (index -1), which maps to keep
            // format and the first output mode.
            var o = new Opt { Quality = quality.Value, Fmt = new[] { "keep", "jpg", "png" }[Math.Max(0, fmt.SelectedIndex)], Out = (OutMode)Math.Max(0, outMode.SelectedIndex), NoUp = noUp.Checked, Strip = strip.Checked, KeepTime = keepTime.Checked };
            // Index 0 to 2 are fixed long-edge presets: 1920, 1280 and 800 px.
            if (i <= 2) { o.Mode = SizeMode.Long; o.Value = new[] { 1920, 1280, 800 }[i]; }
            else if (i == 3) { o.Mode = SizeMode.Percent; o.Value = 50; }
            else if (i == 4) { o.Mode = SizeMode.Long; o.Value = custom[4]; }
            else if (i == 5) { o.Mode = SizeMode.Width; o.Value = custom[5]; }
            else if (i == 6) { o.Mode = SizeMode.Percent; o.Value = custom[6]; }
            else { o.Mode = SizeMode.MaxKB; o.Value = custom[7]; o.Fmt = "jpg"; }  // KB指定のときは JPEG で落とす
            return o;
        }

        /// <summary>
        /// Returns the written path and reports the source and output sizes in bytes; every failure
        /// throws, with a message shown to the user as the reason.
        /// </summary>
        static string Shrink(string src, Opt o, out long before, out long after)
        {
            var fi = new FileInfo(src); before = fi.Length;
            // Captured before anything is written, so KeepTime restores the source's own timestamp
            // even when the source is later moved to the recycle bin.
            var when = fi.LastWriteTime;
            byte[] raw = File.ReadAllBytes(src);     // 読む間は名前を掴まない（入れ替え時の捨てが通るように）
            // Default of 1 means no rotation; the Wic loader may set it, and an EXIF tag read
            // below overrides it.
            int orient = 1;
            MemoryStream ms = null; Image img;
            if (Logic.IsWic(src))
            {
                try { img = Wic.Load(raw, out orient); }   // HEIC 等は WIC で解く
                catch (Exception) { throw new NotSupportedException("このパソコンでは読めない形式です（HEIC は Microsoft Store の「HEIF 画像拡張機能」が要ります）"); }
            }
            else
            {
                // GDI+ needs the stream kept open as long as the Image lives, so ms is disposed
                // together with img in the using below.
                ms = new MemoryStream(raw);
                try { img = Image.FromStream(ms, true, true); }
                catch (Exception) { ms.Dispose(); throw new NotSupportedException("画像として読めません（壊れているか、対応していない形式）"); }
            }
            using (ms) using (img)
            {
                // Multi-frame GIFs are refused because only the first frame would survive the
                // redraw.
                if (img.RawFormat.Guid == ImageFormat.Gif.Guid && img.GetFrameCount(FrameDimension.Time) > 1)
                    throw new NotSupportedException("動くGIFは縮小すると止まってしまうので、そのままにしました");
                // EXIFの向きを見て、まず正しい向きにする（ブラウザやSNSで横倒しになるのを防ぐ）
                if (img.PropertyIdList.Contains(0x0112))
                {
                    var pi = img.GetPropertyItem(0x0112);
                    if (pi.Value != null && pi.Value.Length >= 2) orient = BitConverter.ToUInt16(pi.Value, 0);
                }
                // Rotating before Fit means the target size is computed from the upright width and
                // height.
                img.RotateFlip(Logic.Orient(orient));
                string ext = Logic.ExtFor(src, o.Fmt);
                // JPEG output decides the bitmap format and white background in Draw.
                bool jpeg = ext.ToLowerInvariant() == ".jpg" || ext.ToLowerInvariant() == ".jpeg";
                var sz = Logic.Fit(img.Width, img.Height, o.Mode, o.Value, o.NoUp);
                byte[] data = null;
                // Used only in KB mode, where it shrinks the dimensions after even the lowest
                // quality is too large.
                double scale = 0.85;
                // Outside KB mode the loop runs once; in KB mode it tries at most 30 sizes.
                for (int retry = 0; retry < 30; retry++)
                {
                    using (var bmp = Draw(img, sz, jpeg))
                    {
                        // Metadata is copied onto each fresh bitmap, so its bytes count toward the
                        // KB limit.
                        if (!o.Strip) CopyMeta(img, bmp);
                        if (o.Mode != SizeMode.MaxKB) { data = Encode(bmp, ext, o.Quality); break; }
                        Func<int, long> bytes = qq => Encode(bmp, ext, qq).LongLength;
                        // Searches quality from 20 to 95 for the byte target; 0 means no quality
                        // in that range fits.
                        int q = Logic.QualityFor(bytes, o.Value * 1024L, 20, 95);
                        if (q > 0) { data = Encode(bmp, ext, q); break; }
                        data = Encode(bmp, ext, 20);
                        // File size follows pixel area, hence the square root: a 500 KB limit
                        // (512000 bytes) and a 2048000-byte result give sqrt(0.25)×0.95 = 0.475,
                        // so 4000×3000 becomes 1900×1425; the factor stays between 0.4 and 0.9.
                        scale = Math.Max(0.4, Math.Min(0.9, Math.Sqrt(o.Value * 1024.0 / data.LongLength) * 0.95));
                    }
                    // Below 17 px on a side the search stops and the last quality-20 encoding is
                    // written even if it is still over the limit.
                    if (sz.Width <= 16 || sz.Height <= 16) break;
                    sz = new Size(Math.Max(1, (int)(sz.Width * scale)), Math.Max(1, (int)(sz.Height * scale)));
                }
                // OutPath receives File.Exists so it can choose a name that does not collide.
                string to = Logic.OutPath(src, ext, o.Out, "_small", File.Exists);
                // Needed for the subfolder output mode, whose folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                string tmp = to + ".solsavik-tmp";
                // The full result goes to a temporary file first, so the final name appears only
                // once the data is complete.
                File.WriteAllBytes(tmp, data);
                if (o.Out == OutMode.Overwrite)
                {
                    // 元の画像はごみ箱へ。ごみ箱に入れられないときは入れ替えない
                    if (!Wic.Recycle(src)) { File.Delete(tmp); throw new IOException("ごみ箱に入れられない場所なので、入れ替えませんでした"); }
                    // File.Move does not replace an existing file, so anything still at the target
                    // path is recycled as well.
                    if (File.Exists(to)) Wic.Recycle(to);
                }
                File.Move(tmp, to);
                // The write time is set after the move, so the move cannot change it.
                if (o.KeepTime) File.SetLastWriteTime(to, when);
                after = data.LongLength;
                return to;
            }
        }

        static Bitmap Draw(Image img, Size sz, bool jpeg)
        {
            // JPEG has no alpha, so it gets a 24-bit bitmap; other formats keep transparency in
            // 32-bit ARGB.
            var bmp = new Bitmap(sz.Width, sz.Height, jpeg ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb);
            // The source DPI is copied so the output keeps the same print size metadata. libgdiplus
            // reads 0 dpi from a JPEG with no JFIF resolution, such as one with EXIF only, and
            // SetResolution refuses 0, so such an image keeps the new bitmap's own resolution.
            if (img.HorizontalResolution > 0 && img.VerticalResolution > 0) bmp.SetResolution(img.HorizontalResolution, img.VerticalResolution);   // 元の解像度を引き継ぐ
            using (var g = Graphics.FromImage(bmp))
            using (var attr = new ImageAttributes())
            {
                // Transparent areas would otherwise end up black in the alpha-less JPEG.
                if (jpeg) g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                attr.SetWrapMode(WrapMode.TileFlipXY);     // 端で透明と混ざらないように
                // Draws the whole source rectangle into the target size in one scaled pass.
                g.DrawImage(img, new Rectangle(0, 0, sz.Width, sz.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attr);
            }
            return bmp;
        }

        static void CopyMeta(Image from, Image to)
        {
            // Works on copies of the property items, so editing pi changes only what goes into the
            // new image.
            foreach (var pi in from.PropertyItems)
            {
                if (pi.Id == 0x501B || pi.Id == 0x5090 || pi.Id == 0x5091 || pi.Id == 0x201 || pi.Id == 0x202) continue; // サムネイル・量子化テーブル
                // The pixels are already upright after RotateFlip, so keeping the old value would
                // rotate them twice in viewers.
                if (pi.Id == 0x0112) { pi.Value = BitConverter.GetBytes((ushort)1); pi.Len = 2; } // 縮小後はもう回転しないので向きは 1
                try { to.SetPropertyItem(pi); } catch (Exception) { /* 入れられないタグは捨てる */ }
            }
        }

        static byte[] Encode(Image bmp, string ext, int q)
        {
            using (var ms = new MemoryStream())
            {
                string e = ext.ToLowerInvariant();
                if (e == ".jpg" || e == ".jpeg")
                {
                    // First throws if no JPEG encoder is installed; Shrink then reports that
                    // message as the reason.
                    var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var ep = new EncoderParameters(1)) { ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q); bmp.Save(ms, enc, ep); }
                }
                else bmp.Save(ms, e == ".png" ? ImageFormat.Png : e == ".bmp" ? ImageFormat.Bmp : e == ".gif" ? ImageFormat.Gif : e == ".tif" || e == ".tiff" ? ImageFormat.Tiff : ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static bool IsMenu()
        {
            // Only the command subkey counts, since that is what makes the verb run.
            using (var k = Registry.CurrentUser.OpenSubKey(MENU + @"\command")) return k != null;
        }
        void SetMenu(bool on)
        {
            if (demo) return;
            try
            {
                // The false argument lets deleting an absent key succeed silently.
                if (!on) { Registry.CurrentUser.DeleteSubKeyTree(MENU, false); return; }
                using (var k = Registry.CurrentUser.CreateSubKey(MENU))
                {
                    k.SetValue("", "ネコでまとめて縮小");
                    k.SetValue("Icon", "\"" + Application.ExecutablePath + "\",0");
                    // Player lets Explorer hand several selected files to the verb instead of only
                    // one.
                    k.SetValue("MultiSelectModel", "Player");
                }
                using (var k = Registry.CurrentUser.CreateSubKey(MENU + @"\command"))
                    k.SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");
            }
            catch (Exception e) { result.Text = "右クリックメニューに出せませんでした：" + e.Message; }
        }

        void LoadSettings()
        {
            // Defaults are set first so a missing or partial file still leaves every combo box
            // with a valid selection.
            size.SelectedIndex = 0; fmt.SelectedIndex = 0; outMode.SelectedIndex = 0;
            try
            {
                foreach (var line in File.ReadAllLines(Path.Combine(Dir, "settings.txt")))
                {
                    // Splits on the first '=' only; lines without one or with a non-number value
                    // are skipped.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length < 2 || !int.TryParse(kv[1], out int v)) continue;
                    switch (kv[0])
                    {
                        case "size": if (v >= 0 && v < SizeItems.Length) size.SelectedIndex = v; break;
                        case "fmt": if (v >= 0 && v < 3) fmt.SelectedIndex = v; break;
                        case "out": if (v >= 0 && v < 3) outMode.SelectedIndex = v; break;
                        case "q": if (v >= 40 && v <= 100) quality.Value = v; break;
                        case "noup": noUp.Checked = v == 1; break;
                        case "strip": strip.Checked = v == 1; break;
                        case "time": keepTime.Checked = v == 1; break;
                        case "auto": auto.Checked = v == 1; break;
                        // Keys c4 to c7 fill the custom slots, and zero or negative values are
                        // ignored so the spinner minimum of 1 always holds.
                        default: if (kv[0].StartsWith("c") && kv[0].Length == 2 && kv[0][1] >= '4' && kv[0][1] <= '7' && v > 0) custom[kv[0][1] - '0'] = v; break;
                    }
                }
            }
            catch (Exception) { /* 初回などは無くてよい */ }
            // Applies the loaded mode to the spinner and unit, since the custom values may have
            // been read after the size index.
            Preset();
        }
        void SaveSettings()
        {
            try
            {
                // The folder may not exist on first run.
                Directory.CreateDirectory(Dir);
                File.WriteAllLines(Path.Combine(Dir, "settings.txt"), new[] {
                    "size=" + size.SelectedIndex, "fmt=" + fmt.SelectedIndex, "out=" + outMode.SelectedIndex, "q=" + quality.Value,
                    "noup=" + (noUp.Checked ? 1 : 0), "strip=" + (strip.Checked ? 1 : 0), "time=" + (keepTime.Checked ? 1 : 0), "auto=" + (auto.Checked ? 1 : 0),
                    "c4=" + custom[4], "c5=" + custom[5], "c6=" + custom[6], "c7=" + custom[7]
                });
            }
            catch (Exception) { /* 保存できなくても縮小は進める */ }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // During a run settings are not saved on close; Run saved them before it started.
            if (!running) SaveSettings();
            base.OnFormClosing(e);
        }
        /// <summary>
        /// Launch failures are ignored; the buttons simply do nothing.
        /// </summary>
        static void Open(string f, string a = null) { try { if (a == null) System.Diagnostics.Process.Start(f); else System.Diagnostics.Process.Start(f, a); } catch (Exception) { } }

        // ── 二つ目以降の起動（右クリック：複数選択を全部足す）
        void Listen()
        {
            // BeginInvoke below needs the window handle, so it is made now, before a later launch
            // can connect, and not only when Application.Run shows the form.
            CreateHandle();
            // Serves one client at a time: a new server instance is created for each connection
            // after the last one closes.
            new Thread(delegate ()
            {
                while (true)
                {
                    try
                    {
                        using (var s = new NamedPipeServerStream(PIPE, PipeDirection.In))
                        {
                            s.WaitForConnection();
                            // The sender joins paths with newlines, and empty entries are dropped,
                            // so a launch with no paths yields an empty array that only brings the
                            // window forward.
                            var r = new StreamReader(s).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            // Add must run on the UI thread; the call restores and activates the
                            // window so the user sees the added files. As in Main, only a launch
                            // with paths counts as a menu start and restarts the auto-run timer.
                            BeginInvoke((Action)delegate { Add(r, r.Length > 0); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); });
                        }
                    }
                    catch (Exception) { Thread.Sleep(200); }
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Returns true once the paths are written to the running instance; three failed connects
        /// of 1.5 s each make it return false.
        /// </summary>
        static bool Send(string[] args)
        {
            for (int tries = 0; tries < 3; tries++)
            {
                try
                {
                    using (var c = new NamedPipeClientStream(".", PIPE, PipeDirection.Out))
                    {
                        c.Connect(1500);
                        var data = Encoding.UTF8.GetBytes(string.Join("\n", args));
                        c.Write(data, 0, data.Length);
                        return true;
                    }
                }
                catch (Exception) { Thread.Sleep(200); }
            }
            return false;
        }

        // 使っていないメモリを OS に返す
        static void Trim()
        {
            // Any failure is ignored, so a refused trim never affects the form.
            try { SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch (Exception) { }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Posted through BeginInvoke so the trim runs after the form has been painted.
            BeginInvoke((Action)Trim);   // 表示し終えてから返す
        }

        [STAThread]
        static void Main(string[] args)
        {
            // --demo is removed before the remaining arguments are treated as paths.
            bool demo = args.Length > 0 && args[0] == "--demo";
            if (demo) args = args.Skip(1).ToArray();
            // The mutex is held for the whole Run, so any launch made meanwhile sees created as
            // false.
            using (new Mutex(true, "SeldeNex.SingleInstance", out bool created))
            {
                // すでに開いているなら、そちらに渡して終わる
                if (!created && Send(args.Length > 0 ? args : new[] { "" })) return;
                // Failures here are ignored so the form still starts where the call is not
                // available.
                try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (Exception) { }
                try { SetCurrentProcessExplicitAppUserModelID("SeldeNex"); } catch (Exception) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                var f = new MainForm(args, demo);
                // The listener starts before Application.Run; it creates the window handle that
                // its BeginInvoke calls need.
                f.Listen();
                Application.Run(f);
            }
        }
    }
}
