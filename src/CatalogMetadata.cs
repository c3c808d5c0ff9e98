/*
 * Holds the catalog details of one model and turns them into two pipe-separated strings: a
 * labelled comment and a shorter display name. Parse fills it from a flat JSON text through
 * Json.Field and Json.Int. Parse never fails on missing fields: each absent string field becomes
 * empty text, and the catalog address falls back to its fixed default. Callers can therefore
 * format the result without null checks.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RalroTra
{
    /// <summary>Данные модели из каталога: название, бренд, категория, высота.</summary>
    internal sealed class CatalogMetadata
    {
        public string Title = "";
        public string Brand = "";
        public string Category = "";
        public string Subcategory = "";
        public string Catalog = "https://catalog.example";
        public string SizeMb = "";
        public string ModelId = "";
        public string NormalsSource = "";
        public double? HeightMm;
        public int Triangles;

        /// <summary>
        /// Only the four descriptive text fields count here, so an object that has only a height, a
        /// triangle count or a model id is still reported as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(Brand) &&
                       string.IsNullOrEmpty(Category) && string.IsNullOrEmpty(Subcategory);
            }
        }

        public static CatalogMetadata Parse(string json)
        {
            CatalogMetadata meta = new CatalogMetadata();
            if (string.IsNullOrEmpty(json)) return meta;
            meta.Title = Json.Field(json, "title") ?? "";
            meta.Brand = Json.Field(json, "brand") ?? "";
            meta.Category = Json.Field(json, "category") ?? "";
            meta.Subcategory = Json.Field(json, "subcategory") ?? "";
            meta.Catalog = Json.Field(json, "catalog") ?? "https://catalog.example";
            meta.SizeMb = Json.Field(json, "sizeMb") ?? "";
            meta.ModelId = Json.Field(json, "modelId") ?? "";
            meta.NormalsSource = Json.Field(json, "normals") ?? "";
            meta.Triangles = Json.Int(json, "triangles");
            string height = Json.Field(json, "heightMm");
            double mm;
            // The height is kept only when it parses as a positive invariant-culture number. For
            // example, "750" sets it, while "0", "-5" or "12,5" leave HeightMm null, and both
            // formatting methods then skip the height part.
            if (!string.IsNullOrEmpty(height) && double.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0d)
                meta.HeightMm = mm;
            return meta;
        }

        public string ToComment()
        {
            List<string> parts = new List<string>();
            if (Title.Length > 0) parts.Add("Название: " + Title);
            if (Brand.Length > 0) parts.Add("Бренд: " + Brand);
            // The catalog part is always added, so ToComment never returns an empty string, even
            // for metadata where IsEmpty is true.
            parts.Add("Каталог: Jalvotia Render (" + Catalog + ")");
            // With both values present the result is "Category / Subcategory" under one label; a
            // subcategory without a category gets its own label instead.
            if (Category.Length > 0)
                parts.Add("Категория: " + Category + (Subcategory.Length > 0 ? " / " + Subcategory : ""));
            else if (Subcategory.Length > 0)
                parts.Add("Подкатегория: " + Subcategory);
            if (HeightMm.HasValue)
                parts.Add("Высота: " + HeightMm.Value.ToString("0", CultureInfo.InvariantCulture) + " мм");
            if (SizeMb.Length > 0) parts.Add("Размер файла: " + SizeMb + " МБ");
            return string.Join(" | ", parts);
        }

        public string ToDisplayName()
        {
            List<string> parts = new List<string>();
            if (Title.Length > 0) parts.Add(Title);
            if (Brand.Length > 0) parts.Add(Brand);
            if (Category.Length > 0)
                parts.Add(Category + (Subcategory.Length > 0 ? " / " + Subcategory : ""));
            else if (Subcategory.Length > 0)
                parts.Add(Subcategory);
            if (HeightMm.HasValue)
                parts.Add(HeightMm.Value.ToString("0", CultureInfo.InvariantCulture) + " мм");
            // The fixed source label always comes last, so the display name is never empty.
            parts.Add("Jalvotia Render (catalog.example)");
            return string.Join(" | ", parts);
        }
    }
}
