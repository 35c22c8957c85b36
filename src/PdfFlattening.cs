/*
 * Converts a source document into a PDF or a black-and-white TIFF by printing it through a
 * virtual-printer port COM object. Initialize snapshots the printer's XML settings and hooks the
 * port's end-of-job event. Flatten then rewrites the action, layout, destination and TIFF
 * settings, starts a print process and waits on a named event, which the event handler sets. It
 * pumps messages while waiting, then stops the print process, post-processes the output and
 * restores the snapshot. Use the constructor, then Initialize, then Flatten any number of times,
 * then Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;

namespace PdfNET.PdfFlattening
{
    /// <summary>
    /// Holds an output path and an error flag. The setters are internal, and a new instance starts
    /// with an empty path and no error.
    /// </summary>
    public class PdfFlatteningEventArgs : EventArgs
    {
        public string DestinationFilePath
        {
            get;
            internal set;
        }

        public bool Error
        {
            get;
            internal set;
        }

        public PdfFlatteningEventArgs()
        {
            this.DestinationFilePath = "";
            this.Error = false;
        }

    }

    /// <summary>
    /// Normal runs Acrord32Path with an explicit print command line. ShellExecute opens the source
    /// file with its registered Print verb.
    /// </summary>
    public enum ProcessExecutionMethod
    {
        Normal,
        ShellExecute,
    }

    public class PdfFlattening : IDisposable
    {
        /// <summary>
        /// The four caches are keyed by the lower-cased printer name, so "Printer" and "printer"
        /// share one COM page object. Dispose releases them all.
        /// </summary>
        Dictionary<string, EDocPort.ActionPage> actionPages = new Dictionary<string, EDocPort.ActionPage>();
        Dictionary<string, EDocPort.DestinationPage> destinationPages = new Dictionary<string, EDocPort.DestinationPage>();
        Dictionary<string, EDocPort.TiffPage> tiffPages = new Dictionary<string, EDocPort.TiffPage>();
        Dictionary<string, EDocPort.LayoutPage> layoutPages = new Dictionary<string, EDocPort.LayoutPage>();

        /// <summary>
        /// Drops every runtime wrapper reference to the object at once. Errors are ignored, so one
        /// bad object does not stop the rest of Dispose.
        /// </summary>
        static void FinalReleaseComObject(object comObj)
        {
            try
            {
                if (comObj != null)
                {
                    Marshal.FinalReleaseComObject(comObj);
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the dictionary afterwards so no released wrapper can be handed out again by the
        /// Get*Page methods.
        /// </summary>
        static void FinalReleaseComObjects(IDictionary dict)
        {
            foreach (object obj in dict.Values)
            {
                FinalReleaseComObject(obj);
            }

            dict.Clear();
        }

        /// <summary>
        /// Get-or-create: the first call for a name asks the port for the page, and later calls
        /// return that same cached object.
        /// </summary>
        EDocPort.ActionPage GetActionPage(string printerName)
        {
            string s = printerName.ToLower();

            if (!this.actionPages.ContainsKey(s))
            {
                this.actionPages[s] = this.eDocPort.GetActionPage(s);
            }

            return this.actionPages[s];

        }

        EDocPort.DestinationPage GetDestinationPage(string printerName)
        {
            string s = printerName.ToLower();

            if (!this.destinationPages.ContainsKey(s))
            {
                this.destinationPages[s] = this.eDocPort.GetDestinationPage(s);
            }

            return this.destinationPages[s];

        }

        EDocPort.LayoutPage GetLayoutPage(string printerName)
        {
            string s = printerName.ToLower();

            if (!this.layoutPages.ContainsKey(s))
            {
                this.layoutPages[s] = this.eDocPort.GetLayoutPage(s);
            }

            return this.layoutPages[s];
            
        }

        EDocPort.TiffPage GetTiffPage(string printerName)
        {
            string s = printerName.ToLower();

            if (!this.tiffPages.ContainsKey(s))
            {
                this.tiffPages[s] = this.eDocPort.GetTiffPage(s);
            }

            return this.tiffPages[s];

        }

        #region Internal
        /// <summary>
        /// Filled from the registry by the constructor and may be empty. Flatten checks it with
        /// File.Exists before every run.
        /// </summary>
        string acrord32Path = "";
        /// <summary>
        /// Rejects a null or empty printer name. It creates the port before anything can ask for a
        /// page, and sets defaults of 30 seconds and Normal.
        /// </summary>
        protected PdfFlattening(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
            {
                throw new ArgumentNullException("printerName");
            }

            PrinterName = printerName;

            IniteDocPort();

            acrord32Path = GetAcroRd32Path();
            TimeoutInSeconds = 30;

            ExecutionMethod = ProcessExecutionMethod.Normal;
        }

        EDocPort.PortClass eDocPort;

        void IniteDocPort()
        {
            this.eDocPort = new EDocPort.PortClass();
        }

        /// <summary>
        /// Shared by name: Flatten creates the event, and the end-of-job handler finds it with
        /// OpenExisting without needing a reference to it.
        /// </summary>
        private const string EndEventName = "PdfFlattenEnd";

        /// <summary>
        /// If no Flatten is waiting, the event does not exist, OpenExisting throws and the catch
        /// ignores it. Because the event is auto-reset, each Set releases one wait.
        /// </summary>
        private void eDocPort_OnEndDocPort()
        {
            try
            {
                using (EventWaitHandle evwh = System.Threading.EventWaitHandle.OpenExisting(EndEventName))
                {
                    evwh.Set();
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the native App Paths key first and then the Wow6432Node one. A missing key yields
        /// null, which becomes "", so the method returns "" when neither key is found.
        /// </summary>
        string GetAcroRd32Path()
        {
            string s = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe", null, "") as string;

            if (s == null) s = ""; else s = s.Trim();

            if (string.IsNullOrEmpty(s))
            {
                s = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe", null, "") as string;

                if (s == null) s = ""; else s = s.Trim();
            }

            return s;
        }

        bool destIsTiff = false;

        /// <summary>
        /// Flatten refuses to run until Initialize has set this flag.
        /// </summary>
        bool isInitialized = false;

        /// <summary>
        /// Every page is read, changed and written back, so settings this method does not touch
        /// keep their current values. Errors from the port make it return false, and Flatten then
        /// throws.
        /// </summary>
        bool Configure_eDoc(bool pdfa, string destinationFilePath, bool isTiff)
        {
            if (this.eDocPort == null)
            {
                throw new ObjectDisposedException("PdfFlattening");
            }

            if (string.IsNullOrEmpty(this.PrinterName))
            {
                throw new InvalidOperationException("The PrinterName was not set.");
            }

            try
            {
                EDocPort.ActionPage actionPage = this.GetActionPage(this.PrinterName);

                actionPage.ReadSettings();

                actionPage.actionEnabled = false;
                // Flatten's wait only ends when OnEndDocPort signals the named event.
                actionPage.fireEvents = true;

                actionPage.WriteSettings();

                EDocPort.LayoutPage layoutPage = this.GetLayoutPage(this.PrinterName);

                layoutPage.ReadSettings();

                // TIFF output is forced to black and white to match the "TIF B & W" file type set
                // below.
                if (isTiff)
                {
                    layoutPage.pageColor = EDocPort.paperColor.BlackAndWhite;
                }
                else
                {
                    layoutPage.pageColor = EDocPort.paperColor.Color;
                }

                layoutPage.WriteSettings();

                EDocPort.DestinationPage destinationPage = this.GetDestinationPage(this.PrinterName);

                destinationPage.ReadSettings();

                // Splits the target path, for example "C:\out\a.tif" becomes file name "a" in
                // folder "C:\out". The extension is dropped, and the format comes from fileType.
                destinationPage.fileName = Path.GetFileNameWithoutExtension(destinationFilePath);
                destinationPage.destinationFolder = Path.GetDirectoryName(destinationFilePath);

                destinationPage.fileExists = EDocPort.savingIfFileExists.Overwrite;
                // Overwrite plus saving directly lets the job write to the target without stopping
                // at a prompt or an existing file.
                destinationPage.savingMode = EDocPort.savingMode.SaveDirectly;

                destinationPage.asciiOutput = 0;

                if (!isTiff)
                {
                    // Flatten always passes pdfa as false, so this writes "PDF".
                    destinationPage.fileType = pdfa ? "PDF/A-1b" : "PDF";
                }
                else
                {
                    destinationPage.fileType = "TIF B & W";

                    EDocPort.TiffPage tiffPage = this.GetTiffPage(this.PrinterName);

                    tiffPage.ReadSettings();

                    // TIFF output uses CCITT G4 at 300 resolution, with singlePage set to 0.
                    tiffPage.imageFormat = EDocPort.tiffFormat.CCITT_G_4;
                    tiffPage.singlePage = 0;
                    tiffPage.bwCompression = EDocPort.tiffBwCompression.TRLE;
                    tiffPage.bwResolution = 300;

                    tiffPage.WriteSettings();
                }

                destinationPage.WriteSettings();


                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// XML snapshot taken by Initialize; empty means Restore_eDoc has nothing to reapply.
        /// </summary>
        string savedSettings = "";
        string destFilePath = "";

        /// <summary>
        /// Errors are swallowed because this runs in Flatten's finally block and must not replace
        /// the exception already being thrown.
        /// </summary>
        void Restore_eDoc()
        {
            try
            {
                if (!string.IsNullOrEmpty(savedSettings))
                {
                    eDocPort.ApplyXmlString(savedSettings);
                }
            }
            catch{}
        }
        #endregion

        /// <summary>
        /// Uses a fixed default printer name.
        /// </summary>
        public PdfFlattening()
            : this("eDocPrintPro")
        {
        }

        /// <summary>
        /// Flatten turns this into TimeoutInSeconds * 100 waits of 10 ms each.
        /// </summary>
        public int TimeoutInSeconds { get; set; }

        public string PrinterName { get;  set; }

        /// <summary>
        /// Can override the path found in the registry. The new value is checked only when Flatten
        /// runs.
        /// </summary>
        public string Acrord32Path
        {
            get
            {
                return this.acrord32Path;
            }
            set
            {
                this.acrord32Path = value;
            }
        }

        [Obsolete]
        public bool IsPdfaAddOnInstalled { get { return false; } }

        /// <summary>
        /// Hooks the end-of-job event that Flatten waits on, and keeps the printer's current
        /// settings so that each run puts them back.
        /// </summary>
        public void Initialize()
        {
            this.eDocPort.OnEndDocPort += this.eDocPort_OnEndDocPort;

            // The snapshot is taken for the PrinterName set now, and each Flatten reapplies this
            // same XML.
            this.savedSettings = this.eDocPort.GetXmlString(this.PrinterName);

            this.isInitialized = true;
        }

        /// <summary>
        /// Unhooks the event and releases the cached pages and the port; a later Flatten throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            // The null check makes repeated calls harmless. The cached pages are released before
            // the port itself.
            if (this.eDocPort != null)
            {
                this.eDocPort.OnEndDocPort -= this.eDocPort_OnEndDocPort;

                FinalReleaseComObjects(this.actionPages);
                FinalReleaseComObjects(this.destinationPages);
                FinalReleaseComObjects(this.tiffPages);
                FinalReleaseComObjects(this.layoutPages);
                FinalReleaseComObject(this.eDocPort);

                this.eDocPort = null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: initialized, not disposed, printer name, reader path,
        /// source file, destination path. Each failure throws before anything is printed.
        /// </summary>
        public void Flatten(string sourceFilePath, string destinationFilePath)
        {
            if (!this.isInitialized)
            {
                throw new InvalidOperationException("The Initialize method was not called");
            }

            if (this.eDocPort == null)
            {
                throw new ObjectDisposedException("PdfFlattening");
            }

            if (string.IsNullOrEmpty(PrinterName))
            {
                throw new InvalidOperationException("The PrinterName property was not set.");
            }

            if (string.IsNullOrEmpty(this.Acrord32Path) || !File.Exists(Acrord32Path))
            {
                throw new FileNotFoundException("The acrord32.exe was not found or the Acrord32Path property was not set.");
            }

            if (string.IsNullOrEmpty(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException(sourceFilePath);
            }

            if (string.IsNullOrEmpty(destinationFilePath))
            {
                throw new ArgumentNullException("destinationFilePath");
            }

            try
            {
                // File.Delete does not throw for a missing file, so only a real I/O failure ends
                // the run here.
                File.Delete(destinationFilePath);
            }
            catch (Exception exIO)
            {
                throw new IOException("Failed to remove the destination file.", exIO);
            }


            // Quotes both values, so paths and printer names with spaces stay single arguments.
            string argument = string.Format("/n /t \"{0}\" \"{1}\"", sourceFilePath, this.PrinterName);

            string ext = Path.GetExtension(destinationFilePath);

            // ".TIF" becomes "tif" and selects TIFF; ".tiff" does not match, so it goes down the
            // PDF path.
            bool isTiff = ext.TrimStart('.').ToLower() == "tif";
            this.destIsTiff = isTiff;
            this.destFilePath = destinationFilePath;

            bool toPdfa = false;


            if (!this.Configure_eDoc(toPdfa, destinationFilePath, isTiff))
            {
                throw new Exception("Failed to configure eDocPrintPro.");
            }

            Process printProcess = new Process();

            try
            {

                // This branch uses neither Acrord32Path nor the argument string, although the path
                // was still validated above.
                if (this.ExecutionMethod == ProcessExecutionMethod.ShellExecute)
                {
                    printProcess.StartInfo = new ProcessStartInfo(sourceFilePath);
                    printProcess.StartInfo.UseShellExecute = true;
                    printProcess.StartInfo.Verb = "Print";
                }
                else if (this.ExecutionMethod == ProcessExecutionMethod.Normal)
                {
                    printProcess.StartInfo = new ProcessStartInfo(this.Acrord32Path, argument);
                    printProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    printProcess.StartInfo.ErrorDialog = false;

                    printProcess.StartInfo.CreateNoWindow = true;
                    printProcess.StartInfo.UseShellExecute = false;
                }

                // The event is created before the process starts, so a signal from the end-of-job
                // handler cannot arrive before the wait begins.
                using (EventWaitHandle ev = new EventWaitHandle(false, EventResetMode.AutoReset, EndEventName))
                {
                    bool isStarted = false;

                    // True for both enum values. Any other value leaves isStarted false and the
                    // next check throws.
                    if (this.ExecutionMethod == ProcessExecutionMethod.Normal || this.ExecutionMethod == ProcessExecutionMethod.ShellExecute)
                    {
                        isStarted = printProcess.Start();
                    }

                    if (!isStarted)
                    {
                        throw new Exception("Failed to start the printing process.");
                    }

                    // Worked number: 30 seconds gives 3000 passes of about 10 ms each, roughly 30
                    // seconds plus message-pumping time.
                    int timeout = this.TimeoutInSeconds * 100;

                    try
                    {
                        while (timeout-- > 0)
                        {
                            MQ.PeekMessage();

                            if (ev.WaitOne(10, true))
                            {
                                break;
                            }

                            MQ.PeekMessage();
                        }
                    }
                    catch
                    {
                        // Any exception raised while waiting is reported as a timeout.
                        throw new TimeoutException();
                    }

                    // If the loop runs out, the last check sees 0 and leaves timeout at -1; a
                    // break leaves it at 0 or above.
                    if (timeout < 0)
                    {
                        throw new TimeoutException();
                    }

                    try
                    {
                        if (!string.IsNullOrEmpty(printProcess.StartInfo.FileName))
                        {
                            printProcess.Kill();
                        }
                    }
                    catch { }

                    try { printProcess.Dispose(); }
                    catch { }

                    // Nulling it stops the catch and finally blocks from killing or disposing the
                    // process a second time.
                    printProcess = null;

                    PostProcess(destinationFilePath, isTiff);
                }


            }
            catch (Exception ex)
            {
                // A job that failed or timed out leaves no print process running.
                if (printProcess != null) try { printProcess.Kill(); }
                    catch { }

                // Removes any partial output before the error is wrapped and rethrown.
                try
                {
                    File.Delete(destinationFilePath);
                }
                catch { }

                throw new Exception("Conversion failed.", ex);
            }
            finally
            {
                if (printProcess != null) try { printProcess.Dispose(); }
                    catch { }

                printProcess = null;

                // Runs on success and failure alike, so the printer always gets its
                // Initialize-time settings back.
                this.Restore_eDoc();
            }
        }

        /// <summary>
        /// A PDF goes through PdfDocument.StampIfNeeded, and a TIFF goes through PdfDocument.Test
        /// with a possible message box. Any failure deletes the output without rethrowing, so
        /// Flatten still returns normally.
        /// </summary>
        static void PostProcess(string destinationFilePath, bool isTiff)
        {
            try
            {
                if (!isTiff)
                {
                    PdfDocument.StampIfNeeded(destinationFilePath, Features.PdfNET);
                }

                else
                {
                    if (PdfDocument.Test((int)Features.PdfNET))
                    {
                        MessageBox.Show("PdfNET DEMO");
                    }
                }
            }
            catch
            {
                try
                {
                    File.Delete(destinationFilePath);
                }
                catch { }
            }
        }

        /// <summary>
        /// The constructor sets this to Normal.
        /// </summary>
        public ProcessExecutionMethod ExecutionMethod { get; set; }
    }
}
