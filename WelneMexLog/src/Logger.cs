#define TRACE //This exists for all targets, which is not typical. Explicitly define it to be consistent (and so we can easily build for either version of logging)

using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace WelneMex.Log
{


    public class Logger
    {
        /// <summary>
        /// Our static instance of the logger
        /// </summary>
        static Logger _logger = new Logger();

        /// <summary>
        /// Tracking whether we have initialized
        /// </summary>
        bool _initialized = false;

        /// <summary>
        /// Get the singleton instance that was automatically created
        /// </summary>
        public static Logger Me
        {
            get
            {
                return _logger;
            }
        }

        /// <summary>
        /// Tracking all the additional listeners
        /// </summary>
        public IEnumerable<ILogMessageHandler> MsgHandlers { get { return _logHandlers; } }
        List<ILogMessageHandler> _logHandlers = new List<ILogMessageHandler>();

        /// <summary>
        /// Whether to temporarily cache messages prior to ::Init call
        /// </summary>
        bool _cachePreinitMessages { get; set; } = true;

        /// <summary>
        /// Messages sent before we init the logger
        /// </summary>
        List<Tuple<MessageType, string>> _preinitMessages = new List<Tuple<MessageType, string>>();

        public Logger()
        {
        }

        /// <summary>
        /// Initialize, supplying the specified file name
        /// </summary>
        /// <param name="logFile"></param>
        public void Init(string logFile)
        {
            if (!_initialized)
            {

                try
                {
                    TextWriterTraceListener myTextListener = new TextWriterTraceListener(System.IO.File.CreateText(logFile));

                    // Set before the listener is added; if CreateText throws, this stays false and
                    // Init can be retried.
                    _initialized = true;

                    Trace.Listeners.Add(myTextListener);

                    //If there were any messages prior to initialization, process them out to the listener now
                    if (_preinitMessages.Count > 0)
                    {
                        foreach (var cachedMessage in _preinitMessages)
                        {
                            // Only the text goes to the file; the stored type is ignored because
                            // it is already inside the formatted string.
                            Trace.WriteLine(cachedMessage.Item2);
                        }
                        // Replaying clears the cache, so handlers added after this see no earlier
                        // messages. If nothing was cached, caching stays on, but PrintLine no
                        // longer reaches it once initialized.
                        MarkInitDone();
                        Trace.Flush();
                    }
                }
                catch (Exception exc)
                {
                    // Before init succeeds this only reaches handlers and the cache, never a file.
                    Critical(exc.Message);
                }
            }
        }

        /// <summary>
        /// Mark that all messages are now being fed into our .Init file.  Prevents us from caching unnecessarily
        /// </summary>
        public void MarkInitDone()
        {
            _preinitMessages.Clear();
            _cachePreinitMessages = false;
        }

        public void AddHandler(ILogMessageHandler handler)
        {
            // Null and duplicate handlers are dropped, so a handler is never called twice per
            // message.
            if (handler != null && !_logHandlers.Contains(handler))
            {
                _logHandlers.Add(handler);

                // If there are any messages that preceded this attaching, let's make sure they get some air-time
                foreach(var cachedMessage in _preinitMessages)
                {
                    // Each new handler is sent every message still cached, so early handlers and
                    // late handlers both see the backlog.
                    handler.HandleMessage(cachedMessage.Item1, cachedMessage.Item2);
                }
            }
        }

        public void End()
        {
            try
            {
                if (_initialized)
                {
                    // Cleared first so later messages skip Trace. Caching is off if Init replayed
                    // a backlog, so those messages are dropped; otherwise they are cached again.
                    _initialized = false;
                    Trace.Flush();
                    Trace.Close();
                    // Clears every Trace listener in the process, including any not added by this
                    // class.
                    Trace.Listeners.Clear();
                }
            }
            catch(Exception exc)
            {
                Critical(exc.Message);
            }
        }


        public string Info(string msg)
        {
            return PrintLine(MessageType.Info, msg);
        }

        public string Warn(string msg)
        {
            return PrintLine(MessageType.Warn, msg);
        }

        public string Error(string msg)
        {
            return PrintLine(MessageType.Error, msg);
        }


        public string Success(string msg)
        {
            return PrintLine(MessageType.Success, msg);
        }


        public string Question(string msg)
        {
            return PrintLine(MessageType.Question, msg);
        }

        public string Exception(string msg)
        {
            return PrintLine(MessageType.Exception, msg);
        }
        public string Exception(System.Exception exc)
        {
            return PrintLine(MessageType.Exception, exc.Message);
        }

        public string Critical(string msg)
        {
            return PrintLine(MessageType.Critical, msg);
        }

        public string PrintLine(MessageType type, string msg)
        {
            // Example: "6/1/2024 3:05 PM FILE{Foo.cs} -- LINE{42}  -- INFO: hi". Without file info
            // the middle is a single space.
            string strMessage = DateTime.Now.ToString("g") + FILE_METHOD_LINE() + " -- " +
                                type.ToString().ToUpper() + ": " + msg;

            // Pass it on to the handlers
            if (_logHandlers.Count > 0)
            {
                try
                {
                    foreach (var handler in _logHandlers)
                    {
                        // A handler that throws does not keep the message from the others.
                        try
                        {
                            handler.HandleMessage(type, strMessage);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Then export it to the log file
            try
            {
                if (_initialized)
                {
                    Trace.WriteLine(strMessage);
                    Trace.Flush();
                }
                else if (_cachePreinitMessages)
                {
                    // Just hang onto it till the logger is initialized
                    _preinitMessages.Add(Tuple.Create(type, strMessage));
                }
            }
            catch { }

            // The formatted line is returned even when neither a handler nor the file took it.
            return strMessage;
        }

        /// <summary>
        /// Get the associated file and line number from the caller to this method for log outputs
        /// </summary>
        /// <returns></returns>
        string FILE_METHOD_LINE()
        {
            // Returned when there is no frame or no file info, such as with no symbol files
            // present.
            string fileAndLine = " ";
            try
            {
                var st = new StackTrace(true);
                // Frame 3 skips this method, PrintLine and the level method (Info, Warn and the
                // rest), so it is the caller of the level method. Calling PrintLine directly
                // shifts it one frame too far.
                StackFrame stackFrame = st.GetFrame(3);

                if (stackFrame != null)
                {
                    string file = stackFrame.GetFileName();
                    if (!String.IsNullOrEmpty(file))
                    {
                        // Only backslash is split on, so a path with forward slashes is kept
                        // whole.
                        string[] tokens = file.Split('\\');
                        string lastPart = tokens[tokens.Length - 1];

                        // Just return last part of file path (now containing file name and extension, eg, RobotInspect.cs)
                        fileAndLine = " FILE{" + lastPart + "} -- LINE{" + stackFrame.GetFileLineNumber() + "} ";
                    }
                }
            }
            catch { }
            return fileAndLine;
        }
    }


    public interface ILogMessageHandler
    {
        void HandleMessage(MessageType type, string msg);
    }

    struct Message
    {
        internal DateTime Stamp;
        internal MessageType Type;
        internal string Text;
    }
    public enum MessageType { Info, Error, Critical, Warn, Exception, Success, Question }
}
