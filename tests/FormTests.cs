using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SeldeNex.Tests
{
    public class FormTests
    {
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
                Assert.Equal(new System.Drawing.Size(2000, 1500), Files.Dims(Path.ChangeExtension(a, null) + "_small.jpg"));
            }
        });
    }
}
