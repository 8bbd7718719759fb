/*
 * Starts the application by passing the command-line arguments to a SingleInstanceManager built
 * for MainForm; any exception from startup is only written to the console.
 */
using WelneMex.Controls;
using System;
using System.Windows.Forms;

namespace WelneMex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {            
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                SingleInstanceManager manager = new SingleInstanceManager(typeof(MainForm));
                manager.Run(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
