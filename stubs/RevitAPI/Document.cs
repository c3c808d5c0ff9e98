/*
 * Заглушка Revit API — не код Autodesk: документ, транзакции, импорт OBJ/SKP/SAT и экспорт
 * картинки вида. Новый документ держит один 3D-вид «{3D}» как активный. Изменения требуют
 * начатой транзакции, откат убирает созданные в ней элементы. Импорт OBJ читает вершины
 * «v x y z» (при ImportUnit.Custom единица файла — CustomScale мм, внутренние единицы — футы)
 * и материалы из MTL рядом с OBJ; SKP и SAT дают экземпляр без геометрии. ExportImage пишет
 * пустой PNG активного вида или каждого вида из списка: рендерер Revit здесь не воспроизводится.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Dictionary<string, Category> _categories = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        private long _nextId = 1;

        /// <summary>Элементы, созданные в открытой транзакции; null — транзакции нет.</summary>
        internal List<Element> Created;

        public Document()
        {
            Application = new ApplicationServices.Application();
            ParameterBindings = new BindingMap(this);
            ActiveView = Add(new View3D { Name = "{3D}" });
        }

        public View ActiveView { get; set; }
        public ApplicationServices.Application Application { get; }
        public BindingMap ParameterBindings { get; }
        internal IEnumerable<Element> Elements { get { return _elements; } }

        public Element GetElement(ElementId id) { return _elements.FirstOrDefault(e => e.Id == id); }

        public void Regenerate() { RequireTransaction(); }

        internal T Add<T>(T element) where T : Element
        {
            element.Id = NewId();
            element.Document = this;
            _elements.Add(element);
            Created?.Add(element);
            return element;
        }

        internal ElementId NewId() { return new ElementId(_nextId++); }

        internal void Remove(Element element) { _elements.Remove(element); }

        internal void RequireTransaction()
        {
            if (Created == null) throw new InvalidOperationException("Документ нельзя изменить вне транзакции.");
        }

        // ---------------- импорт ----------------

        public ElementId Import(string file, OBJImportOptions options, View view)
        {
            ImportInstance instance = NewImport(file);
            double feetPerUnit = (options.Unit == ImportUnit.Custom ? options.CustomScale : 304.8) / 304.8;
            var points = new List<XYZ>();
            foreach (string line in File.ReadLines(file))
            {
                string[] t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 4 && t[0] == "v")
                {
                    points.Add(new XYZ(Number(t[1]) * feetPerUnit, Number(t[2]) * feetPerUnit, Number(t[3]) * feetPerUnit));
                }
                else if (t.Length >= 2 && t[0] == "mtllib")
                {
                    foreach (string mtl in t.Skip(1)) ReadMaterials(Path.Combine(Path.GetDirectoryName(file), mtl), instance);
                }
            }
            if (points.Count > 0)
            {
                instance.Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                instance.Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
            }
            return instance.Id;
        }

        /// <summary>
        /// SKP and SAT imports here create the element with no geometry, so its bounding box is
        /// null; Revit imports the model's geometry.
        /// </summary>
        public ElementId Import(string file, SKPImportOptions options, View view) { return NewImport(file).Id; }

        public ElementId Import(string file, SATImportOptions options, View view) { return NewImport(file).Id; }

        private ImportInstance NewImport(string file)
        {
            RequireTransaction();
            if (!File.Exists(file)) throw new ArgumentException("Файл не найден: " + file);
            string name = Path.GetFileName(file);
            if (!_categories.TryGetValue(name, out Category category))
            {
                category = new Category { Id = NewId(), Name = name };
                _categories[name] = category;
            }
            ElementType type = Add(new ElementType { Name = name, CanBeRenamed = true });
            ImportInstance instance = Add(new ImportInstance { Name = name, Category = category, TypeId = type.Id });
            instance.BuiltIn[BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = new Parameter(instance);
            instance.BuiltIn[BuiltInParameter.ALL_MODEL_MARK] = new Parameter(instance);
            return instance;
        }

        private void ReadMaterials(string path, ImportInstance instance)
        {
            if (!File.Exists(path)) return;
            Material current = null;
            foreach (string line in File.ReadLines(path))
            {
                string[] t = line.Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 2 && t[0] == "newmtl")
                {
                    current = Add(new Material { Name = t[1].Trim() });
                    instance.MaterialIds.Add(current.Id);
                }
                else if (t.Length == 2 && t[0] == "map_Kd" && current != null)
                {
                    current.AppearanceAssetId = NewId();
                }
            }
        }

        private static double Number(string text) { return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }

        // ---------------- экспорт картинки ----------------

        public void ExportImage(ImageExportOptions options)
        {
            if (ActiveView == null) throw new InvalidOperationException("Нет активного вида.");
            // CurrentView — активный вид в «FilePath.png»; SetOfViews — каждый вид списка в «FilePath - имя вида.png».
            IEnumerable<string> paths = options.ExportRange == ExportRange.CurrentView ? new[] { options.FilePath }
                : options.ViewIds.Select(id => options.FilePath + " - " + GetElement(id).Name);
            foreach (string path in paths)
            {
                // Writes a blank white image of PixelSize by PixelSize*9/16 (1920 gives 1920x1080)
                // whatever the view shows; Revit renders the view itself.
                using (var bitmap = new Bitmap(options.PixelSize, options.PixelSize * 9 / 16))
                {
                    using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.White);
                    bitmap.Save(path + ".png", ImageFormat.Png);
                }
            }
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _doc;
        private List<Element> _created;

        public Transaction(Document document, string name) { _doc = document; }

        public void Start()
        {
            if (_doc.Created != null) throw new InvalidOperationException("Транзакция уже открыта.");
            _created = _doc.Created = new List<Element>();
        }

        public void Commit() { End(false); }

        public void RollBack() { End(true); }

        public void Dispose() { if (_created != null) End(true); }

        private void End(bool undo)
        {
            if (_created == null) throw new InvalidOperationException("Транзакция не начата.");
            // Rollback here only removes elements created in the transaction. Parameter values,
            // moves, visibility and category changes made in it remain, whereas Revit undoes every
            // change.
            if (undo) foreach (Element e in _created) _doc.Remove(e);
            _created = null;
            _doc.Created = null;
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            _items = _items.Where(type.IsInstanceOfType);
            return this;
        }

        public ICollection<ElementId> ToElementIds() { return _items.Select(e => e.Id).ToList(); }

        public IEnumerator<Element> GetEnumerator() { return _items.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.RequireTransaction();
            // Only an import instance with geometry moves here; other elements stay where they
            // are, unlike in Revit.
            if (document.GetElement(elementId) is ImportInstance instance && instance.Min != null)
            {
                instance.Min = instance.Min.Add(translation);
                instance.Max = instance.Max.Add(translation);
            }
        }
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit)
        {
            // Only meters are accepted here and any other unit throws, whereas Revit converts to
            // any unit.
            if (unit.TypeId != UnitTypeId.Meters.TypeId) throw new ArgumentException("Единица не поддерживается: " + unit.TypeId);
            return value * 0.3048;
        }
    }
}
