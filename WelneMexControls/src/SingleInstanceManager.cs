/*
 * Runs the program as a single instance on the Visual Basic application framework and creates the
 * main form from a type given at runtime. On the first launch, OnStartup builds the form, passes
 * it the command line with fromFirstInstance true, and runs the shared PPApplicationContext loop
 * itself. Later launches arrive in the first process through OnStartupNextInstance, which may
 * bring the form to the front and forwards their arguments with fromFirstInstance false. At exit
 * the form's DoLastTimeTasks runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;
using WelneMex.Log;

namespace WelneMex.Controls
{
    public class SingleInstanceManager : WindowsFormsApplicationBase
    {
        private MainFormBase _mainForm;
        private Type _formType;

        public SingleInstanceManager(Type formType)
        {
            _formType = formType;
            // Later launches then hand their command line to this process and do not open a window
            // of their own.
            this.IsSingleInstance = true;
            this.BringSubsequentInstancesToFront = true;
        }

        public bool BringSubsequentInstancesToFront { get; set; }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            Application.ApplicationExit += new EventHandler(OnApplicationExit);

            // The as cast gives null if the type is not a MainFormBase, and the launch then stops.
            _mainForm = System.Activator.CreateInstance(_formType) as MainFormBase;

            if (_mainForm == null)
            {
                Logger.Me.Critical("Activator failed to create the form of type " + _formType.ToString());
                return false;
            }

            // Need to memcpy into an array
            string[] args = new string[eventArgs.CommandLine.Count];
            eventArgs.CommandLine.CopyTo(args, 0);

            _mainForm.HandleArguments(args, true);

            PPApplicationContext.Me.MainForm = _mainForm;

            Application.Run(PPApplicationContext.Me);

            // Returning false skips the framework's own OnRun, because the message loop has
            // already run and ended above.
            return false;
        }


        protected override void OnStartupNextInstance(Microsoft.VisualBasic.ApplicationServices.StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);

            // A launch that arrives before the form exists is ignored.
            if (_mainForm != null)
            {
                eventArgs.BringToForeground = true;

                string[] args = new string[eventArgs.CommandLine.Count];

                // memcpy into an array
                eventArgs.CommandLine.CopyTo(args, 0);

                if (BringSubsequentInstancesToFront)
                {
                    _mainForm.ShowAndBringToFront();
                }
                _mainForm.HandleArguments(args, false);
            }
        }

        private void OnApplicationExit(Object sender, EventArgs e)
        {
            if (_mainForm != null)
            {
                _mainForm.DoLastTimeTasks();
            }
        }
    }
}
