/*
 * Заглушка Revit API — не код Autodesk: элементы документа и их значения. У экземпляра импорта
 * есть габариты (в футах), тип, категория, материалы и текстовые параметры «Комментарии» и
 * «Марка»; общий параметр появляется у элемента, когда его определение привязано к категории
 * элемента. Extensible Storage хранит по одной сущности на схему.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value) { Value = value; }
        public long Value { get; }

        public bool Equals(ElementId other) { return !(other is null) && other.Value == Value; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public override string ToString() { return Value.ToString(); }
        public static bool operator ==(ElementId a, ElementId b) { return a is null ? b is null : a.Equals(b); }
        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public class Element
    {
        internal readonly Dictionary<BuiltInParameter, Parameter> BuiltIn = new Dictionary<BuiltInParameter, Parameter>();
        private readonly Dictionary<Guid, Parameter> _shared = new Dictionary<Guid, Parameter>();
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        internal ElementId TypeId = ElementId.InvalidElementId;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public Category Category { get; internal set; }
        /// <summary>
        /// Setting this needs no transaction here, while Revit throws outside one.
        /// </summary>
        public bool Pinned { get; set; }
        public virtual string Name { get; set; }

        public virtual BoundingBoxXYZ get_BoundingBox(View view) { return null; }

        public ElementId GetTypeId() { return TypeId; }

        public Parameter get_Parameter(BuiltInParameter parameter)
        {
            return BuiltIn.TryGetValue(parameter, out Parameter p) ? p : null;
        }

        public Parameter get_Parameter(Guid guid)
        {
            if (!Document.ParameterBindings.Binds(guid, Category)) return null;
            if (!_shared.TryGetValue(guid, out Parameter p)) _shared[guid] = p = new Parameter(this);
            return p;
        }

        public Parameter get_Parameter(Definition definition)
        {
            return definition is ExternalDefinition external ? get_Parameter(external.GUID) : null;
        }

        public Entity GetEntity(Schema schema)
        {
            return _entities.TryGetValue(schema.GUID, out Entity entity) ? entity : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            Document.RequireTransaction();
            _entities[entity.Schema.GUID] = entity;
        }
    }

    public class ElementType : Element
    {
        public bool CanBeRenamed { get; internal set; }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Document != null)
                {
                    Document.RequireTransaction();
                    if (!CanBeRenamed) throw new InvalidOperationException("Тип нельзя переименовать.");
                }
                base.Name = value;
            }
        }
    }

    public class ImportInstance : Element
    {
        internal XYZ Min, Max;
        internal readonly List<ElementId> MaterialIds = new List<ElementId>();
        private FamilyElementVisibility _visibility = new FamilyElementVisibility(FamilyElementVisibilityType.Model);

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            return Min == null ? null : new BoundingBoxXYZ { Min = Min, Max = Max };
        }

        /// <summary>
        /// returnPaintMaterials is ignored here and the list holds only the MTL materials read at
        /// import; Revit adds painted materials when it is true.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) { return MaterialIds.ToList(); }

        public FamilyElementVisibility GetVisibility() { return _visibility; }

        public void SetVisibility(FamilyElementVisibility visibility)
        {
            Document.RequireTransaction();
            _visibility = visibility;
        }
    }

    public class Material : Element
    {
        /// <summary>
        /// The id set for a map_Kd material names no element in this stub, so GetElement gives null
        /// for it; in Revit it leads to an appearance asset element.
        /// </summary>
        public ElementId AppearanceAssetId { get; internal set; } = ElementId.InvalidElementId;
    }

    public enum ViewType { Undefined, ThreeD }

    public enum DisplayStyle { Wireframe, HLR, Shading }

    public class View : Element
    {
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();

        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; internal set; }
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;

        public bool GetCategoryHidden(ElementId categoryId) { return _hiddenCategories.Contains(categoryId); }

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document.RequireTransaction();
            if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId);
        }

        /// <summary>
        /// Does nothing beyond the transaction check; Revit unhides the elements.
        /// </summary>
        public void UnhideElements(ICollection<ElementId> elementIds) { Document.RequireTransaction(); }
    }

    public class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; internal set; }
    }

    public class ViewPlan : View { }

    public class Category
    {
        public ElementId Id { get; internal set; }
        public string Name { get; internal set; }
        public bool AllowsBoundParameters { get; set; } = true;
    }

    public enum BuiltInParameter { ALL_MODEL_INSTANCE_COMMENTS, ALL_MODEL_MARK }

    public enum StorageType { None, String }

    public class Parameter
    {
        private readonly Element _owner;
        private string _value;

        internal Parameter(Element owner) { _owner = owner; }

        /// <summary>
        /// Always false and always String here; in Revit both depend on the parameter.
        /// </summary>
        public bool IsReadOnly { get { return false; } }
        public StorageType StorageType { get { return StorageType.String; } }

        public bool Set(string value)
        {
            _owner.Document.RequireTransaction();
            _value = value;
            return true;
        }

        public string AsString() { return _value; }
    }

    // ---------------- геометрия и единицы ----------------

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public static XYZ operator *(XYZ point, double k) { return new XYZ(point.X * k, point.Y * k, point.Z * k); }
        internal XYZ Add(XYZ other) { return new XYZ(X + other.X, Y + other.Y, Z + other.Z); }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("meters");
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("text");
        }
    }

    // ---------------- параметры импорта и видимость ----------------

    public enum ImportUnit { Default, Custom }

    public enum ImportPlacement { Origin }

    public class OBJImportOptions
    {
        public ImportUnit Unit { get; set; }
        public double CustomScale { get; set; } = 1.0;
        public ImportPlacement Placement { get; set; }
    }

    public class SKPImportOptions
    {
        public ImportPlacement Placement { get; set; }
    }

    public class SATImportOptions { }

    public enum FamilyElementVisibilityType { Model }

    public class FamilyElementVisibility
    {
        public FamilyElementVisibility(FamilyElementVisibilityType type) { }
        public bool IsShownInPlanRCPCut { get; set; }
        public bool IsShownInFrontBack { get; set; }
        public bool IsShownInLeftRight { get; set; }
        public bool IsShownInTopBottom { get; set; }
        public bool IsShownOnlyWhenCut { get; set; }
    }

    // ---------------- экспорт картинки ----------------

    public enum ZoomFitType { FitToPage }
    public enum ImageFileType { PNG }
    public enum ImageResolution { DPI_72 }
    public enum ExportRange { CurrentView, SetOfViews }
    public enum FitDirectionType { Horizontal }

    public class ImageExportOptions
    {
        public ZoomFitType ZoomType { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ExportRange ExportRange { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }
        internal IList<ElementId> ViewIds = new List<ElementId>();
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { ViewIds = viewsAndSheets; }
    }
}
