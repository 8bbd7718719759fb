namespace WelneMex.PrinterLib
{
    public enum GSCommand
    {
        /// <summary>
        /// Converts in one pass.
        /// </summary>
        PS2PDF, //alters quality but less steps
        SplittingPDF, //higher quality in case all pages are in single file
        CombiningPDF,//higher quality if it had to be divided to pages
        None
    }
}
