/*
 * Buffers log message text in memory and writes it to a uniquely named log file when fifty
 * messages accumulate, on request, or on dispose. A timer drives periodic cleanup: it saves the
 * buffer, deletes the top-level .txt files in the app log directory, stores the clear time in app
 * data and reschedules itself. All buffer writes go through the _sync lock, and HandlerInLogger
 * locates the instance registered with the logger.
 */
using WelneMex.Data;
using WelneMex.Helper;
using WelneMex.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace WelneMex
{
  public class FileStorageLogHandler : ILogMessageHandler, IDisposable
  {
    Timer _timerLogClear = null;
    object _sync = new object();
    List<string> _tmpMessages = new List<string>();

    /// <summary>
    /// Returns the first registered handler that is a FileStorageLogHandler, or null if none is.
    /// </summary>
    public static FileStorageLogHandler HandlerInLogger
    {
      get
      {
        foreach (ILogMessageHandler handle in Logger.Me.MsgHandlers)
        {
          try
          {
            FileStorageLogHandler m = handle as FileStorageLogHandler;
            if (m != null)
              return m;
          }
          catch { }
        }
        return null;
      }
    }

    /// <summary>
    /// Copies the buffer without taking the lock.
    /// </summary>
    public string[] Messages
    {
      get
      {
        return _tmpMessages.ToArray();
      }
    }

    public FileStorageLogHandler()
    {

      // If app data cannot be read, no timer is created, which Dispose tolerates.
      try
      {
        // The next clear is due at LogClearedTime plus the duration; if cleared ten days ago with
        // seven days set, it is three days overdue, so the timer fires at once with a seven-day
        // period.
        DateTime now = new DateTime(AppDataManager.Me.Data.LogClearedTime.Ticks);
        now = now.AddDays(AppDataManager.Me.Data.AutoLogClearDurationDays);
        int firstDelay = -1;
        if (DateTime.Now > now)
        {
          firstDelay = 0;
          now = DateTime.Now.AddDays(AppDataManager.Me.Data.AutoLogClearDurationDays);
        }
        int nextDelay = (int)now.Subtract(DateTime.Now).TotalMilliseconds;

        // When not overdue, the remaining time is both the first delay and the period until
        // UpdateClearTimer resets it.
        _timerLogClear = new Timer(OnLogClearTimerElapsed,
                        this,
                        firstDelay == 0 ? 0 : nextDelay,
                        nextDelay);

      }
      catch { }
    }

    /// <summary>
    /// Stores now as the clear time and sets both delay and period to the full duration, e.g. seven
    /// days gives 604,800,000 ms.
    /// </summary>
    private void UpdateClearTimer()
    {
      try
      {
        AppDataManager.Me.Data.LogClearedTime = DateTime.Now;
        AppDataManager.Me.Save();
        DateTime now = new DateTime(AppDataManager.Me.Data.LogClearedTime.Ticks);
        now = now.AddDays(AppDataManager.Me.Data.AutoLogClearDurationDays);
        int nextDelay = (int)now.Subtract(DateTime.Now).TotalMilliseconds;
        _timerLogClear.Change(nextDelay,
                        nextDelay);

      }
      catch { }
    }

    private void OnLogClearTimerElapsed(object state)
    {
      ClearLog();
    }
    
    /// <summary>
    /// The message type is ignored; only the text is buffered.
    /// </summary>
    public void HandleMessage(MessageType type, string msg)
    {
      try
      {
        lock (_sync)
        {
          _tmpMessages.Add(msg);
        }

      }
      catch { }
      // The count is read outside the lock, so two threads can both reach fifty and each save;
      // the save holds the lock, so the second one writes only what came after the first.
      if (_tmpMessages.Count >= 50)
      {
        SaveLogsToFile();
      }
    }

    public void ClearBuffer()
    {
      try
      {
        lock (_sync)
        {
          _tmpMessages.Clear();
        }

      }
      catch { }
    }

    /// <summary>
    /// The file is overwritten; an empty buffer writes nothing.
    /// </summary>
    public void FlushLogsToFile(string file, bool clearStorage)
    {
      // The buffer is written and cleared under the lock, so no message added meanwhile is lost.
      lock (_sync)
      {
        try
        {
          if (_tmpMessages.Count > 0)
          {
            File.WriteAllLines(file, _tmpMessages.ToArray());
          }
        }
        catch { }
        // Clearing runs even after a failed write, so those messages are dropped; re-entering
        // _sync inside ClearBuffer works because the lock is re-entrant.
        if (clearStorage)
          ClearBuffer();
      }
    }

    public void SaveLogsToFile()
    {
      FlushLogsToFile(Utils.FindUniqueLogFileName(Utils.GuiLogFilePrefix),true);
    }

    public void ClearLog()
    {
      try
      {
        SaveLogsToFile();
      }
      catch { }

      try
      {
        //Delete all log files
        FileInfo[] fInfos = (new DirectoryInfo(Utils.AppLogDir)).GetFiles("*.txt", SearchOption.TopDirectoryOnly);
        // Each delete failure is swallowed on its own, so the remaining files are still tried.
        foreach (FileInfo f in fInfos)
        {
          try
          {
            File.Delete(f.FullName);
          }
          catch { }
        }
      }
      catch { }

      // Rescheduling runs even if saving or deleting failed.
      UpdateClearTimer();
    }

    public void Dispose()
    {
      _timerLogClear?.Dispose();
      SaveLogsToFile();
    }
  }
}
