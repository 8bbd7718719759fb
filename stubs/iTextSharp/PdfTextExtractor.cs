// Stand-in for iTextSharp's text extraction (not served by NuGet here), done by PdfPig.
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iTextSharp.text.pdf.parser
{
    public class SimpleTextExtractionStrategy
    {
    }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// The text of one page, numbered from 1, in the order it is drawn.
        /// </summary>
        public static string GetTextFromPage(PdfReader reader, int pageNumber, SimpleTextExtractionStrategy strategy)
        {
            return ContentOrderTextExtractor.GetText(reader.Document.GetPage(pageNumber));
        }
    }
}
