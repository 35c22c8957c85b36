using System;
using System.IO;
using PdfNET.PdfFlattening;

namespace Example
{
    /// <summary>
    /// Example &lt;source&gt; &lt;destination&gt;: flattens source into destination, a PDF, or a
    /// black-and-white TIFF when it ends in .tif.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            using (PdfFlattening f = new PdfFlattening())
            {
                if (string.IsNullOrEmpty(f.Acrord32Path))
                {
                    f.Acrord32Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcroRd32.exe");
                }

                f.Initialize();
                f.Flatten(args[0], args[1]);

                Console.WriteLine(Path.GetFullPath(args[1]));
            }
        }
    }
}
