using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using EDocPort;
using PdfNET.PdfFlattening;
using Xunit;

// The runs share the printer's settings and the named end-of-job event.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfFlattening.Tests
{
    public class PdfFlatteningTests : IDisposable
    {
        static readonly string Beside = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// PortClass stores the eDocPrintPro printer under its lowercased name.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(PortClass.Folder, "edocprintpro.xml");

        readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public PdfFlatteningTests()
        {
            Directory.CreateDirectory(this.work);
            // Writes settings that differ from what a PDF run needs, with a TIFF file type and a
            // fixed file name, so a run that failed to restore them would show up as a changed
            // file. The ampersand is escaped because the string is parsed as XML.
            new PortClass().ApplyXmlString("<printer name=\"eDocPrintPro\"><DestinationPage fileName=\"kept\" fileType=\"TIF B &amp; W\" /></printer>");
        }

        public void Dispose()
        {
            Directory.Delete(this.work, true);
        }

        static PdfNET.PdfFlattening.PdfFlattening Initialized()
        {
            PdfNET.PdfFlattening.PdfFlattening f = new PdfNET.PdfFlattening.PdfFlattening();
            f.Acrord32Path = Path.Combine(Beside, "AcroRd32.exe");
            f.Initialize();
            return f;
        }

        /// <summary>
        /// What a command prints.
        /// </summary>
        static string Run(string command, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;

            using (Process p = Process.Start(start))
            {
                // Reading all of standard output waits until the command closes it.
                return p.StandardOutput.ReadToEnd();
            }
        }

        /// <summary>
        /// The text that ghostscript reads off one page of a PDF.
        /// </summary>
        static string PageText(string pdf, int page)
        {
            // Making the first and last page the same limits the text to one page, and an output
            // file of "-" sends it to standard output.
            return Run("gs", string.Format("-q -dBATCH -dNOPAUSE -sDEVICE=txtwrite -dFirstPage={0} -dLastPage={0} -sOutputFile=- \"{1}\"", page, pdf));
        }

        [Fact]
        public void FlattenPrintsEachPageWithTheDemoStampAndRestoresTheSettings()
        {
            string before = File.ReadAllText(SettingsFile);
            string destination = Path.Combine(this.work, "out.pdf");

            using (PdfNET.PdfFlattening.PdfFlattening f = Initialized())
            {
                f.Flatten(Path.Combine(Beside, "sample.pdf"), destination);
            }

            Assert.Contains("Page one", PageText(destination, 1));
            Assert.Contains("PdfNET DEMO", PageText(destination, 1));
            Assert.Contains("Page two", PageText(destination, 2));
            Assert.Contains("PdfNET DEMO", PageText(destination, 2));
            // An identical settings file shows that the settings written in the constructor were
            // restored after printing.
            Assert.Equal(before, File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void FlattenToTifMakesOneBlackAndWhitePageEachAndShowsTheDemoMessage()
        {
            string destination = Path.Combine(this.work, "out.tif");
            string shown = null;

            // Answers the demo message as a user would, from inside its modal loop.
            using (Timer timer = new Timer())
            {
                // A Windows Forms timer ticks through the message loop, so it still fires while a
                // modal message box runs its own loop on this thread.
                timer.Interval = 200;
                timer.Tick += (sender, e) =>
                {
                    // Records the type name of the first open form and closes it, which ends the
                    // modal loop and lets Flatten continue.
                    foreach (Form form in Application.OpenForms)
                    {
                        shown = form.GetType().Name;
                        form.Close();
                        return;
                    }
                };
                timer.Start();

                using (PdfNET.PdfFlattening.PdfFlattening f = Initialized())
                {
                    f.Flatten(Path.Combine(Beside, "sample.pdf"), destination);
                }
            }

            string info = Run("tiffinfo", "\"" + destination + "\"");

            Assert.Contains("MessageBox", shown);
            // Splitting on the directory header gives one piece more than the number of headers; a
            // two-page file gives three pieces, so the count is 2.
            Assert.Equal(2, info.Split(new[] { "TIFF Directory" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Compression Scheme: CCITT Group 4", info);
            Assert.Contains("Resolution: 300, 300 pixels/inch", info);
        }

        [Fact]
        public void FlattenRefusesToRunUninitializedDisposedOrWithoutSource()
        {
            string source = Path.Combine(Beside, "sample.pdf");
            string destination = Path.Combine(this.work, "out.pdf");

            using (PdfNET.PdfFlattening.PdfFlattening f = new PdfNET.PdfFlattening.PdfFlattening())
            {
                // Without Initialize, Flatten is expected to refuse with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => f.Flatten(source, destination));
            }

            PdfNET.PdfFlattening.PdfFlattening disposed = Initialized();
            disposed.Dispose();
            Assert.Throws<ObjectDisposedException>(() => disposed.Flatten(source, destination));

            using (PdfNET.PdfFlattening.PdfFlattening f = Initialized())
            {
                Assert.Throws<FileNotFoundException>(() => f.Flatten(Path.Combine(this.work, "missing.pdf"), destination));
            }
        }

        [Fact]
        public void UnprintableSourceTimesOutRemovesTheDestinationAndRestoresTheSettings()
        {
            string before = File.ReadAllText(SettingsFile);
            string source = Path.Combine(this.work, "broken.pdf");
            string destination = Path.Combine(this.work, "out.pdf");
            File.WriteAllText(source, "not a document");

            using (PdfNET.PdfFlattening.PdfFlattening f = Initialized())
            {
                f.TimeoutInSeconds = 1;

                Exception ex = Assert.Throws<Exception>(() => f.Flatten(source, destination));

                Assert.Equal("Conversion failed.", ex.Message);
                // The timeout is expected to arrive wrapped in a general exception whose message
                // is fixed.
                Assert.IsType<TimeoutException>(ex.InnerException);
            }

            Assert.False(File.Exists(destination));
            Assert.Equal(before, File.ReadAllText(SettingsFile));
        }
    }
}
