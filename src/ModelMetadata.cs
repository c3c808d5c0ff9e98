/*
 * Writes catalog details for an imported element into several independent places and reads them
 * back from extensible storage. Apply first tries shared text parameters when the element's
 * category accepts bindings, creating the shared-parameter file, group, definitions and instance
 * bindings as needed. Only if none of those get written does it rename the import type. It then
 * sets Comments and Mark and stores an entity under a fixed schema. Each step catches its own
 * failures, so one refusal never stops the next. Every write changes the document, so the caller
 * must already have a transaction open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RalroTra
{
    /// <summary>
    /// Данные каталога, которые остаются в модели после импорта.
    ///
    /// Слои, от наиболее до наименее заметного:
    ///   1. общие параметры — попадают в спецификации, фильтры и теги;
    ///   2. имя типа импорта — видно в диспетчере проекта и свойствах;
    ///   3. комментарии и Extensible Storage — всегда доступны плагину.
    ///
    /// Шаблоны (.rte) часто запрещают привязку параметров к импорту,
    /// поэтому каждый слой записывается отдельно и молча пропускается, если
    /// невозможен. Если у пользователя не задан файл общих параметров, плагин
    /// создаёт свой shared-parameters.txt в папке журнала.
    /// </summary>
    internal static class ModelMetadata
    {
        /// <summary>
        /// Read and TrySetEntity find the schema by this identifier. Entities stored under another
        /// identifier are invisible to Read.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("5D9E2B71-6C4A-4F08-9A3D-7E1B2C4D6F80");
        private const string SchemaName = "WelteViaModelInfo2";
        /// <summary>
        /// Name of the group in the shared-parameter file that holds every definition in Fields.
        /// </summary>
        private const string SharedGroupName = "WelteVia";

        /// <summary>
        /// Each entry links a ValueOf key to a parameter name and a fixed GUID. Because the GUIDs
        /// are fixed, every document binds the same definitions and get_Parameter(Guid) can find
        /// them. The array order is also the write order.
        /// </summary>
        private static readonly SharedField[] Fields =
        {
            new SharedField("title", "WelteVia: Название", "B1A1C3D2-0001-4E1A-9F01-000000000001"),
            new SharedField("brand", "WelteVia: Бренд", "B1A1C3D2-0002-4E1A-9F01-000000000002"),
            new SharedField("catalog", "WelteVia: Каталог", "B1A1C3D2-0003-4E1A-9F01-000000000003"),
            new SharedField("category", "WelteVia: Категория", "B1A1C3D2-0004-4E1A-9F01-000000000004"),
            new SharedField("subcategory", "WelteVia: Подкатегория", "B1A1C3D2-0005-4E1A-9F01-000000000005"),
            new SharedField("height", "WelteVia: Высота, мм", "B1A1C3D2-0006-4E1A-9F01-000000000006"),
        };

        private sealed class SharedField
        {
            public readonly string Key;
            public readonly string Name;
            public readonly Guid Guid;
            public SharedField(string key, string name, string guid)
            {
                Key = key;
                Name = name;
                // Each string must parse as a GUID. A malformed one throws while the static fields
                // initialize, and then every member of ModelMetadata fails.
                Guid = new Guid(guid);
            }
        }

        /// <summary>Записывает метаданные во все доступные слои.</summary>
        public static void Apply(Document doc, ElementId elementId, CatalogMetadata meta)
        {
            // A null document, null metadata or empty metadata ends the call before anything is
            // written.
            if (doc == null || meta == null || meta.IsEmpty) return;

            Element element = null;
            try
            {
                // Any exception from the lookup is treated like a missing element, and Apply
                // returns.
                element = doc.GetElement(elementId);
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "элемент для данных каталога не найден: " + ex.Message);
            }
            if (element == null) return;

            var writtenTo = new List<string>();

            // 1. Общие параметры — то, что нужно спецификациям.
            Category category = null;
            // Category and AllowsBoundParameters are read inside guards. Any failure leaves
            // bindable false, which only skips the shared-parameter step.
            try { category = element.Category; } catch { }
            bool bindable = false;
            try { bindable = category != null && category.AllowsBoundParameters; } catch { }
            Log.Info("Import", "категория элемента: " + (category != null ? "«" + category.Name + "»" : "нет")
                + ", общие параметры: " + (bindable ? "разрешены" : "запрещены"));

            // Only categories that accept bound parameters try shared parameters. The others go
            // straight to the import-type rename.
            if (bindable && TryWriteSharedParameters(doc, elementId, category, meta))
                writtenTo.Add("общие параметры");

            // После записи параметров элемент получаем заново.
            try { element = doc.GetElement(elementId); } catch { }

            // 2. Имя типа импорта — только если общие параметры не записаны.
            if (!writtenTo.Contains("общие параметры") && TryRenameImportType(doc, elementId, meta))
                writtenTo.Add("имя типа импорта");

            // 3. Комментарии элемента — видны в свойствах даже без параметров.
            if (TrySetText(element, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, meta.ToComment()))
                writtenTo.Add("Комментарии");

            // 4. Марка.
            if (TrySetText(element, BuiltInParameter.ALL_MODEL_MARK, meta.Title))
                writtenTo.Add("Марка");

            // 5. Extensible Storage — читает сам плагин, параметры у пользователя не отнимает.
            if (TrySetEntity(element, meta)) writtenTo.Add("Extensible Storage");

            // writtenTo is a list of labels, one per step that reported success.
            Log.Info("Import", "куда записано: " +
                (writtenTo.Count > 0 ? string.Join(", ", writtenTo) : "некуда (нет подходящих параметров)"));
        }

        /// <summary>Читает данные каталога с элемента (для замены и повторного импорта).</summary>
        public static CatalogMetadata Read(Element element)
        {
            // Returns null when the schema is not known, the element is null, the element has no
            // valid entity, or any read fails. ImportedAt is stored but not read back here.
            try
            {
                // Lookup finds nothing until the schema has been created or loaded, and in that
                // case no element can carry the entity.
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null || element == null) return null;

                // The field names must match those given in CreateSchema. A mismatched name throws
                // and ends in the catch below.
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;

                return new CatalogMetadata
                {
                    Title = entity.Get<string>("Title"),
                    Brand = entity.Get<string>("Brand"),
                    Catalog = entity.Get<string>("Catalog"),
                    Category = entity.Get<string>("Category"),
                    Subcategory = entity.Get<string>("Subcategory"),
                    HeightMm = ParseDouble(entity.Get<string>("HeightMm")),
                    SizeMb = entity.Get<string>("SizeMb"),
                    ModelId = entity.Get<string>("ModelId"),
                    Triangles = entity.Get<int>("Triangles"),
                };
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "данные каталога не прочитаны: " + ex.Message);
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Имя типа импорта
        // ------------------------------------------------------------------

        private static bool TryRenameImportType(Document doc, ElementId elementId, CatalogMetadata meta)
        {
            // Returns true even when the type already has the display name, so Apply still records
            // this step. It returns false for an empty display name, a missing or non-ElementType
            // type, a type that cannot be renamed, or any exception from the name setter.
            try
            {
                string displayName = meta.ToDisplayName();
                if (string.IsNullOrEmpty(displayName)) return false;

                Element element = doc.GetElement(elementId);
                if (element == null) return false;

                ElementId typeId = element.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                {
                    Log.Debug("Import", "у импорта нет типа — переименование не выполнено");
                    return false;
                }

                var type = doc.GetElement(typeId) as ElementType;
                if (type == null) return false;

                if (!type.CanBeRenamed)
                {
                    Log.Warn("Import", "тип импорта нельзя переименовать — данные останутся только в Extensible Storage");
                    return false;
                }

                // Skips the assignment when the name already matches, so a repeated import with
                // the same metadata changes nothing.
                if (type.Name != displayName)
                {
                    type.Name = displayName;
                    Log.Info("Import", "тип импорта переименован: " + displayName);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "тип импорта не переименован: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Общие параметры
        // ------------------------------------------------------------------

        private static bool TryWriteSharedParameters(Document doc, ElementId elementId, Category category, CatalogMetadata meta)
        {
            // Returns true when at least one field of Fields was written. Definitions are found or
            // created in the shared file and bound as instance parameters to the element's
            // category. The document is regenerated only when a new binding was inserted, and then
            // the element is fetched again and each writable text parameter is set.
            try
            {
                Autodesk.Revit.ApplicationServices.Application app = doc.Application;
                DefinitionFile file = OpenSharedFile(app);
                if (file == null)
                {
                    Log.Warn("Import", "файл общих параметров недоступен — свойства не записаны");
                    return false;
                }
                DefinitionGroup group = GetOrCreateGroup(file);
                if (group == null) return false;

                // One category set, holding only the element's category, is shared by every
                // binding, so the parameters appear on all instances of that category in the
                // document.
                CategorySet bindingCategory = app.Create.NewCategorySet();
                bindingCategory.Insert(category);
                InstanceBinding binding = app.Create.NewInstanceBinding(bindingCategory);

                // Определения и привязки ДОЛЖНЫ быть созданы до чтения значений:
                // Parameter.IsReadOnly у свежепривязанного параметра выставляется
                // только после Document.Regenerate.
                var bound = new List<KeyValuePair<SharedField, Definition>>();
                // When all six definitions were already bound, TryBind returns false for each one
                // and no regeneration takes place.
                bool anyNew = false;
                foreach (SharedField f in Fields)
                {
                    Definition definition = GetOrCreateDefinition(group, f);
                    // A definition that could not be created skips only its own field; the others
                    // continue.
                    if (definition == null) continue;
                    bound.Add(new KeyValuePair<SharedField, Definition>(f, definition));
                    if (TryBind(doc, definition, binding)) anyNew = true;
                }
                if (anyNew)
                {
                    // Без перегенерации свойства элемента не инициализируются.
                    try { doc.Regenerate(); }
                    catch (Exception ex) { Log.Warn("Import", "перегенерация после привязки параметров: " + ex.Message); }
                }

                // The element is fetched again after binding and regeneration, so the parameter
                // lookups see the new bindings.
                Element element = doc.GetElement(elementId);
                if (element == null) return false;

                int written = 0;
                foreach (KeyValuePair<SharedField, Definition> item in bound)
                {
                    // The GUID lookup comes first. The lookup by Definition catches an existing
                    // same-named definition whose GUID differs from Fields, because
                    // GetOrCreateDefinition matches by name.
                    Parameter p = element.get_Parameter(item.Key.Guid) ?? element.get_Parameter(item.Value);
                    if (p == null)
                    {
                        Log.Info("Import", "параметр «" + item.Key.Name + "» не появился у элемента");
                        continue;
                    }
                    // Only writable text parameters are set. A same-named parameter of another
                    // storage type is left alone.
                    if (p.IsReadOnly || p.StorageType != StorageType.String)
                    {
                        Log.Info("Import", "параметр «" + item.Key.Name + "» не записан: readOnly="
                            + p.IsReadOnly + " тип=" + p.StorageType);
                        continue;
                    }
                    // A null value becomes an empty string, so an old value is overwritten and
                    // never left stale.
                    p.Set(ValueOf(item.Key.Key, meta) ?? "");
                    written++;
                }
                Log.Info("Import", "общих параметров записано: " + written + " из " + Fields.Length);
                // For example, 4 of 6 written returns true, while 0 of 6 lets Apply try the
                // import-type rename.
                return written > 0;
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "общие параметры не записаны: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Файл общих параметров. Если у пользователя уже задан свой файл общих
        /// параметров (например, корпоративный), используем его — чтобы не плодить
        /// дубли. Иначе — файл плагина в папке журнала.
        /// </summary>
        private static DefinitionFile OpenSharedFile(Autodesk.Revit.ApplicationServices.Application app)
        {
            // The plugin's own file lives in the log folder and is used only when the
            // application's current file cannot be used.
            string ownPath = System.IO.Path.Combine(Log.Folder, "shared-parameters.txt");

            string current = null;
            try { current = app.SharedParametersFilename; } catch { }

            // The user's file is kept only if its path is set, the file exists and it actually
            // opens. Otherwise the plugin file takes over.
            if (!string.IsNullOrEmpty(current) && System.IO.File.Exists(current))
            {
                DefinitionFile f = app.OpenSharedParameterFile();
                if (f != null) return f;
            }

            EnsureSharedFile(ownPath);
            // Changing the application setting is what makes OpenSharedParameterFile read the
            // plugin file, and the setting stays changed afterwards.
            app.SharedParametersFilename = ownPath;
            return app.OpenSharedParameterFile();
        }

        private static void EnsureSharedFile(string path)
        {
            // Writes only when the file is missing, so definitions added earlier are kept. A
            // failure is only logged, and the caller's open attempt then fails or yields null,
            // either of which ends the shared-parameter step.
            try
            {
                if (System.IO.File.Exists(path)) return;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // This is the empty tab-separated layout of a shared-parameter file: a comment,
                // the META header and version row, then the GROUP and PARAM header rows. It is
                // written as UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(path,
                    "# This is a Revit shared parameter file.\r\n"
                    + "*META\tVERSION\tMINVERSION\r\n"
                    + "META\t2\t1\r\n"
                    + "*GROUP\tID\tNAME\r\n"
                    + "*PARAM\tGUID\tNAME\tDATATYPE\tDATAEX\r\n",
                    new System.Text.UTF8Encoding(false));
                Log.Info("Import", "создан файл общих параметров: " + path);
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "файл общих параметров не создан: " + ex.Message);
            }
        }

        private static DefinitionGroup GetOrCreateGroup(DefinitionFile file)
        {
            // An exception from the name lookup counts as "not found", and the group is then
            // created.
            try
            {
                DefinitionGroup existing = file.Groups[SharedGroupName];
                if (existing != null) return existing;
            }
            catch { }
            try
            {
                return file.Groups.Create(SharedGroupName);
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "группа общих параметров не создана: " + ex.Message);
                return null;
            }
        }

        private static Definition GetOrCreateDefinition(DefinitionGroup group, SharedField field)
        {
            // Lookup is by name, so an existing definition with the same name is reused whatever
            // its GUID.
            try
            {
                Definition existing = group.Definitions[field.Name];
                if (existing != null) return existing;
            }
            catch { }
            try
            {
                // Creates a text definition with the fixed GUID from Fields, visible and editable
                // by the user.
                var options = new ExternalDefinitionCreationOptions(field.Name, SpecTypeId.String.Text)
                {
                    GUID = field.Guid,
                    UserModifiable = true,
                    Visible = true,
                    Description = "Данные каталога WelteVia"
                };
                return group.Definitions.Create(options);
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "общий параметр «" + field.Name + "» не создан: " + ex.Message);
                return null;
            }
        }

        private static bool TryBind(Document doc, Definition definition, InstanceBinding binding)
        {
            // Returns true only when a new binding was inserted. A definition already bound
            // anywhere returns false, even if bound to other categories. In that case the element
            // may lack the parameter, and the write loop logs that it did not appear.
            try
            {
                bool already = false;
                try { already = doc.ParameterBindings.Contains(definition); } catch { }
                if (already) return false;
                doc.ParameterBindings.Insert(definition, binding);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "привязка параметра «" + definition.Name + "» не выполнена: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a Fields key to its text. Catalog is wrapped in a fixed label with parentheses, so
        /// a null Catalog still gives the label with empty parentheses. An unknown key gives an
        /// empty string.
        /// </summary>
        private static string ValueOf(string key, CatalogMetadata m)
        {
            switch (key)
            {
                case "title": return m.Title;
                case "brand": return m.Brand;
                case "catalog": return "WelteVia (" + m.Catalog + ")";
                case "category": return m.Category;
                case "subcategory": return m.Subcategory;
                case "height":
                    // Math.Round rounds half to even here, so 849.6 gives "850" and 1200.5 gives
                    // "1200". A missing height gives an empty string.
                    if (!m.HeightMm.HasValue) return "";
                    // Ровное целое, без бессмысленной дроби.
                    return Math.Round(m.HeightMm.Value).ToString("0", CultureInfo.InvariantCulture);
            }
            return "";
        }

        // ------------------------------------------------------------------
        // Запасные слои
        // ------------------------------------------------------------------

        private static bool TrySetText(Element element, BuiltInParameter parameter, string value)
        {
            try
            {
                // An empty value writes nothing, so Mark is left untouched when Title is empty.
                if (string.IsNullOrEmpty(value)) return false;
                Parameter p = element.get_Parameter(parameter);
                if (p == null) return false;
                // IsReadOnly не выводим из отсутствия доступа: он извещает, что
                // запись появится лишь после перегенерации, а встроенный параметр
                // исправления записывается сразу (подтверждено реальным прогоном:
                // Марка получила значение, хотя у параметра IsReadOnly(sample)=true).
                if (p.StorageType != StorageType.String)
                {
                    return false;
                }
                p.Set(value);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug("Import", "параметр " + parameter + " не записан: " + ex.Message);
                return false;
            }
        }

        private static bool TrySetEntity(Element element, CatalogMetadata meta)
        {
            // Creates the schema on first use. Null fields are stored as empty strings, except
            // Catalog, which falls back to a fixed default. Height uses the same rounding as
            // ValueOf so both places agree. ImportedAt is local time. SetEntity replaces any
            // earlier entity of this schema on the element.
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid) ?? CreateSchema();
                var entity = new Entity(schema);
                entity.Set<string>("Title", meta.Title ?? "");
                entity.Set<string>("Brand", meta.Brand ?? "");
                entity.Set<string>("Catalog", meta.Catalog ?? "https://render-catalog.example");
                entity.Set<string>("Category", meta.Category ?? "");
                entity.Set<string>("Subcategory", meta.Subcategory ?? "");
                entity.Set<string>("HeightMm", meta.HeightMm.HasValue ? Math.Round(meta.HeightMm.Value).ToString("0", CultureInfo.InvariantCulture) : "");
                entity.Set<string>("SizeMb", meta.SizeMb ?? "");
                entity.Set<string>("ModelId", meta.ModelId ?? "");
                entity.Set<int>("Triangles", meta.Triangles);
                entity.Set<string>("ImportedAt", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                element.SetEntity(entity);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Import", "данные каталога не сохранены в элементе: " + ex.Message);
                return false;
            }
        }

        private static Schema CreateSchema()
        {
            // The field names and types here must match those used by TrySetEntity and Read. Read
            // and write access are public, and Finish registers the schema, so later Lookup calls
            // find it.
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetDocumentation("Данные каталога WelteVia, записанные плагином при импорте модели");
            builder.AddSimpleField("Title", typeof(string));
            builder.AddSimpleField("Brand", typeof(string));
            builder.AddSimpleField("Catalog", typeof(string));
            builder.AddSimpleField("Category", typeof(string));
            builder.AddSimpleField("Subcategory", typeof(string));
            builder.AddSimpleField("HeightMm", typeof(string));
            builder.AddSimpleField("SizeMb", typeof(string));
            builder.AddSimpleField("ModelId", typeof(string));
            builder.AddSimpleField("Triangles", typeof(int));
            builder.AddSimpleField("ImportedAt", typeof(string));
            return builder.Finish();
        }

        private static double? ParseDouble(string value)
        {
            // Parses with the invariant culture, so "850.5" reads the same on every system locale.
            // An empty or unparsable string gives null.
            double v;
            return !string.IsNullOrEmpty(value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? new double?(v) : null;
        }
    }
}
