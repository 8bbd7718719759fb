// Stand-in for iTextSharp (not served by NuGet here): only the members that
// WelneMex.Helper.Utils.GetTextFromPdf calls, reading the PDF through PdfPig.
using System;
using UglyToad.PdfPig;

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        internal PdfDocument Document { get; private set; }

        public PdfReader(string filename)
        {
            Document = PdfDocument.Open(filename);
        }

        public int NumberOfPages => Document.NumberOfPages;

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Document?.Dispose();
            Document = null;
        }
    }
}
