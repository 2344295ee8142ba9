/*
 * A log4net rolling appender that, once per calendar day on the first logged event, deletes files
 * in the log directory whose names start with the current log file name and were last written more
 * than KeepDays ago. The deletion runs on the thread pool so logging does not wait for it.
 */
using log4net.Core;
using log4net.Appender;
using System;
using System.Threading;
using System.IO;

namespace ng2app
{
    public class CustomRollingAppender : RollingFileAppender
    {
        public int KeepDays { get; set; } = 90;
        public string logFile;
        private DateTime lastCleanDate = DateTime.MinValue;
        private int cleaning = 0;
        public CustomRollingAppender() : base()
        {
        }
        public override void ActivateOptions()
        {
            base.ActivateOptions();
        }
        protected override void Append(LoggingEvent loggingEvent)
        {
            logFile = this.File;
            base.Append(loggingEvent);

            // The date is updated before the cleanup is queued, so later events that day skip this
            // branch.
            if (lastCleanDate.Date != DateTime.Today)
            {
                lastCleanDate = DateTime.Today;
                // If a previous cleanup is still running, today's run is skipped and not retried
                // until the next day.
                if (Interlocked.CompareExchange(ref cleaning, 1, 0) == 0)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            DeleteLogs();
                        }
                        catch (Exception) { }
                        finally
                        {
                            Interlocked.Exchange(ref cleaning, 0);
                        }
                    });
                }
            }
        }

        private void DeleteLogs()
        {
            var filename = Path.GetFileName(logFile);
            var directory = Path.GetDirectoryName(logFile);

            // The prefix match covers the active file and its rolled copies, for example app.log
            // and app.log.1.
            var files = Directory.EnumerateFiles(directory, filename + "*");
            foreach (var f in files)
            {
                var fi = new FileInfo(f);
                // With the default of 90, a file last written 91 days ago is deleted.
                var minDate = DateTime.Now.AddDays(-KeepDays);
                if (fi.LastWriteTime < minDate) fi.Delete();
            }
        }
    }
}
