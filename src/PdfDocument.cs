using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfNET
{
    /// <summary>
    /// The product's features that a licence can cover.
    /// </summary>
    public enum Features
    {
        PdfNET = 1,
    }

    /// <summary>
    /// The licence check, and the demo stamp on a PDF that an unlicensed feature made.
    /// </summary>
    public class PdfDocument
    {
        /// <summary>
        /// The features that a licence covers; this project has no licence, so none is covered.
        /// </summary>
        static readonly Features[] licensedFeatures = new Features[0];

        /// <summary>
        /// True when the feature runs as a demo, that is, when no licence covers it.
        /// </summary>
        public static bool Test(int feature)
        {
            return Array.IndexOf(licensedFeatures, (Features)feature) < 0;
        }

        /// <summary>
        /// For a demo, draws the demo text across every page of the PDF at path, in place.
        /// </summary>
        public static void StampIfNeeded(string path, Features feature)
        {
            if (!Test((int)feature))
            {
                return;
            }

            PdfReader reader = new PdfReader(File.ReadAllBytes(path));

            using (FileStream output = new FileStream(path, FileMode.Create))
            {
                PdfStamper stamper = new PdfStamper(reader, output);
                BaseFont font = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, BaseFont.NOT_EMBEDDED);

                for (int i = 1; i <= reader.NumberOfPages; i++)
                {
                    Rectangle size = reader.GetPageSize(i);
                    PdfContentByte over = stamper.GetOverContent(i);

                    over.BeginText();
                    over.SetFontAndSize(font, 48);
                    over.ShowTextAligned(Element.ALIGN_CENTER, "PdfNET DEMO", size.Width / 2, size.Height / 2, 45);
                    over.EndText();
                }

                stamper.Close();
            }
        }
    }
}
