/*
 * Exports a Revit view to PNG through Revit's own image export and hands back the bytes as Base64
 * in a ViewExportResult. Export reports each failure it checks through Error and a log entry and
 * returns early with Ok false. The temp directory serves as the handoff: files with the prefix are
 * cleared first, Revit writes its image there, and the newest match is taken as the result, read
 * into memory and then deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace RalroTra
{
    /// <summary>
    /// Ok is true only when a non-empty PNG was read, and Base64 stays empty otherwise. ViewName is
    /// filled as soon as a view is resolved, so even a rejected template view is named in the
    /// result.
    /// </summary>
    internal sealed class ViewExportResult
    {
        public bool Ok;
        public int Bytes;
        public string Base64 = "";
        public string Error = "";
        public string FilePath = "";     // временный файл (удаляется после чтения)
        public string ViewName = "";
    }

    /// <summary>
    /// Export of a view (the active one by default) to PNG via the Revit API.
    /// <para>
    ///  API: <c>doc.ExportImage(ImageExportOptions)</c> with <c>ExportRange.CurrentView</c> (or
    ///  <c>SetOfViews</c> for a view passed in) and <c>ZoomType.FitToPage</c> — Revit itself
    ///  renders the contents of the view into a file.
    ///  The PNG bytes are read back into Base64.
    /// </para>
    /// </summary>
    internal static class ViewImageExporter
    {
        /// <summary>Render size — 2400 px on the longer side.</summary>
        public const int PixelSize = 2400;

        /// <summary>
        /// filePrefix is used both as the start of Revit's output path and inside the search mask
        /// *.png, so the cleanup, the file search and the export all depend on the same prefix
        /// string.
        /// </summary>
        public static ViewExportResult Export(Document doc, string filePrefix, View view = null)
        {
            var res = new ViewExportResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (doc == null) { res.Error = "нет открытого документа"; Log.Warn("Export", res.Error); return res; }
            // Export the view passed in, otherwise the active one.
            View targetView = view ?? doc.ActiveView;
            if (targetView == null) { res.Error = "в документе нет активного вида"; Log.Warn("Export", res.Error); return res; }
            res.ViewName = targetView.Name;
            if (targetView.IsTemplate) { res.Error = "активный вид — шаблон вида"; Log.Warn("Export", res.Error + ": " + targetView.Name); return res; }

            string dir = Path.GetTempPath();
            string prefix = Path.Combine(dir, filePrefix);
            // clear leftovers from previous exports (by mask)
            try
            {
                // Removing earlier matches first keeps the newest-file search below from picking
                // up a stale image when Revit writes nothing this time. A file that cannot be
                // deleted is skipped silently.
                foreach (string old in Directory.GetFiles(dir, filePrefix + "*.png"))
                    try { File.Delete(old); } catch { }
            }
            catch (Exception e) { Log.Debug("Export", "чистка старых файлов: " + e.Message); }

            try
            {
                var opts = new ImageExportOptions
                {
                    ZoomType = ZoomFitType.FitToPage,
                    FilePath = prefix,                              // Revit appends the suffix and a number
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,        // kept consistent
                    ImageResolution = ImageResolution.DPI_72,
                    ExportRange = view == null ? ExportRange.CurrentView : ExportRange.SetOfViews, // export just this view
                    PixelSize = PixelSize,
                    FitDirection = FitDirectionType.Horizontal
                };
                if (view != null) opts.SetViewsAndSheets(new List<ElementId> { view.Id });
                Log.Info("Export", "экспорт вида «" + targetView.Name + "» (" + targetView.ViewType + "), "
                    + PixelSize + "px, FitToPage");
                // ExportImage returns no output path, so the written file has to be found
                // afterwards by mask.
                doc.ExportImage(opts);
            }
            catch (Exception e)
            {
                res.Error = "ошибка экспорта: " + e.Message;
                Log.Error("Export", "ExportImage", e);
                return res;
            }

            // Find the created file (the newest one matching the prefix)
            string pngPath = null;
            try
            {
                // The file with the latest last-write time wins. After the cleanup above, normally
                // only this export's file is left, and with no match pngPath stays null.
                var files = Directory.GetFiles(dir, filePrefix + "*.png");
                DateTime newest = DateTime.MinValue;
                foreach (string f in files)
                {
                    DateTime wt = File.GetLastWriteTime(f);
                    if (wt > newest) { newest = wt; pngPath = f; }
                }
            }
            catch (Exception e) { res.Error = "не удалось найти файл экспорта: " + e.Message; Log.Error("Export", res.Error, e); return res; }

            if (pngPath == null) { res.Error = "Revit не создал PNG (проверьте, что вид не пустой и не лист)"; Log.Warn("Export", res.Error); return res; }

            try
            {
                byte[] bytes = File.ReadAllBytes(pngPath);
                res.Bytes = bytes.Length;
                // Base64 uses 4 characters for every 3 bytes, rounded up, so a 3000-byte PNG
                // becomes 4000 characters, which is the length logged below.
                res.Base64 = Convert.ToBase64String(bytes);
                res.FilePath = pngPath;
                // A zero-byte file gives Ok false while Error stays empty, so callers must test Ok
                // rather than Error.
                res.Ok = bytes.Length > 0;
                // remove the temporary file immediately after reading
                try { File.Delete(pngPath); } catch { }
                Log.Info("Export", "готово: " + bytes.Length + " байт PNG, base64 " + res.Base64.Length
                    + " симв., " + sw.ElapsedMilliseconds + " мс");
            }
            catch (Exception e) { res.Error = "не удалось прочитать файл экспорта: " + e.Message; Log.Error("Export", res.Error, e); }
            return res;
        }
    }
}
