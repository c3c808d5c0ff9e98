/*
 * Общая подготовка тестов: свой временный каталог и папка журнала (JALVOTIA_LOG_DIR), пустой
 * HKCU\Software\RalroTra и пустой ImportCollector. Переменная среды, реестр и сборщик общие
 * для процесса, поэтому тесты идут по одному.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalroTra.Tests
{
    public abstract class TestBase : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "RalroTraTests", Guid.NewGuid().ToString("N"));

        protected TestBase()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("JALVOTIA_LOG_DIR", Path.Combine(Dir, "log"));
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\RalroTra", false);
            ImportCollector.Reset();
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }

        protected string WriteFile(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        protected static List<ImportInstance> Imports(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
        }
    }
}
