/*
 * Runs PrilaRa.exe as a separate process under mono and checks its exit code, its standard output
 * and the files it leaves behind. Each test gets a fresh temporary folder, made in the constructor
 * and deleted with all its contents in Dispose. Helpers paint solid-colour images of a chosen size
 * and format into that folder and read back image sizes and the sorted list of file names. The
 * folder is also the program's working directory, so the bare file names the tests pass refer to
 * files inside it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace AM
{
    // Runs the built PrilaRa.exe under mono, as its users do, in a folder of its own for each test.
    public class PrilaRaTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so test instances running at the
        /// same time get separate folders.
        /// </summary>
        readonly string Folder=Path.Combine(Path.GetTempPath(), "PrilaRaTests-" + Guid.NewGuid().ToString("N"));

        public PrilaRaTests()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            // Recursive delete also removes any files the program wrote.
            Directory.Delete(Folder, true);
        }

        string PathOf(string Name)
        {
            return Path.Combine(Folder, Name);
        }

        void MakeImage(string Name, int Width, int Height, ImageFormat Format)
        {
            using (Bitmap Picture=new Bitmap(Width, Height))
            {
                using (Graphics Painter=Graphics.FromImage(Picture))
                    Painter.Clear(Color.SteelBlue);
                Picture.Save(PathOf(Name), Format);
            }
        }

        Size SizeOf(string Name)
        {
            // Disposing the image releases its hold on the file, so later deletes and rewrites of
            // it can succeed.
            using (Image Picture=Image.FromFile(PathOf(Name)))
            {
                return Picture.Size;
            }
        }

        string[] Files()
        {
            // Sorting makes the comparisons with expected arrays independent of directory
            // enumeration order.
            return Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(Name => Name).ToArray();
        }

        (int ExitCode, string Output) Run(params string[] Args)
        {
            string Program=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrilaRa.exe");
            // Only the program path is quoted, and the arguments are joined with single spaces, so
            // any argument containing a space would be split in two.
            ProcessStartInfo Start=new ProcessStartInfo("mono", "\"" + Program + "\" " + string.Join(" ", Args))
            {
                WorkingDirectory=Folder,
                UseShellExecute=false,
                RedirectStandardOutput=true
            };
            using (Process Child=Process.Start(Start))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block while nobody reads it.
                string Output=Child.StandardOutput.ReadToEnd();
                Child.WaitForExit();
                return (Child.ExitCode, Output);
            }
        }

        [Theory]
        [InlineData()]
        [InlineData("/?")]
        [InlineData("/HELP")]
        public void UsagePrintsTheHelpText(params string[] Args)
        {
            // The empty InlineData gives an empty array, so the program is started with no
            // arguments at all.
            var Result=Run(Args);

            Assert.Equal(0, Result.ExitCode);
            Assert.StartsWith("PrilaRa version 1.0\n", Result.Output);
            Assert.Contains("PrilaRa SourceFile [DestinationFile] [/Resize widthXheight]", Result.Output);
        }

        [Fact]
        public void SizePrintsTheSourceDimensionsAndSavesNothing()
        {
            MakeImage("in.png", 800, 600, ImageFormat.Png);
            byte[] Before=File.ReadAllBytes(PathOf("in.png"));

            var Result=Run("in.png", "out.png", "/Size");

            // The whole output is compared exactly, so no trailing newline may follow the size.
            Assert.Equal((0, "800x600"), Result);
            Assert.Equal(new[] { "in.png" }, Files());
            Assert.Equal(Before, File.ReadAllBytes(PathOf("in.png")));
        }

        [Fact]
        public void ResizeFitsTheBoxAndKeepsTheAspectRatio()
        {
            MakeImage("large.jpg", 576, 768, ImageFormat.Jpeg);

            var Result=Run("large.jpg", "small.jpg", "/Resize", "100x75");

            // The height limits the scale, 75/768, so the width is 576*75/768 = 56.25, which
            // truncates to 56.
            Assert.Equal((0, "56x75"), Result);
            Assert.Equal(new Size(56, 75), SizeOf("small.jpg"));
        }

        [Theory]
        [InlineData("x100", 133, 100)]
        [InlineData("50X", 50, 37)]
        public void ResizeWithOneSideDerivesTheOther(string Box, int Width, int Height)
        {
            MakeImage("in.png", 800, 600, ImageFormat.Png);

            // The lowercase switch and the "X" case show that case does not matter; 800*100/600 =
            // 133.3 gives 133, and 600*50/800 = 37.5 gives 37.
            var Result=Run("in.png", "out.png", "/resize", Box);

            Assert.Equal((0, Width + "x" + Height), Result);
            Assert.Equal(new Size(Width, Height), SizeOf("out.png"));
        }

        [Fact]
        public void NoAutoAspectKeepsTheExactBoxOnlyAfterAFullResize()
        {
            MakeImage("in.png", 800, 600, ImageFormat.Png);
            const string Refused="Error: Both width and height must be specified to use /noAutoAspect";

            // Both sides are given and /NoAutoAspect follows /Resize, so the 4:3 source is
            // stretched to the exact 100x100 box.
            Assert.Equal((0, "100x100"), Run("in.png", "out.png", "/Resize", "100x100", "/NoAutoAspect"));
            Assert.Equal(new Size(100, 100), SizeOf("out.png"));
            File.Delete(PathOf("out.png"));

            // The flag is refused with exit code 255 when it comes before /Resize, and also when
            // the box has only one side.
            Assert.Equal((255, Refused), Run("in.png", "out.png", "/NoAutoAspect", "/Resize", "100x100"));
            Assert.Equal((255, Refused), Run("in.png", "out.png", "/Resize", "x100", "/NoAutoAspect"));
            // out.png was deleted above, so this proves neither refused run wrote a file.
            Assert.Equal(new[] { "in.png" }, Files());
        }

        [Fact]
        public void ThumbnailSavesTheSizeAsked()
        {
            MakeImage("in.jpg", 800, 600, ImageFormat.Jpeg);

            var Result=Run("in.jpg", "thumb.jpg", "/Resize", "100x75", "/Thumbnail");

            Assert.Equal((0, "100x75"), Result);
            Assert.Equal(new Size(100, 75), SizeOf("thumb.jpg"));
        }

        [Fact]
        public void WithoutDestinationOrResizeTheSourceIsReencodedInPlace()
        {
            MakeImage("photo.jpg", 320, 240, ImageFormat.Jpeg);
            // Moving the timestamp into the past lets the later check detect that the file was
            // rewritten.
            DateTime Old=new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(PathOf("photo.jpg"), Old);

            var Result=Run("photo.jpg");

            Assert.Equal((0, "320x240"), Result);
            Assert.Equal(new[] { "photo.jpg" }, Files());
            Assert.True(File.GetLastWriteTimeUtc(PathOf("photo.jpg")) > Old);
            using (Image Picture=Image.FromFile(PathOf("photo.jpg")))
            {
                // Formats are compared by Guid, since that identifies the encoding whatever
                // ImageFormat instance the image reports.
                Assert.Equal(ImageFormat.Jpeg.Guid, Picture.RawFormat.Guid);
                Assert.Equal(new Size(320, 240), Picture.Size);
            }
        }

        [Theory]
        [InlineData("Error: Invalid parameter after /Resize", "in.png", "out.png", "/Resize", "big")]
        [InlineData("Error: Illegal argument: third.png", "in.png", "out.png", "third.png")]
        [InlineData("Error: Could not open missing.png", "missing.png", "out.png")]
        [InlineData("Error: Could not open text.png", "text.png", "out.png")]
        [InlineData("Error: Could not create destination image", "in.png", "nofolder/out.png")]
        public void ErrorsAreReportedAndNothingIsWritten(string Message, params string[] Args)
        {
            MakeImage("in.png", 800, 600, ImageFormat.Png);
            // Every case creates this file, so the expected file list always includes it, and its
            // non-image text drives the "Could not open" case.
            File.WriteAllText(PathOf("text.png"), "not an image");

            var Result=Run(Args);

            Assert.Equal((255, Message), Result);
            Assert.Equal(new[] { "in.png", "text.png" }, Files());
        }
    }
}
