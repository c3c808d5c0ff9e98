/*
 * Appends timestamped lines to a log file in a per-user application data folder, or in the folder
 * named by an environment variable. The file is rotated once it reaches 4 MB. Every public entry
 * point funnels into Write, which formats one line and then rotates and appends under a single
 * lock. Write swallows every exception so that logging cannot break the caller. Start writes a
 * header once, and InstallCrashHandlers routes unhandled exceptions from the app domain, tasks and
 * the WPF dispatcher into the same file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace RalroTra
{
    /// <summary>
    /// Журнал плагина.
    /// </summary>
    internal static class Log
    {
        private static readonly object Sync = new object();

        public static string Version
        {
            get
            {
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    // Three parts are shown, major.minor.build; a missing version is shown as
                    // "0.0.0".
                    return asm.GetName().Version == null ? "0.0.0" : asm.GetName().Version.ToString(3);
                }
                catch { return "0.0.0"; }
            }
        }

        public static string Folder
        {
            get
            {
                // The environment variable overrides the default folder. The folder is created on
                // every read, and FilePath reads Folder, so each write recreates the folder if it
                // was deleted.
                string custom = Environment.GetEnvironmentVariable("JALVOTIA_LOG_DIR");
                string dir = string.IsNullOrEmpty(custom) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalvotiaRender") : custom;
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static string FilePath { get { return Path.Combine(Folder, "revit.log"); } }

        /// <summary>Мягкий лимит размера: дальше запись уходит в .1/.2/.3.</summary>
        private const long MaxFileBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Keeps revit.log.1 to revit.log.3 besides the current file, so at most four log files
        /// exist.
        /// </summary>
        private const int KeepFiles = 3;

        /// <summary>В начале файла — шапка запуска: версии всего, без чего диагностика вслепую.</summary>
        private static bool _headerWritten;

        public static void Start(string revitVersion, string revitBuild)
        {
            try
            {
                // The flag makes only the first Start call write the header; later calls write
                // nothing.
                if (_headerWritten) return;
                _headerWritten = true;
                Write("INFO ", "Start", "=== Jalvotia Render " + Version + " | Revit " + revitVersion + " (" + revitBuild + ") | " + Environment.OSVersion.VersionString + " | 64-bit: " + Environment.Is64BitProcess);
                Write("INFO ", "Start", "сборка: " + SafeAssemblyLocation());
                Write("INFO ", "Start", "лог: " + FilePath);
            }
            catch { }
        }

        public static void Info(string scope, string message) { Write("INFO ", scope, message); }
        public static void Warn(string scope, string message) { Write("WARN ", scope, message); }
        public static void Error(string scope, string message) { Write("ERROR", scope, message); }

        public static void Error(string scope, string message, Exception ex)
        {
            if (ex == null) { Error(scope, message); return; }
            // The first line sums up the exception; the full exception text then follows, one log
            // line per text line under the "stack" scope.
            Write("ERROR", scope, message + " :: " + ex.GetType().Name + ": " + ex.Message);
            try
            {
                foreach (string line in ex.ToString().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    Write("ERROR", "stack", line);
            }
            catch { }
        }

        /// <summary>Ошибка без отдельного сообщения.</summary>
        public static void Error(string scope, Exception ex) { Error(scope, "исключение", ex); }

        /// <summary>Подробная трассировка.</summary>
        public static void Debug(string scope, string message) { Write("DEBUG", scope, message); }

        public static void Write(string level, string scope, string message)
        {
            try
            {
                if (message == null) message = "";
                // Long messages are cut to 1200 characters plus a note of how many were dropped;
                // for example, 1500 characters leave 1200 and a note of 300.
                if (message.Length > 1200) message = message.Substring(0, 1200) + "… (+" + (message.Length - 1200) + " симв.)";
                // Level and scope are padded to 5 and 9 characters so the columns line up; the
                // timestamp is local time.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "  " + level.PadRight(5) + "  [" + (scope ?? "-").PadRight(9) + "] " + message + Environment.NewLine;
                lock (Sync)
                {
                    string path = FilePath;
                    // Rotation is checked before every append, so the line that crosses the limit
                    // still goes into the old file and the next line starts a fresh one.
                    Rotate(path);
                    File.AppendAllText(path, line, new UTF8Encoding(false));
                }
            }
            catch { /* журнал не должен уронить плагин */ }
        }

        /// <summary>Длина и окончания ключей, никогда полный вид: ключ — пользовательская учётка.</summary>
        public static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "нет";
            if (key.Length <= 6) return "есть (" + key.Length + " симв.)";
            // Shows only the length and the first and last two characters; for example,
            // "abcdefghij" appears as 10 characters with "ab…ij".
            return "есть (" + key.Length + " симв., " + key.Substring(0, 2) + "…" + key.Substring(key.Length - 2) + ")";
        }

        public static void OpenFolder()
        {
            // The /select argument opens Explorer with the log file highlighted.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + FilePath + "\""); }
            catch (Exception ex) { Error("Log", "не удалось открыть папку логов", ex); }
        }

        /// <summary>
        /// Записывает в журнал необработанные исключения домена, задач и потока интерфейса.
        /// </summary>
        public static void InstallCrashHandlers()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
                {
                    Exception ex = e.ExceptionObject as Exception;
                    Error("Crash", "необработанное исключение (terminating=" + e.IsTerminating + ")", ex);
                };
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException += delegate(object s, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
                {
                    Error("Crash", "незамеченная ошибка задачи", e.Exception);
                    // Marks the exception as observed after logging it.
                    try { e.SetObserved(); } catch { }
                };
                // The dispatcher handler is attached only when a WPF Application exists. It does
                // not set Handled, so the exception continues after being logged.
                if (System.Windows.Application.Current != null)
                {
                    System.Windows.Application.Current.DispatcherUnhandledException += delegate(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
                    {
                        Error("Crash", "ошибка в потоке интерфейса", e.Exception);
                    };
                }
            }
            catch { }
        }

        private static string SafeAssemblyLocation()
        {
            try { return Assembly.GetExecutingAssembly().Location; }
            catch { return "?"; }
        }

        private static void Rotate(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // Below 4 × 1024 × 1024 = 4,194,304 bytes, nothing is rotated.
                if (!fi.Exists || fi.Length < MaxFileBytes) return;
                string oldest = path + "." + KeepFiles;
                if (File.Exists(oldest)) File.Delete(oldest);
                // After the oldest copy is deleted, .2 moves to .3 and .1 to .2; the current file
                // then becomes .1.
                for (int i = KeepFiles - 1; i >= 1; i--)
                {
                    string from = path + "." + i;
                    string to = path + "." + (i + 1);
                    if (File.Exists(from))
                    {
                        if (File.Exists(to)) File.Delete(to);
                        File.Move(from, to);
                    }
                }
                if (File.Exists(path)) File.Move(path, path + ".1");
            }
            catch { }
        }
    }
}
