// Stand-in for the PDF reader (AcroRd32.exe), which is not on these machines. "/n /t <file> <printer>"
// prints the file to the stand-in printer: it reads that printer's settings, has Debian's
// ghostscript write the output file, and reports the end of the job when events are on.
using System;
using System.Diagnostics;
using System.IO;
using EDocPort;

namespace AcroRd32
{
    class Program
    {
        static int Main(string[] args)
        {
            int t = Array.IndexOf(args, "/t");
            string source = args[t + 1];
            string printerName = args[t + 2];

            PortClass port = new PortClass();
            ActionPage actionPage = port.GetActionPage(printerName);
            DestinationPage destinationPage = port.GetDestinationPage(printerName);

            actionPage.ReadSettings();
            destinationPage.ReadSettings();

            if (destinationPage.savingMode == savingMode.PromptForOptions)
            {
                // Nobody answers the printer's prompt in an unattended run, so nothing is printed.
                return 1;
            }

            string output = Path.Combine(destinationPage.destinationFolder, destinationPage.fileName);
            string device;

            if (destinationPage.fileType == "PDF")
            {
                // Printing draws the annotations into the page content.
                output += ".pdf";
                device = "-sDEVICE=pdfwrite -dPreserveAnnots=false";
            }
            else if (destinationPage.fileType == "TIF B & W")
            {
                // One multi-page file, as singlePage = 0 asks.
                TiffPage tiffPage = port.GetTiffPage(printerName);

                tiffPage.ReadSettings();

                output += ".tif";
                device = "-sDEVICE=tiffg4 -r" + tiffPage.bwResolution;
            }
            else
            {
                return 1;
            }

            string arguments = string.Format("-q -dBATCH -dNOPAUSE {0} \"-sOutputFile={1}\" \"{2}\"", device, output, source);

            using (Process gs = Process.Start(new ProcessStartInfo("gs", arguments) { UseShellExecute = false }))
            {
                gs.WaitForExit();

                if (gs.ExitCode != 0)
                {
                    File.Delete(output);
                    return 1;
                }
            }

            if (actionPage.fireEvents)
            {
                string marker = Path.Combine(PortClass.Folder, printerName.ToLowerInvariant() + ".end");

                File.Delete(marker);
                File.WriteAllText(marker, output);
            }

            return 0;
        }
    }
}
