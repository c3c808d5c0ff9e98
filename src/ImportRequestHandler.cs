/*
 * Runs the import on the Revit API thread when its external event is raised. It takes the
 * collected payload, writes it to a freshly emptied temporary folder, and passes the OBJ path and
 * metadata JSON to RevitModelImporter. On success it closes the catalog window. Failures are
 * logged and shown in a dialog that points to the log file.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalroTra
{
    /// <summary>
    /// Несёт импорт модели из окна каталога в Revit-поток.
    /// </summary>
    public class ImportRequestHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            // The payload is taken before any check, so a call without an open document still
            // clears the received model.
            ImportPayload payload = ImportCollector.Take();

            Document doc = app != null && app.ActiveUIDocument != null ? app.ActiveUIDocument.Document : null;

            if (doc == null)
            {
                Log.Warn("Import", "импорт отменён: нет активного документа");
                Info("Импорт модели", "Нет открытого документа Revit.");
                return;
            }

            if (payload.IsEmpty)
            {
                Log.Warn("Import", "импорт отменён: данные модели не пришли (ни текст, ни base64)");
                Info("Импорт модели", "Каталог не передал модель. Откройте лог и повторите импорт:\n" + Log.FilePath);
                return;
            }

            try
            {
                // Временная папка импорта очищается перед каждой моделью.
                string tempDir = Path.Combine(Path.GetTempPath(), "JalvotiaRenderImport");
                // The whole folder is deleted recursively; if a file in it is locked, the
                // exception is handled by the catch below.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                Directory.CreateDirectory(tempDir);

                int texturesWritten; long textureBytes;
                string objPath = ImportFiles.Write(payload, tempDir, out texturesWritten, out textureBytes);
                // The count is logged only when textures were sent; textureBytes is shown in whole
                // kilobytes.
                if (payload.Textures.Count > 0)
                    Log.Info("Import", "текстур записано: " + texturesWritten + " из " + payload.Textures.Count +
                        " (" + (textureBytes / 1024) + " КБ)");

                ImportReport report = RevitModelImporter.Import(doc, objPath, payload.MetaJson);
                Log.Info("Import", "результат импорта: " + (report.Ok ? "OK" : "ошибка") + " — " + report.Message);

                // The catalog window closes only on success, so after a failure the user can retry
                // from the same window.
                if (report.Ok)
                {
                    App.WindowManager.CloseCatalog();
                }
                else
                {
                    Info("Импорт модели", "Не удалось импортировать модель.\n" + report.Message +
                        "\n\nЛог: " + Log.FilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Import", "ошибка импорта модели", ex);
                Info("Импорт модели", "Ошибка импорта:\n" + ex.Message + "\n\nЛог: " + Log.FilePath);
            }
        }

        public string GetName()
        {
            return "Jalvotia Render: импорт модели";
        }

        private static void Info(string title, string text)
        {
            // Errors from the dialog itself are swallowed so that reporting a problem never throws
            // out of Execute.
            try { TaskDialog.Show(title, text); } catch { }
        }
    }
}
