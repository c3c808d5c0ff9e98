/*
 * One model as ImportCollector.Take hands it over: the cleaned name, the OBJ text, the MTL text,
 * the catalog metadata JSON and the textures by file name. ImportFiles.Write puts it on disk, and
 * ImportRequestHandler refuses it when no OBJ text came.
 */
using System;
using System.Collections.Generic;

namespace RalroTra
{
    /// <summary>Модель из каталога, собранная для импорта.</summary>
    internal sealed class ImportPayload
    {
        public string Name = "model";
        public string ObjText;
        public string MtlText;
        public string MetaJson;

        /// <summary>Имя файла текстуры → base64 (или data URL); имена без учёта регистра.</summary>
        public readonly Dictionary<string, string> Textures =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Нет текста OBJ — импортировать нечего.</summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(ObjText); } }
    }
}
