/*
 * Provides the helpers for resizing images. Collect gathers image paths from files and folders.
 * Fit and QualityFor work out target pixel sizes and a quality that fits a byte budget. ExtFor and
 * OutPath name the output files. Bytes and Summary format the sizes for display. File, folder and
 * encoder access comes in as callbacks, so Logic itself touches only path strings. Wic loads
 * formats that System.Drawing cannot open, reads their size and orientation, and sends files to
 * the Recycle Bin through the shell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace SeldeNex
{
    public enum OutMode { Suffix, Folder, Overwrite }
    public enum SizeMode { Long, Width, Percent, MaxKB }

    public static class Logic
    {
        public static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
        // .NET に図として開けない形式。
        public static readonly string[] WicExts = { ".heic", ".heif", ".webp", ".avif", ".jxr" };
        public static bool IsWic(string p) => WicExts.Contains(Path.GetExtension(p).ToLowerInvariant());
        public static bool IsImage(string p) =>
            Exts.Contains(Path.GetExtension(p).ToLowerInvariant()) || WicExts.Contains(Path.GetExtension(p).ToLowerInvariant());

        /// <summary>
        /// Works out a scale factor r and applies it to both sides. For example, 4000x3000 in Long
        /// mode with value 1600 gives r = 0.4 and a size of 1600x1200. MaxKB falls to the default,
        /// so the size stays unchanged. With noUp, r is capped at 1, and each side is kept at least
        /// 1 pixel.
        /// </summary>
        public static Size Fit(int w, int h, SizeMode mode, int value, bool noUp)
        {
            double r;
            switch (mode)
            {
                case SizeMode.Long: r = (double)value / Math.Max(w, h); break;
                case SizeMode.Width: r = (double)value / w; break;
                case SizeMode.Percent: r = value / 100.0; break;
                default: r = 1.0; break;
            }
            if (noUp && r > 1) r = 1;
            return new Size(Math.Max(1, (int)Math.Round(w * r, MidpointRounding.AwayFromZero)),
                            Math.Max(1, (int)Math.Round(h * r, MidpointRounding.AwayFromZero)));
        }

        // 元が heic/webp/avif/jxr のときの保存先は jpg にする。
        public static string ExtFor(string src, string fmt) =>
            fmt == "jpg" ? ".jpg" : fmt == "png" ? ".png" : (IsWic(src) ? ".jpg" : Path.GetExtension(src));

        // 元 src から保存先を決める。名前がかぶる先は (2) (3)。
        public static string OutPath(string src, string ext, OutMode mode, string suffix, Func<string, bool> exists)
        {
            string dir = Path.GetDirectoryName(src), name = Path.GetFileNameWithoutExtension(src);
            // Overwrite ignores exists, so a file that is already there is replaced.
            if (mode == OutMode.Overwrite) return Path.Combine(dir, name + ext);
            if (mode == OutMode.Folder) dir = Path.Combine(dir, "縮小");
            else name += suffix;
            string o = Path.Combine(dir, name + ext);
            // Tries numbered names until exists says no. For example, "a_s.jpg" becomes "a_s
            // (2).jpg", then "a_s (3).jpg". The suffix is not added in Folder mode.
            for (int i = 2; exists(o); i++) o = Path.Combine(dir, name + " (" + i + ")" + ext);
            return o;
        }

        /// <summary>
        /// Maps orientation values 2 to 8 to the rotate and flip that undo them. Value 1 and any
        /// unknown value mean no change.
        /// </summary>
        public static RotateFlipType Orient(int o)
        {
            switch (o)
            {
                case 2: return RotateFlipType.RotateNoneFlipX;
                case 3: return RotateFlipType.Rotate180FlipNone;
                case 4: return RotateFlipType.Rotate180FlipX;
                case 5: return RotateFlipType.Rotate90FlipX;
                case 6: return RotateFlipType.Rotate90FlipNone;
                case 7: return RotateFlipType.Rotate270FlipX;
                case 8: return RotateFlipType.Rotate270FlipNone;
                default: return RotateFlipType.RotateNoneFlipNone;
            }
        }

        // maxBytes に収まる一番高い画質。lo でも超えるなら -1。
        public static int QualityFor(Func<int, long> sizeAt, long maxBytes, int lo = 20, int hi = 95)
        {
            // Binary search that keeps lo fitting and hi too large. It relies on output size
            // growing with quality. Between 20 and 95 it takes about seven sizeAt calls beyond the
            // first two.
            if (sizeAt(hi) <= maxBytes) return hi;
            if (sizeAt(lo) > maxBytes) return -1;
            while (hi - lo > 1) { int m = (lo + hi) / 2; if (sizeAt(m) <= maxBytes) lo = m; else hi = m; }
            return lo;
        }

        // 入ってきたもののうち画像（フォルダーなら中も一緒に）。同じ物を1回だけ仕事にする。
        public static List<string> Collect(IEnumerable<string> items, Func<string, bool> isDir, Func<string, IEnumerable<string>> list)
        {
            // The set is shared across all items, so a file given directly and also found in a
            // folder is added once, at its first position. Paths are compared ignoring case.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var o = new List<string>();
            foreach (var top in items)
            {
                IEnumerable<string> fs = isDir(top) ? list(top) : new[] { top };
                foreach (var f in fs)
                    if (IsImage(f) && set.Add(f)) o.Add(f);
            }
            return o;
        }

        // バイト数を KB/MB/GB で。
        public static string Bytes(long b)
        {
            if (b >= 1024L * 1024 * 1024) return (b / 1024.0 / 1024 / 1024).ToString("0.0") + "GB";
            if (b >= 1024L * 1024) return (b / 1024.0 / 1024).ToString("0.0") + "MB";
            // Below 1 MB the value is rounded to whole KB with a minimum of 1, so 0 bytes shows
            // "1KB" and 1536 bytes shows "2KB".
            return Math.Max(1, (int)Math.Round(b / 1024.0)) + "KB";
        }

        public static string Summary(int n, long before, long after, int failed)
        {
            string s = n + "枚 " + Bytes(before) + " → " + Bytes(after);
            // Skipped when before is 0 to avoid dividing by zero. With before 1000 and after 250
            // this shows "-75%". With after 1500 it shows "+50%": the sign comes from the
            // comparison and the number from the absolute value.
            if (before > 0) s += "（" + (after <= before ? "-" : "+") + Math.Abs(Math.Round(100 - after * 100.0 / before)) + "%）";
            if (failed > 0) s += "\u3000読めなかった " + failed + "枚";
            return s;
        }
    }

    // System.Drawing で読めない形式を WIC で読む。
    internal static class Wic
    {
        public static Bitmap Load(byte[] raw, out int orient)
        {
            // Stays 1, meaning no rotation, when the metadata has no orientation or cannot be
            // read.
            orient = 1;
            using (var ms = new MemoryStream(raw))
            {
                // OnLoad decodes everything up front, so the frame still works after ms is
                // disposed.
                var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame f = dec.Frames[0];
                try
                {
                    var m = f.Metadata as BitmapMetadata;
                    var o = m == null ? null : m.GetQuery("System.Photo.Orientation");
                    if (o != null) orient = Convert.ToInt32(o);
                }
                catch { }
                // Re-encodes the first frame as PNG so that GDI+ can build a Bitmap from it. b is
                // left open because a Bitmap made from a stream keeps reading from it.
                var pe = new PngBitmapEncoder();
                pe.Frames.Add(BitmapFrame.Create(f));
                var b = new MemoryStream();
                pe.Save(b);
                b.Position = 0;
                return new Bitmap(b);
            }
        }

        public static Size Dims(string path)
        {
            using (var s = File.OpenRead(path))
            {
                // Only the first frame's pixel size leaves this method, and the file is closed on
                // return.
                BitmapFrame f = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                return new Size(f.PixelWidth, f.PixelHeight);
            }
        }

        // ゴミ箱へ送る。
        public static bool Recycle(string path)
        {
            // pFrom is a shell path list, so it must end with two null characters.
            var op = new SHFILEOPSTRUCT
            {
                wFunc = 3, pFrom = path + "\0\0",
                fFlags = 0x4000 | 0x0400 | 0x0040 | 0x0010 | 0x0004
            };
            // Success needs all three: a zero return, no abort, and the file gone from its path.
            return SHFileOperation(ref op) == 0 && !op.fAborted && !File.Exists(path);
        }

        /// <summary>
        /// The field order and the Unicode layout must match the shell structure for marshaling to
        /// work.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom, pTo;
            public ushort fFlags;
            public bool fAborted;
            public IntPtr hNameMappings;
            public string title;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
    }
}
