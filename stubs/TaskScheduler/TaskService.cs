// Plain stand-in for the Windows Task Scheduler (a host these machines lack; the real
// TaskScheduler package reaches it only over COM). It has only the members that
// TaskScheduler calls, and keeps each registered task as a text file in the folder
// Tasks beside this assembly, so that registering and removing a task can be seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskLogonType { None, ServiceAccount }

    public enum TaskInstancesPolicy { IgnoreNew, Parallel }

    public class TaskService
    {
        public TaskFolder RootFolder { get; } = new TaskFolder(Path.Combine(Path.GetDirectoryName(typeof(TaskService).Assembly.Location), "Tasks"));

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
        public TaskLogonType LogonType { get; set; }
    }

    public class TaskSettings
    {
        public bool StopIfGoingOnBatteries { get; set; } = true;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool AllowHardTerminate { get; set; } = true;
        public TimeSpan ExecutionTimeLimit { get; set; } = TimeSpan.FromHours(72);
        public TaskInstancesPolicy MultipleInstances { get; set; }
    }

    public class TaskDefinition
    {
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
    }

    public class TaskCollection : List<string>
    {
        public TaskCollection(IEnumerable<string> names) : base(names)
        {
        }

        public bool Exists(string taskName)
        {
            return Contains(taskName);
        }
    }

    public class TaskFolder
    {
        private readonly string _dir;

        public TaskFolder(string dir)
        {
            _dir = dir;
        }

        /// <summary>
        /// Returns names, where the library returns task objects. Every file in the folder counts
        /// as a task, and a missing folder gives none.
        /// </summary>
        public TaskCollection GetTasks()
        {
            var names = Directory.Exists(_dir) ? Directory.GetFiles(_dir).Select(System.IO.Path.GetFileName) : new string[0];
            return new TaskCollection(names);
        }

        /// <summary>
        /// The library registers the task with the Windows Task Scheduler. This only writes the
        /// name, each action's path and arguments, the principal and five settings as key=value
        /// lines to a file named after the task, replacing any earlier file.
        /// </summary>
        public void RegisterTaskDefinition(string taskName, TaskDefinition td)
        {
            Directory.CreateDirectory(_dir);
            var lines = new List<string> { "Name=" + taskName };
            lines.AddRange(td.Actions.Select(a => "Action=" + a.Path + " " + a.Arguments));
            lines.Add("UserId=" + td.Principal.UserId);
            lines.Add("LogonType=" + td.Principal.LogonType);
            lines.Add("StopIfGoingOnBatteries=" + td.Settings.StopIfGoingOnBatteries);
            lines.Add("DisallowStartIfOnBatteries=" + td.Settings.DisallowStartIfOnBatteries);
            lines.Add("AllowHardTerminate=" + td.Settings.AllowHardTerminate);
            lines.Add("ExecutionTimeLimit=" + td.Settings.ExecutionTimeLimit);
            lines.Add("MultipleInstances=" + td.Settings.MultipleInstances);
            File.WriteAllLines(System.IO.Path.Combine(_dir, taskName), lines);
        }

        public void DeleteTask(string taskName, bool exceptionOnNotExists)
        {
            var file = System.IO.Path.Combine(_dir, taskName);
            if (!File.Exists(file) && exceptionOnNotExists)
            {
                throw new FileNotFoundException("No task " + taskName);
            }
            File.Delete(file);
        }
    }
}
