/*
 * Imports one OBJ, SKP or SAT file into the open document and describes the outcome in an
 * ImportReport. Import picks a 3D view and measures an OBJ file's extents. It then calls
 * ImportOnce, which runs the import, size check, material count, drop to level zero, catalogue
 * metadata and visibility fixes inside one transaction. An OBJ first attempt whose size misses the
 * file's extents is rolled back and repeated once, with a scale corrected from the measured ratio.
 * A scale that passes the check is saved in the settings. Failures return the report with a
 * Message rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalroTra;

/// <summary>Результат импорта модели для ответа в страницу.</summary>
public class ImportReport
{
    /// <summary>
    /// Ok is set only by a committed attempt. The two material counts are filled by CountMaterials
    /// and read by BuildSuccessMessage.
    /// </summary>
    public bool Ok;
    public int Materials;
    public int MaterialsWithAppearance;
    public int TexturesExpected;

    /// <summary>Применённый CustomScale, 0 — стандартный путь Revit.</summary>
    public double ScaleUsed;

    /// <summary>True, если пришлось повторить импорт с уточнённым масштабом.</summary>
    public bool ScaleCorrected;

    public string Message = "";

    /// <summary>Id созданного ImportInstance (для диагностики).</summary>
    public long ImportedId = -1;

    /// <summary>
    /// The extension in upper case without the dot, so "chair.obj" gives "OBJ". It is used only in
    /// log and message text.
    /// </summary>
    public string Format = "";

    /// <summary>Имя 3D-вида, в котором выполнен импорт.</summary>
    public string ViewName = "";
}

/// <summary>
/// Импорт одиночной модели (OBJ/SKP/SAT) в открытый документ Revit.
/// После импорта низ модели опускается на отметку 0, а модель делается видимой на видах.
/// </summary>
public static class RevitModelImporter
{
    /// <summary>Масштаб по умолчанию: JalvotiaRender при экспорте даёт модель в метрах,
    /// а Revit по умолчанию импортирует в футах — без масштаба модель становится в 1000 раз больше.</summary>
    public const double DefaultObjScale = 1000.0;

    /// <summary>Допустимое отличие габаритов модели от ожидаемых после импорта.</summary>
    private const double SizeTolerance = 0.02;

    /// <param name="path">Полный путь к файлу модели.</param>
    /// <param name="metaJson">JSON метаданных предмета из каталога — панели во вкладке JalvotiaRender.</param>
    public static ImportReport Import(Document doc, string path, string? metaJson = null)
    {
        // Format is filled before validation, so even a not-found report names the file type. A
        // null path gives an empty Format.
        var report = new ImportReport
        {
            Format = Path.GetExtension(path ?? "").TrimStart('.').ToUpperInvariant()
        };

        // A null document, an empty path or a missing file ends here with Ok false and the
        // document untouched.
        if (doc == null || string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            report.Message = "Файл модели не найден.";
            Log.Warn("Import", report.Message + " (" + path + ")");
            return report;
        }

        var stopwatch = Stopwatch.StartNew();
        // The lower-case extension drives every branch, so ".OBJ" and ".obj" are handled alike.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        Log.Info("Import", "импорт " + report.Format + ": " + path + " (" + new FileInfo(path).Length + " байт)");

        // ResolveView writes its own failure message into the report, so a null view only needs to
        // be returned.
        var view = ResolveView(doc, report);
        if (view == null) return report;

        // Габариты как они есть в файле — эталон для проверки итогового размера.
        ModelSize? expected = ext == ".obj" ? ObjModel.Measure(path) : null;
        // Only OBJ files are measured. For SKP, SAT or an OBJ that could not be measured, expected
        // stays null and ImportOnce skips the size check.
        if (expected.HasValue)
        {
            Log.Info("Import", "габариты OBJ по файлу: " + expected.Value + " (единицы файла, считаем метрами)");
        }
        else if (ext == ".obj")
        {
            Log.Warn("Import", "не удалось измерить OBJ — масштаб будет принят как есть");
        }

        // Material ids are captured once, before any attempt. A rejected first attempt is rolled
        // back, so the same set still separates the second attempt's new materials.
        var materialsBefore = new HashSet<ElementId>(
            new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElementIds());
        Log.Debug("Import", "материалов до импорта: " + materialsBefore.Count);

        // Parsed once and handed to both attempts; ModelMetadata.Apply receives it inside the
        // transaction.
        var meta = CatalogMetadata.Parse(metaJson);
        if (!meta.IsEmpty) Log.Info("Import", "получены данные каталога: " + meta.ToComment());

        // Масштаб: запомненный в настройках (HKCU) или 1000 по умолчанию.
        double scale = DefaultObjScale;
        // Only OBJ reads the remembered scale. SKP and SAT keep 1000, which CallImport ignores for
        // them but which still ends up in ScaleUsed.
        if (ext == ".obj")
        {
            var remembered = PluginSettings.GetObjImportScale();
            if (remembered.HasValue)
            {
                scale = remembered.Value;
                Log.Info("Import", "масштаб импорта из настроек: " + Format(scale));
            }
            else
            {
                Log.Info("Import", "масштаб импорта по умолчанию: " + Format(scale));
            }
        }

        // The first attempt may not keep a model of the wrong size. With allowMismatch false,
        // ImportOnce rolls it back and returns SizeMismatch along with the measured ActualMax.
        var first = ImportOnce(doc, path, ext, view, scale, expected, materialsBefore, report, allowMismatch: false, meta: meta);
        report.ScaleUsed = scale;

        if (first.Ok)
        {
            // A scale is remembered only after it was checked against measured extents, so an
            // unmeasured import never overwrites the saved value.
            if (ext == ".obj" && expected.HasValue) PluginSettings.SetObjImportScale(scale);
            report.Message = BuildSuccessMessage(report, view);
            Log.Info("Import", "готово за " + stopwatch.ElapsedMilliseconds + " мс: " + report.Message);
            return report;
        }

        // Масштаб не подошёл — вторая попытка с уточнённым CustomScale прямо по замеру.
        if (first.SizeMismatch && expected.HasValue && first.ActualMax > 0)
        {
            // Worked example: the file's Max is 2.0 m and the first import at scale 1000 measures
            // 2000 m. The factor is then 0.001, and the retry uses CustomScale 1.
            double factor = expected.Value.Max / first.ActualMax;
            double corrected = scale * factor;
            report.ScaleCorrected = true;
            Log.Warn("Import", "масштаб не сошёлся: ожидали " + Format(expected.Value.Max)
                               + " м, получили " + Format(first.ActualMax)
                               + " м (коэффициент " + Format(factor) + "), повтор с CustomScale=" + Format(corrected));

            // The second attempt tolerates a mismatch, so the model stays in the document either
            // way. Only its SizeMismatch flag decides whether the corrected scale is saved.
            var second = ImportOnce(doc, path, ext, view, corrected, expected, materialsBefore, report, allowMismatch: true, meta: meta);
            report.ScaleUsed = corrected;
            if (second.Ok)
            {
                if (second.SizeMismatch)
                {
                    // Габариты не сошлись и при уточнённом масштабе: модель в сцене,
                    // масштаб не запоминаем и честно предупреждаем.
                    Log.Error("Import", "масштаб уточнён не точно: ожидали " + Format(expected.Value.Max)
                                        + " м, получили " + Format(second.ActualMax)
                                        + " м. Модель импортирована, проверьте размер и при необходимости"
                                        + " задайте ObjImportScale вручную в HKCU\\Software\\RalroTra");
                    report.Message = BuildSuccessMessage(report, view) + " Внимание: масштаб уточнён приблизительно.";
                }
                else
                {
                    PluginSettings.SetObjImportScale(corrected);
                    report.Message = BuildSuccessMessage(report, view);
                    Log.Info("Import", "готово (с уточнением масштаба) за " + stopwatch.ElapsedMilliseconds + " мс: " + report.Message);
                }
                return report;
            }
            // A failed retry leaves nothing from either attempt in the document, because both
            // transactions were rolled back.
            report.Message = second.Error;
            Log.Error("Import", "повторный импорт не удался: " + second.Error);
            return report;
        }

        // Reached when the first attempt failed for a reason other than a size mismatch that can
        // be corrected, such as an exception, no instance created, or no measurements to compare.
        report.Message = string.IsNullOrEmpty(first.Error) ? "Импорт не выполнен." : first.Error;
        Log.Error("Import", report.Message);
        return report;
    }

    /// <summary>Активный 3D-вид; если активен не 3D-вид — подбираем первый 3D-вид документа.</summary>
    private static View3D? ResolveView(Document doc, ImportReport report)
    {
        // The active view wins even if it is a perspective. The fallback skips templates and
        // perspective views and takes the first 3D view in collector order.
        var active = doc.ActiveView as View3D;
        if (active != null) return active;

        var fallback = new FilteredElementCollector(doc)
            .OfClass(typeof(View3D))
            .Cast<View3D>()
            .FirstOrDefault(v => !v.IsTemplate && !v.IsPerspective);
        if (fallback == null)
        {
            report.Message = "Нет 3D-вида для импорта. Откройте 3D-вид и повторите.";
            Log.Warn("Import", report.Message);
            return null;
        }

        Log.Info("Import", "активный вид не 3D — импорт пойдёт в «" + fallback.Name + "»");
        return fallback;
    }

    /// <summary>Одна попытка: транзакция, импорт, подсчёт, измерение, zero-doc. Откат при провале.</summary>
    private static AttemptResult ImportOnce(
        Document doc, string path, string ext, View3D view,
        double scale, ModelSize? expected, HashSet<ElementId> materialsBefore,
        ImportReport report, bool allowMismatch, CatalogMetadata meta)
    {
        var result = new AttemptResult();

        // Each attempt owns its own transaction, so a rollback removes the import instance and
        // everything it added before any retry.
        using var tx = new Transaction(doc, "Jalvotia Render: импорт модели");
        tx.Start();
        try
        {
            var importedId = CallImport(doc, path, ext, view, scale);
            // CallImport returns null for an unsupported extension, which lands here as the same
            // no-instance error.
            if (importedId == null || importedId == ElementId.InvalidElementId)
            {
                result.Error = "Revit не создал ImportInstance.";
                Log.Error("Import", result.Error);
                tx.RollBack();
                return result;
            }

            Log.Info("Import", "ImportInstance создан, Id=" + IdValue(importedId));

            // Measured before DropToZero moves the model. Only the box size is used, and a
            // vertical move does not change it.
            var actual = MeasureMeters(doc, importedId);
            if (actual.HasValue)
            {
                result.ActualMax = actual.Value.Max;
                Log.Info("Import", "габариты модели: " + actual.Value + " м (Ш x В x Г)");
            }

            // Both sizes must be present. The relative error compares their Max values: with 2.0 m
            // expected, 2.03 m gives 0.015 and passes, while 2.05 m gives 0.025 and exceeds the
            // 0.02 tolerance.
            if (expected.HasValue && actual.HasValue && expected.Value.Max > 0)
            {
                double diff = Math.Abs(actual.Value.Max - expected.Value.Max) / expected.Value.Max;
                if (diff > SizeTolerance)
                {
                    result.SizeMismatch = true;
                    if (!allowMismatch)
                    {
                        Log.Warn("Import", "пробный импорт откатывается: масштаб неверный");
                        tx.RollBack();
                        return result;
                    }
                    Log.Warn("Import", "масштаб остался неточным, но модель импортируется");
                }
            }

            // These steps run only once the size is accepted, so a rolled-back trial never adds to
            // the report's material counts.
            report.ImportedId = IdValue(importedId);
            report.ViewName = view.Name;
            CountMaterials(doc, importedId, report, materialsBefore);
            // Nothing is committed until every step has run. DropToZero, the visibility steps and
            // the edge hint catch their own errors, so a failure in one of them does not undo the
            // import.
            DropToZero(doc, importedId);
            ModelMetadata.Apply(doc, importedId, meta);
            MakeVisibleInViews(doc, importedId);
            UnhideInActiveView(doc, importedId);
            HintAboutEdges(view);
            tx.Commit();

            result.Ok = true;
            report.Ok = true;
            return result;
        }
        catch (Exception ex)
        {
            Log.Error("Import", "транзакция импорта не выполнена", ex);
            // The rollback is guarded so that a second failure there does not replace the original
            // error in the result.
            try { tx.RollBack(); } catch { }
            result.Error = "Ошибка импорта: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// Импорт через опции API.
    /// CustomScale — только под OBJ; SKP/SAT сохраняют единицы из файла.
    /// </summary>
    private static ElementId? CallImport(Document doc, string path, string ext, View3D view, double scale)
    {
        // Only the OBJ path uses the scale argument. Origin placement puts the file origin at the
        // project origin, and DropToZero later fixes the height.
        if (ext == ".obj")
        {
            // Масштаб для OBJ задаётся явно через Custom — именно он даёт правильный размер.
            var options = new OBJImportOptions
            {
                Unit = ImportUnit.Custom,
                CustomScale = scale,
                Placement = ImportPlacement.Origin
            };
            Log.Debug("Import", "OBJImportOptions: Unit=Custom, CustomScale=" + Format(scale) + ", Placement=Origin");
            return doc.Import(path, options, view);
        }

        if (ext == ".skp")
        {
            var options = new SKPImportOptions { Placement = ImportPlacement.Origin };
            Log.Debug("Import", "SKPImportOptions: единицы из файла, Placement=Origin");
            return doc.Import(path, options, view);
        }

        if (ext == ".sat")
        {
            // SAT gets default options, so its placement is whatever those options hold.
            var options = new SATImportOptions();
            return doc.Import(path, options, view);
        }

        // Any other extension gets no import and a null id.
        return null;
    }

    private static string BuildSuccessMessage(ImportReport report, View3D view)
    {
        // The placeholders are the view name, the format, the two material counts and an optional
        // note that the scale was corrected.
        string message = "Импортировано в 3D-вид «{0}» ({1}): материалов {2}, из них со внешним видом {3}{4}.";
        return string.Format(message, view.Name, report.Format,
            report.Materials, report.MaterialsWithAppearance,
            report.ScaleCorrected ? ", масштаб уточнён автоматически" : "");
    }

    // ------------------------------------------------------------------ измерения и материалы

    /// <summary>Габариты модели после импорта в метрах: ось Z — высота.</summary>
    private static ModelSize? MeasureMeters(Document doc, ElementId importedId)
    {
        try
        {
            // The bounding box is in Revit's internal feet and is converted to metres. Y becomes
            // Depth and Z becomes Height, so the result compares directly with the file's extents.
            var element = doc.GetElement(importedId);
            if (element == null) return null;
            var box = element.get_BoundingBox(null);
            if (box == null) return null;
            return new ModelSize
            {
                Width = UnitUtils.ConvertFromInternalUnits(box.Max.X - box.Min.X, UnitTypeId.Meters),
                Height = UnitUtils.ConvertFromInternalUnits(box.Max.Z - box.Min.Z, UnitTypeId.Meters),
                Depth = UnitUtils.ConvertFromInternalUnits(box.Max.Y - box.Min.Y, UnitTypeId.Meters)
            };
        }
        catch (Exception ex)
        {
            // A failure yields null, and this attempt then skips the size check.
            Log.Warn("Import", "не удалось измерить импортированную модель: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Сколько новых материалов добавил импорт и сколько из них со внешним видом.
    /// Новые материалы ищем как разницу набора до и после — так не путаемся с материалами проекта.
    /// </summary>
    private static void CountMaterials(Document doc, ElementId importedId, ImportReport report, HashSet<ElementId> before)
    {
        try
        {
            // Every material missing from the pre-import set counts as new, whether or not the
            // model itself uses it.
            foreach (var id in new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElementIds())
            {
                if (before.Contains(id)) continue;
                report.Materials++;
                if (doc.GetElement(id) is Material m && m.AppearanceAssetId != ElementId.InvalidElementId)
                    report.MaterialsWithAppearance++;
            }

            // Материалы самой группы модели — на случай, если часть уже была в проекте.
            if (doc.GetElement(importedId) is ImportInstance import)
            {
                // Math.Max raises the total to the instance's own material count. With 3 new
                // materials but 5 on the model, Materials becomes 5, while MaterialsWithAppearance
                // still reflects only the 3 new ones.
                var groupMaterials = import.GetMaterialIds(false);
                if (groupMaterials != null && groupMaterials.Count > 0)
                    report.Materials = Math.Max(report.Materials, groupMaterials.Count);
            }

            Log.Info("Import", "материалов: " + report.Materials + ", со внешним видом: " + report.MaterialsWithAppearance);
        }
        catch (Exception ex)
        {
            // A counting failure is only logged and leaves partial counts in the report.
            Log.Warn("Import", "подсчёт материалов не удался: " + ex.Message);
        }
    }

    /// <summary>
    /// Видимость импортированной геометрии по видам настраивается отдельно.
    /// Разрешаем её на планах, разрезах и фасадах.
    /// </summary>
    private static void MakeVisibleInViews(Document doc, ElementId importedId)
    {
        try
        {
            if (doc.GetElement(importedId) is not ImportInstance import) return;
            // When no visibility is stored, the code starts from a model-type
            // FamilyElementVisibility, so the flags set below fully define the result.
            var visibility = import.GetVisibility() ?? new FamilyElementVisibility(FamilyElementVisibilityType.Model);
            bool changed = false;
            if (!visibility.IsShownInPlanRCPCut) { visibility.IsShownInPlanRCPCut = true; changed = true; }
            if (!visibility.IsShownInFrontBack) { visibility.IsShownInFrontBack = true; changed = true; }
            if (!visibility.IsShownInLeftRight) { visibility.IsShownInLeftRight = true; changed = true; }
            if (!visibility.IsShownInTopBottom) { visibility.IsShownInTopBottom = true; changed = true; }
            if (visibility.IsShownOnlyWhenCut) { visibility.IsShownOnlyWhenCut = false; changed = true; }
            // SetVisibility is called only when at least one flag actually changed.
            if (changed)
            {
                import.SetVisibility(visibility);
                Log.Info("Import", "модель разрешена на планах, разрезах и фасадах");
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Import", "видимость модели на видах не настроена: " + ex.Message);
        }
    }

    private static void UnhideInActiveView(Document doc, ElementId importedId)
    {
        try
        {
            // Acts on the document's active view, which differs from the import view when
            // ResolveView had to fall back.
            var view = doc.ActiveView;
            if (view == null || view is View3D) return;   // 3D-вид показывает всё

            var element = doc.GetElement(importedId);
            var category = element?.Category;
            // A hidden category is switched on first, because unhiding the element alone leaves it
            // invisible while its whole category is hidden in the view.
            if (category != null && view.GetCategoryHidden(category.Id))
            {
                view.SetCategoryHidden(category.Id, false);
                Log.Info("Import", "категория «" + category.Name + "» включена в текущем виде");
            }

            view.UnhideElements(new List<ElementId> { importedId });
            Log.Debug("Import", "элемент показан в текущем виде «" + view.Name + "»");

            if (view is ViewPlan)
                Log.Info("Import", "если модели не видно на плане — проверьте «Область действия» (View Range) и «Видимость/Графику» для импортированных категорий");
        }
        catch (Exception ex)
        {
            // Failures go only to the debug log, and the import still commits.
            Log.Debug("Import", "показ в текущем виде не выполнен: " + ex.Message);
        }
    }

    /// <summary>
    /// Рёбра триангуляции (белая «сетка» поверх модели) — не свойство импорта, а стиль отображения вида.
    /// Стиль НЕ меняем сами: тихое изменение настроек вида хуже, чем инструкция — сообщаем пользователю.
    /// В стиле «Затенение» / «Реалистично» эти рёбра не отображаются.
    /// </summary>
    private static void HintAboutEdges(View? view)
    {
        try
        {
            if (view == null) return;
            // Only wireframe and hidden-line styles trigger the note; the view's style is never
            // changed.
            if (view.DisplayStyle == DisplayStyle.Wireframe || view.DisplayStyle == DisplayStyle.HLR)
            {
                Log.Info("Import", "вид в стиле «" + view.DisplayStyle + "»: видны рёбра триангуляции; скрыть их можно стилем «Затенение» (стиль вида не меняем)");
            }
        }
        catch
        {
            // советчик, роняться из-за него нельзя
        }
    }

    /// <summary>
    /// Сдвигает импортированную модель по вертикали, чтобы низ (пол) оказался на отметке 0.
    /// Только сдвиг вдоль оси Z — форма не меняется.
    /// </summary>
    private static void DropToZero(Document doc, ElementId importedId)
    {
        try
        {
            var element = doc.GetElement(importedId);
            if (element == null) return;
            if (element.Pinned) element.Pinned = false; // закреплённый элемент двигать нельзя

            var box = element.get_BoundingBox(null);
            if (box == null)
            {
                Log.Warn("Import", "нет габаритов модели — сдвиг на 0 не выполнен");
                return;
            }

            // Min.Z is in internal feet, so moving by -Min.Z puts the bottom at zero. A bottom at
            // -0.5 ft moves up 0.5 ft.
            double lift = box.Min.Z;
            // Offsets below 1e-4 ft count as already at zero, and the move is skipped.
            if (Math.Abs(lift) < 1e-4) return; // уже на 0

            ElementTransformUtils.MoveElement(doc, importedId, XYZ.BasisZ * (-lift));
            Log.Info("Import", "низ модели опущен на 0: сдвиг " + Math.Round(lift, 3) + " футов");
        }
        catch (Exception ex)
        {
            Log.Warn("Import", "не удалось опустить модель на 0: " + ex.Message);
        }
    }

    private static long IdValue(ElementId id) => id.Value;

    /// <summary>
    /// Shows up to five decimals in the invariant culture: 1000 prints as "1000" and 0.0003048 as
    /// "0.0003".
    /// </summary>
    private static string Format(double value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Holds the outcome of one attempt, kept apart from the shared ImportReport. Import reads
    /// Error when an attempt fails.
    /// </summary>
    private sealed class AttemptResult
    {
        public bool Ok;
        public bool SizeMismatch;
        public double ActualMax;
        public string Error = "";
    }
}
