/*
 * Registers or deletes a Windows scheduled task that launches WelneMex.exe, chosen by the first
 * command-line argument. Main logs the arguments; on "--add" it grants access to the global app
 * data folder if that folder exists and calls AddTask, and on "--remove" it calls RemoveTask.
 * AddTask calls RemoveTask first, so adding again replaces any task with the same name. Any
 * exception is logged as critical and not rethrown.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32.TaskScheduler;

using WelneMex.Log;
using WelneMex.Helper;
using WelneMex.Win32API;

namespace TaskScheduler
{
    class Program
    {
        static void Main()
        {
            Logger.Me.Init(Utils.FindUniqueLogFileName("TaskScheduler"));

            string[] args = Environment.GetCommandLineArgs();
            Logger.Me.Info("args: " + string.Join(",", args));
            // Index 0 of GetCommandLineArgs is the program itself, so a length of one means no
            // option was given; options other than --add and --remove fall through and do nothing.
            if (args.Length <= 1)
            {
                return;
            }

            try
            {
                var ts = new TaskService();
                if (args[1].ToLower() == "--add")
                {
                    // Grant access to data files in the welnemex folder
                    if(Directory.Exists(Utils.WELNEMEX_GLOBAL_APP_DATA_DIR))
                    {
                        LogonUserInfo.GrantAccess(Utils.WELNEMEX_GLOBAL_APP_DATA_DIR);
                    }
                    else
                    {
                        Logger.Me.Info("Initializing Global App Data Path: " + Utils.GlobalAppDataDir);
                    }

                    AddTask(ts, Utils.TaskNameLaunchPP, true);
                }
                else if (args[1].ToLower() == "--remove")
                {
                    RemoveTask(ts, Utils.TaskNameLaunchPP);
                }
            }
            catch(Exception ex)
            {
                Logger.Me.Critical("TaskScheduler " + args[1] + " failed -- " + ex.Message);
            }
        } // end Main

        static void AddTask(TaskService ts, string taskName, bool asSystem)
        {
            // Deleting first lets RegisterTaskDefinition write a fresh definition rather than meet
            // an existing task of that name.
            RemoveTask(ts, taskName);
            Logger.Me.Info("Adding task " + taskName);

            TaskDefinition td = ts.NewTask();
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\WelneMex.exe";

            // The action path is built from this helper's own folder, so WelneMex.exe must sit
            // beside it.
            td.Actions.Add(new ExecAction(appPath, Utils.TaskArg, null));
            
            if (asSystem)
            {
                // The service-account logon type lets the task run as SYSTEM without a stored
                // password.
                td.Principal.UserId = "SYSTEM";
                td.Principal.LogonType = TaskLogonType.ServiceAccount;
            }

            // RunLevel enum values are Highest=1 and LUA=0; don't want to set run level to highest for security concerns

            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.AllowHardTerminate = false;
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero; // do not stop
            // Parallel lets a new trigger start another instance while an earlier one is still
            // running.
            td.Settings.MultipleInstances = TaskInstancesPolicy.Parallel;

            ts.RootFolder.RegisterTaskDefinition(taskName, td);
        }

        static void RemoveTask(TaskService ts, string taskName)
        {
            // The existence check means DeleteTask is only called for a task that is there; only
            // the root folder is searched.
            if(ts.RootFolder.GetTasks().Exists(taskName))
            {
                ts.RootFolder.DeleteTask(taskName, true);
                Logger.Me.Info("Task " + taskName + " removed!");
            }
        }
    }

}
