/*
 * Appends a timestamped line to startup.log independently of log4net and ignores any failure, so
 * startup is never interrupted by logging.
 */
namespace SystemTrayApp
{
    using System;
    using System.IO;
    using System.Reflection;

    internal static class StartupLog
    {
        public static void Write(string message)
        {
            try
            {
                var assemblyLocation = Assembly
                    .GetAssembly(typeof(SystemTrayApp.Program))
                    .Location;

                var exeFolder = Path.GetDirectoryName(assemblyLocation);
                // The log sits beside the executable's folder, not inside it. For example, an
                // executable in X\bin writes to X\log\startup.log.
                var rootFolder = Directory.GetParent(exeFolder)?.FullName;
                var logPath = rootFolder + "/log/startup.log";

                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));

                File.AppendAllText(
                    logPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}"
                );
            }
            catch
            {
                // 啟動階段的 log 失敗不影響主流程
            }
        }
    }
}
