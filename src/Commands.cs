/*
 * Ribbon command classes that Revit instantiates from the class names given in App's button data.
 * Each Execute is short and hands its work to a window, the frame overlay, the importer or the
 * log. Ratio buttons bind to classes named CommandRatio_ plus the ratio with ':' replaced by '_',
 * so these class names must keep that shape. Manual transaction mode lets a command open its own
 * transactions, while ReadOnly commands are not allowed to change the model.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RalroTra
{
    // ---------------------------------------------------------------
    // Рендер текущего вида
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.Manual)]
    public class CommandRender : IExternalCommand
    {
        /// <summary>
        /// Gets the active document, which is null when none is open, and passes it on as is. Any
        /// failure is reported through result.Ok and result.Error, and the dialog then points to
        /// the log file.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Log.Info("Render", "нажата кнопка «Рендер»");
            Document doc = commandData.Application.ActiveUIDocument?.Document;
            ViewExportResult result = ViewImageExporter.Export(doc, "JalvotiaRenderView", null);
            if (!result.Ok)
            {
                TaskDialog.Show("Jalvotia Render", "Не удалось снять текущий вид: " + result.Error
                    + "\n\nЛог: " + Log.FilePath);
                return Result.Failed;
            }
            // On success the snapshot goes to the render window, which is opened or activated. The
            // API key is read from settings on every click.
            App.WindowManager.ShowWindow(PluginSettings.GetApiKey(), result.Base64);
            return Result.Succeeded;
        }
    }

    // ---------------------------------------------------------------
    // API-ключ
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Log.Info("Settings", "нажата кнопка «API Ключ»");
            // ShowDialog returns bool?. True maps to Succeeded; false or null maps to Cancelled.
            return new SettingsWindow().ShowDialog() == true ? Result.Succeeded : Result.Cancelled;
        }
    }

    // ---------------------------------------------------------------
    // Каталог моделей
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.Manual)]
    public class CommandOpenCatalog : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Log.Info("Catalog", "нажата кнопка «Каталог моделей»");
            // The frame overlay is switched off first whenever it is on, then the catalog window
            // is shown or activated.
            if (FrameOverlay.Enabled)
            {
                FrameOverlay.Disable();
                Log.Info("Frame", "маска выключена перед открытием каталога");
            }
            App.WindowManager.ShowCatalog(PluginSettings.GetApiKey());
            return Result.Succeeded;
        }
    }

    // ---------------------------------------------------------------
    // Соотношение сторон кадра
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.Manual)]
    public class CommandRatio_16_9 : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Sets the overlay ratio, then updates the pulldown caption. The string must match the
            // class-name suffix that AddRatioGroup derived from it.
            FrameOverlay.SetRatio("16:9");
            App.MarkRatio("16:9");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandRatio_4_3 : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            FrameOverlay.SetRatio("4:3");
            App.MarkRatio("4:3");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandRatio_9_16 : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            FrameOverlay.SetRatio("9:16");
            App.MarkRatio("9:16");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandRatio_3_4 : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            FrameOverlay.SetRatio("3:4");
            App.MarkRatio("3:4");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandFrameRatio : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Only logs a warning and takes no action.
            Log.Warn("Frame", "CommandFrameRatio вызван без конкретного соотношения");
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandFrameOrientation : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Log.Info("Frame", "нажата кнопка Ориентация");
            FrameOverlay.Rotate();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CommandFrameMask : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            FrameOverlay.Toggle();
            return Result.Succeeded;
        }
    }

    // ---------------------------------------------------------------
    // Импорт модели с диска (без каталога).
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.Manual)]
    public class CommandImportModel : IExternalCommand
    {
        /// <summary>
        /// Imports directly inside the command, which already runs in a Revit API context, so no
        /// external event is needed here.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The null checks on commandData allow a call without UI data. No document means a
            // dialog and Cancelled.
            Document doc = commandData != null && commandData.Application != null
                ? commandData.Application.ActiveUIDocument?.Document
                : null;
            if (doc == null)
            {
                Log.Warn("Import", "импорт с диска отменён: нет документа");
                TaskDialog.Show("Jalvotia Render", "Нет открытого документа.");
                return Result.Cancelled;
            }

            string path;
            // The WinForms dialog is disposed by the using block. Cancel or closing the dialog
            // returns Cancelled before anything is logged.
            using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
            {
                dlg.Title = "Jalvotia Render: выберите модель";
                dlg.Filter = "Модели (*.obj;*.skp;*.sat)|*.obj;*.skp;*.sat|Все файлы (*.*)|*.*";
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return Result.Cancelled;
                }
                path = dlg.FileName;
            }

            Log.Info("Import", "импорт с диска: " + path);

            ImportReport report;
            try
            {
                // A thrown exception becomes Failed with a dialog. Otherwise the report message is
                // shown in both cases, and report.Ok decides the result.
                report = RevitModelImporter.Import(doc, path, null);
            }
            catch (Exception ex)
            {
                Log.Error("Import", "импорт с диска упал", ex);
                TaskDialog.Show("Jalvotia Render: импорт", "Ошибка: " + ex.Message
                    + "\n\nЛог: " + Log.FilePath);
                return Result.Failed;
            }

            TaskDialog.Show("Jalvotia Render: импорт", report.Message);
            return report.Ok ? Result.Succeeded : Result.Failed;
        }
    }

    // ---------------------------------------------------------------
    // Папка лога
    // ---------------------------------------------------------------
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandOpenLog : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Opens the log folder through Log; no document is needed or touched.
            Log.Info("Log", "открытие папки лога по кнопке");
            Log.OpenFolder();
            return Result.Succeeded;
        }
    }
}
