using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using WelneMex.Log;

namespace WelneMex.Helper
{
    public class Net48Helper
    {
        /// <summary>
        /// The installed printers, without the program's own, so that pages are not printed back
        /// into it.
        /// </summary>
        public static List<string> GetPrintersForRedirection()
        {
            var printers = new List<string>();
            try
            {
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    if (printer != Utils.PPPName)
                    {
                        printers.Add(printer);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Me.Warn("GetPrintersForRedirection -- " + ex.Message);
            }
            return printers;
        }
    }
}
