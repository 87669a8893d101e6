/*
 * Checks Logic's helpers directly, with no form or files: scaling, output naming, extension
 * choice, quality search, input collection, size text and EXIF rotation. Existence and folder
 * checks are passed in as functions, so each case runs on fixed data.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace SeldeNex.Tests
{
    public class LogicTests
    {
        [Fact]
        public void FitScalesByModeAndKeepsOnePixel()
        {
            // MaxKB leaves the dimensions alone, and passing false lets the 800×600 source grow to
            // the 1600 long edge.
            Assert.Equal(new Size(1600, 1200), Logic.Fit(4000, 3000, SizeMode.Long, 1600, true));
            Assert.Equal(new Size(1000, 750), Logic.Fit(4000, 3000, SizeMode.Width, 1000, true));
            Assert.Equal(new Size(1000, 750), Logic.Fit(4000, 3000, SizeMode.Percent, 25, true));
            Assert.Equal(new Size(4000, 3000), Logic.Fit(4000, 3000, SizeMode.MaxKB, 100, true));
            Assert.Equal(new Size(800, 600), Logic.Fit(800, 600, SizeMode.Long, 1600, true));
            Assert.Equal(new Size(1600, 1200), Logic.Fit(800, 600, SizeMode.Long, 1600, false));
            // 1 percent of 100×10 gives 1×0.1, which is raised to the one-pixel minimum.
            Assert.Equal(new Size(1, 1), Logic.Fit(100, 10, SizeMode.Percent, 1, true));
            // Halves round away from zero: 5 × 0.5 = 2.5 gives 3.
            Assert.Equal(new Size(3, 3), Logic.Fit(5, 5, SizeMode.Percent, 50, true));
        }

        [Fact]
        public void OutPathNumbersTakenNamesOrUsesTheFolder()
        {
            string dir = Path.Combine("/p", "q"), src = Path.Combine(dir, "a.png");
            var taken = new HashSet<string> { Path.Combine(dir, "a_small.jpg"), Path.Combine(dir, "a_small (2).jpg") };
            // a_small.jpg and a_small (2).jpg are taken, so the numbering goes on to (3).
            Assert.Equal(Path.Combine(dir, "a_small (3).jpg"), Logic.OutPath(src, ".jpg", OutMode.Suffix, "_small", taken.Contains));
            // Folder mode ignores the suffix and the taken check; Overwrite returns the source
            // even though every path reports taken.
            Assert.Equal(Path.Combine(dir, "縮小", "a.png"), Logic.OutPath(src, ".png", OutMode.Folder, "_small", p => false));
            Assert.Equal(src, Logic.OutPath(src, ".png", OutMode.Overwrite, "_small", p => true));
        }

        [Fact]
        public void ExtForTurnsWicFormatsIntoJpeg()
        {
            // png and jpg force their extension; keep holds .bmp but turns an upper-case .HEIC
            // into .jpg.
            Assert.Equal(".png", Logic.ExtFor("a.jpg", "png"));
            Assert.Equal(".jpg", Logic.ExtFor("a.png", "jpg"));
            Assert.Equal(".bmp", Logic.ExtFor("a.bmp", "keep"));
            Assert.Equal(".jpg", Logic.ExtFor("a.HEIC", "keep"));
        }

        [Fact]
        public void QualityForFindsTheHighestThatFits()
        {
            var asked = new List<int>();
            // Each size is q×10, and asked records the order of calls: a limit of 950 is met by 95
            // on the first try.
            long Size(int q) { asked.Add(q); return q * 10; }
            Assert.Equal(95, Logic.QualityFor(Size, 950));
            Assert.Equal(new[] { 95 }, asked);
            // A limit of 199 can't hold quality 20, the lowest accepted, so -1 comes back; 639
            // settles on 63 and 209 on 20.
            Assert.Equal(-1, Logic.QualityFor(Size, 199));
            Assert.Equal(63, Logic.QualityFor(Size, 639));
            Assert.Equal(20, Logic.QualityFor(Size, 209));
        }

        [Fact]
        public void CollectOpensFoldersKeepsImagesOnce()
        {
            var dirs = new Dictionary<string, string[]> { ["d"] = new[] { "d/b.PNG", "d/x.txt", "d/c.heic" } };
            // Folder d expands to its image entries. A.JPG and d/b.png repeat earlier entries in
            // another case and are dropped, as are note.txt and x.txt; first-seen order is kept.
            var got = Logic.Collect(new[] { "a.jpg", "d", "A.JPG", "note.txt", "d/b.png" }, dirs.ContainsKey, d => dirs[d]);
            Assert.Equal(new[] { "a.jpg", "d/b.PNG", "d/c.heic" }, got);
        }

        [Fact]
        public void BytesAndSummary()
        {
            // Zero still shows as 1KB, 1000KB stays in KB, 1536KB becomes 1.5MB and 2GB keeps one
            // decimal.
            Assert.Equal("1KB", Logic.Bytes(0));
            Assert.Equal("1000KB", Logic.Bytes(1024 * 1000));
            Assert.Equal("1.5MB", Logic.Bytes(1024 * 1536));
            Assert.Equal("2.0GB", Logic.Bytes(2L * 1024 * 1024 * 1024));
            // The percentage is the change against the input: 1024000 to 256000 is -75% and
            // doubling is +100%. Refusals follow an ideographic space.
            Assert.Equal("3枚 1000KB → 250KB（-75%）", Logic.Summary(3, 1024000, 256000, 0));
            Assert.Equal("1枚 1KB → 2KB（+100%）", Logic.Summary(1, 1024, 2048, 0));
            Assert.Equal("0枚 1KB → 1KB\u3000読めなかった 2枚", Logic.Summary(0, 0, 0, 2));
        }

        [Fact]
        public void OrientTurnsEachExifValue()
        {
            // EXIF values 1 to 8 map to their rotations; 0 and 9 are out of range and leave the
            // image as it is.
            var want = new[] { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
                RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone, RotateFlipType.RotateNoneFlipNone };
            Assert.Equal(want, Enumerable.Range(0, 10).Select(Logic.Orient).ToArray());
        }
    }
}
