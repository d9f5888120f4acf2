using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A page holding its own Scanner plug-in: calls with ParamsType, answers with their strings
    /// unescaped.
    /// </summary>
    public class ScannerPage : HoldingPage
    {
        public ScannerPage(JsonObject parameters) : base(true, "Scanner", "1.0.0.0", parameters)
        {
        }
    }

    /// <summary>
    /// The Scanner plug-in with the EZTwain stand-in (stubs/eztwain), whose one source is SANE's
    /// test backend: a colour page of 80 x 100 mm at 100 dpi, 314 x 393 pixels.
    /// </summary>
    [Collection("Launcher")]
    public class ScannerTests
    {
        private const string Source = "SANE test scanner";
        private static readonly Size PageSize = new Size(314, 393);

        private static ScannerPage PageWithTwoScans(bool createZip)
        {
            var page = new ScannerPage(new JsonObject { { "createZip", (JsonBoolean)createZip } });
            Assert.True(page.Bool("selectDevice", Source));
            Assert.True(page.Bool("scan"));
            Assert.True(page.Bool("scan"));
            return page;
        }

        private static Size JpegSize(byte[] data)
        {
            using (Image image = Image.FromStream(new MemoryStream(data)))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                return image.Size;
            }
        }

        [Fact]
        public void ScannedPagesComeBackAsJpegAndOneIsDeleted()
        {
            using (var page = new ScannerPage(new JsonObject()))
            {
                var names = ((JsonArray)((JsonObject)page.Call("getDeviceNames"))["array"]).Select(n => Uri.UnescapeDataString(n.ToString()));
                Assert.Contains(Source, names);
                Assert.True(page.Bool("selectDevice", Source));
                Assert.Equal(Source, page.Text("getLastSelectedDevice"));
                Assert.True(page.Bool("scan"));
                Assert.True(page.Bool("scan"));
                Assert.Equal("0,currentScan", page.Text("getScanFiles"));
                Assert.Equal(PageSize, JpegSize(Convert.FromBase64String(page.Text("showImage", "0"))));
                Assert.Equal(PageSize, JpegSize(Convert.FromBase64String(page.Text("showImage", "currentScan"))));
                Assert.True(page.Bool("deleteScan", "0"));
                Assert.Equal("currentScan", page.Text("getScanFiles"));
                // One page is written as a single JPEG.
                string path = page.Text("upload", "page");
                Assert.Equal("scan.jpg", Path.GetFileName(path));
                Assert.Equal(PageSize, JpegSize(File.ReadAllBytes(path)));
                Assert.Equal("currentScan", page.Text("getScanFiles"));
                Assert.Equal("", page.Text("showImage", "currentScan"));
            }
        }

        [Fact]
        public void UploadWritesTheRemainingPagesAsZip()
        {
            using (var page = PageWithTwoScans(true))
            {
                Assert.True(page.Bool("scan"));
                Assert.True(page.Bool("deleteScan", "1"));
                // The last page goes by the name getScanFiles gives it.
                Assert.True(page.Bool("scan"));
                Assert.True(page.Bool("deleteScan", "currentScan"));
                string path = page.Text("upload", "page");
                Assert.Equal("pack.zip", Path.GetFileName(path));
                using (ZipArchive zip = ZipFile.OpenRead(path))
                {
                    Assert.Equal(new[] { "Scan0.jpg", "Scan1.jpg" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                    foreach (ZipArchiveEntry entry in zip.Entries)
                        using (var data = new MemoryStream())
                        {
                            using (Stream stream = entry.Open())
                                stream.CopyTo(data);
                            Assert.Equal(PageSize, JpegSize(data.ToArray()));
                        }
                }
            }
        }

        [Fact]
        public void UploadWritesTheRemainingPagesAsPdf()
        {
            using (var page = PageWithTwoScans(false))
            {
                Assert.True(page.Bool("scan"));
                Assert.True(page.Bool("deleteScan", "0"));
                string path = page.Text("upload", "page");
                Assert.Equal("scan.pdf", Path.GetFileName(path));
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(path));
                Assert.StartsWith("%PDF-", pdf);
                Assert.Contains("/Count 2 ", pdf);
                Assert.Equal(2, pdf.Split(new[] { "/Filter /DCTDecode" }, StringSplitOptions.None).Length - 1);
            }
        }

        [Fact]
        public void ScanWithNoSourceSelectedAnswersFalse()
        {
            File.Delete(Path.Combine(LauncherFixture.Out, "Scanner_settings.json"));
            using (var page = new ScannerPage(new JsonObject()))
            {
                Assert.Equal("", page.Text("getLastSelectedDevice"));
                Assert.False(page.Bool("selectDevice", "No such scanner"));
                Assert.False(page.Bool("scan"));
                Assert.Equal("", page.Text("showImage", "currentScan"));
            }
        }

        [Fact]
        public void ScanRefusedOnOnePageLeavesTheScannerFreeForAnother()
        {
            File.Delete(Path.Combine(LauncherFixture.Out, "Scanner_settings.json"));
            using (var other = new ScannerPage(new JsonObject()))
            using (var page = new ScannerPage(new JsonObject()))
            {
                Assert.Contains(Source, ((JsonArray)((JsonObject)other.Call("getDeviceNames"))["array"]).Select(n => Uri.UnescapeDataString(n.ToString())));
                Assert.False(page.Bool("scan"));
                Assert.True(other.Bool("selectDevice", Source));
                Assert.True(other.Bool("scan"));
            }
        }
    }
}
