/*
 * Gathers a model that arrives through many separate calls and hands it over once as an
 * ImportPayload. Two independent sets of buffers share one lock. The text set is filled by Begin,
 * AddObjChunk, AddMtl and AddTexture, or by the BeginTextureChunks, AddTextureChunk,
 * EndTextureChunks sequence for one large texture. The base64 set is filled by BeginB64,
 * AddB64Chunk, AddB64Mtl and AddB64Texture, and the metadata from SetMeta serves both. Take builds
 * the payload, preferring the text set whenever it holds OBJ text, and then clears everything, so
 * each received model is handed over only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace RalroTra
{
    /// <summary>
    /// Принимает модель из веб-каталога и собирает её для импорта в Revit.
    ///
    /// Два протокола: текстовый (OBJ приходит кусками текста) и base64
    /// (OBJ приходит пронумерованными кусками base64 и декодируется как UTF-8).
    /// </summary>
    internal static class ImportCollector
    {
        // ---------------- состояние сборки ----------------

        private static readonly object Sync = new object();
        /// <summary>
        /// Stays "model" until Begin supplies a cleaned name, and returns to it on Reset.
        /// </summary>
        private static string _name = "model";

        // текстовый протокол
        private static readonly StringBuilder _objText = new StringBuilder();
        /// <summary>
        /// Keys are cleaned file names compared without case, so "Wood.JPG" and "wood.jpg" are the
        /// same entry and a later texture replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, string> _textures =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // текстура по кускам
        private static string _texChunkName;
        /// <summary>
        /// Only one chunked texture can be in progress at a time; BeginTextureChunks discards any
        /// unfinished one.
        /// </summary>
        private static readonly StringBuilder _texChunkBuffer = new StringBuilder();
        private static string _mtlText;

        // base64-протокол
        private static string _b64Name = "model";
        /// <summary>
        /// Sorted by chunk index, so pieces may arrive in any order and Take still joins them in
        /// ascending order. A resent index replaces the earlier piece.
        /// </summary>
        private static readonly SortedDictionary<int, string> _b64Chunks =
            new SortedDictionary<int, string>();
        private static readonly Dictionary<string, string> _b64Textures =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _b64Mtl;
        /// <summary>
        /// Kept as raw JSON for the importer. Begin and BeginB64 leave it alone and only Reset
        /// clears it, so metadata sent before Begin survives.
        /// </summary>
        private static string _metaJson;

        /// <summary>Предельный размер модели: 150 МБ.</summary>
        private const int MaxModelBytes = 150 * 1024 * 1024;

        // ---------------- приём данных ----------------

        public static void SetMeta(string json)
        {
            // Empty metadata is ignored, so metadata received earlier is kept.
            if (string.IsNullOrEmpty(json)) return;
            lock (Sync) { _metaJson = json; }
            // Parsed here only to produce the debug log line.
            CatalogMetadata m = CatalogMetadata.Parse(json);
            Log.Debug("Import", "данные каталога приняты: " + m.ToComment());
        }

        public static void Begin(string name)
        {
            lock (Sync)
            {
                // Only the text-protocol buffers are cleared here; the base64 buffers and the
                // metadata stay as they are.
                _name = CleanName(name);
                _objText.Clear();
                _mtlText = null;
                _textures.Clear();
            }
            Log.Info("Import", "начало приёма модели «" + name + "» (текстовый протокол)");
        }

        public static void AddObjChunk(string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;
            // Pieces carry no index and are appended in call order, so the sender must deliver
            // them in sequence.
            lock (Sync) { _objText.Append(chunk); }
        }

        public static void AddMtl(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A later MTL replaces an earlier one instead of being appended.
            lock (Sync) { _mtlText = text; }
            Log.Info("Import", "MTL получен: " + text.Length + " симв.");
        }

        public static void AddTexture(string fileName, string base64)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            string safe = SafeFileName(fileName);
            if (safe == null) { Log.Warn("Import", "имя текстуры отклонено: " + fileName); return; }
            // A null payload is stored as empty text; ImportFiles.DecodeTexture then returns null
            // for it and the texture is skipped with a warning.
            lock (Sync) { _textures[safe] = base64 ?? ""; }
            Log.Info("Import", "текстура получена: " + safe + " (" + (base64 == null ? 0 : base64.Length) + " симв. base64)");
        }

        // --- текстура кусками ---
        public static void BeginTextureChunks(string fileName)
        {
            // When the name is rejected, _texChunkName becomes null; pieces still collect, but
            // EndTextureChunks then drops them.
            string safe = SafeFileName(fileName);
            lock (Sync) { _texChunkName = safe; _texChunkBuffer.Clear(); }
            Log.Info("Import", "текстура кусками: " + (safe ?? fileName));
        }

        public static void AddTextureChunk(string data)
        {
            if (string.IsNullOrEmpty(data)) return;
            lock (Sync) { _texChunkBuffer.Append(data); }
        }

        public static void EndTextureChunks()
        {
            string name;
            string data;
            lock (Sync)
            {
                // Name and buffer are copied and cleared inside the lock. AddTexture is called
                // after the lock is released and takes the lock again itself.
                name = _texChunkName;
                data = _texChunkBuffer.ToString();
                _texChunkName = null;
                _texChunkBuffer.Clear();
            }
            // Pieces sent without a valid BeginTextureChunks, or a name with no pieces, end here
            // with a warning.
            if (string.IsNullOrEmpty(name) || data.Length == 0)
            {
                Log.Warn("Import", "текстура кусками не собрана");
                return;
            }
            AddTexture(name, data);
        }

        // --- base64-протокол ---
        public static void BeginB64(string title, int chunks)
        {
            lock (Sync)
            {
                // The expected chunk count only appears in the log. Take joins whatever pieces are
                // present at that moment.
                _b64Name = CleanName(title);
                _b64Chunks.Clear();
                _b64Mtl = null;
                _b64Textures.Clear();
            }
            Log.Info("Import", "начало приёма модели «" + title + "» (JSON/base64), ждём кусков: " + chunks);
        }

        public static void AddB64Chunk(int index, string data)
        {
            if (string.IsNullOrEmpty(data)) return;
            lock (Sync)
            {
                // An empty piece returns early and is never stored.
                _b64Chunks[index] = data;
                // Logs the first piece and then every twentieth stored piece, for example at
                // counts 1, 20 and 40.
                if (_b64Chunks.Count == 1 || _b64Chunks.Count % 20 == 0)
                    Log.Debug("Import", "кусков base64: " + _b64Chunks.Count.ToString() + ", последний #" + index.ToString());
            }
        }

        public static void AddB64Mtl(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (Sync) { _b64Mtl = text; }
            Log.Info("Import", "MTL (base64) получен: " + text.Length + " симв.");
        }

        public static void AddB64Texture(string name, string base64)
        {
            if (string.IsNullOrEmpty(name)) return;
            string safe = SafeFileName(name);
            if (safe == null) { Log.Warn("Import", "имя текстуры отклонено: " + name); return; }
            lock (Sync) { _b64Textures[safe] = base64 ?? ""; }
            Log.Info("Import", "текстура (base64) получена: " + safe);
        }

        // ---------------- сборка и передача ----------------

        /// <summary>True, если что-то пришло.</summary>
        public static bool HasData
        {
            get
            {
                lock (Sync)
                {
                    // MTL, textures or metadata on their own do not count; only OBJ text or base64
                    // pieces do.
                    return _objText.Length > 0 || _b64Chunks.Count > 0;
                }
            }
        }

        /// <summary>
        /// Take calls this while already holding Sync. The C# lock is reentrant for the same
        /// thread, so the nested lock does not block.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                _name = "model";
                _objText.Clear();
                _mtlText = null;
                _textures.Clear();
                _b64Name = "model";
                _b64Chunks.Clear();
                _b64Mtl = null;
                _b64Textures.Clear();
                _metaJson = null;
            }
        }

        public static ImportPayload Take()
        {
            ImportPayload payload = new ImportPayload();
            lock (Sync)
            {
                // The text protocol wins whenever it has any OBJ text; the base64 name applies
                // only otherwise.
                payload.Name = _objText.Length > 0 ? _name : _b64Name;
                payload.MetaJson = _metaJson;
                if (_objText.Length > 0)
                {
                    payload.ObjText = _objText.ToString();
                    payload.MtlText = _mtlText;
                    foreach (KeyValuePair<string, string> kv in _textures) payload.Textures[kv.Key] = kv.Value;
                }
                else if (_b64Chunks.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // Joins the pieces in index order; for example, pieces received as 2, 0, 1 are
                    // joined as 0, 1, 2.
                    foreach (KeyValuePair<int, string> kv in _b64Chunks) sb.Append(kv.Value);
                    try
                    {
                        // The joined string is decoded as a whole. Invalid base64 throws and lands
                        // in the catch below, leaving ObjText unset, while the MTL and textures
                        // are still copied afterwards.
                        byte[] objBytes = Convert.FromBase64String(sb.ToString());
                        // The limit is 150 × 1024 × 1024 = 157,286,400 bytes, checked after
                        // decoding.
                        if (objBytes.Length > MaxModelBytes)
                        {
                            Log.Error("Import", "модель больше " + (MaxModelBytes / (1024 * 1024)).ToString() + " МБ (" + objBytes.Length.ToString() + " байт) — отказ");
                        }
                        else
                        {
                            // A leading UTF-8 byte order mark is removed so the first OBJ line
                            // parses normally.
                            payload.ObjText = Encoding.UTF8.GetString(objBytes).TrimStart('\uFEFF');
                            Log.Info("Import", "base64 декодирован: " + objBytes.Length.ToString() + " байт OBJ");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Import", "не удалось декодировать base64 модели", ex);
                    }
                    payload.MtlText = DecodeMaybeB64(_b64Mtl);
                    foreach (KeyValuePair<string, string> kv in _b64Textures) payload.Textures[kv.Key] = kv.Value;
                }
                // Clears both protocols and the metadata, so a second Take without new data
                // returns an empty payload.
                Reset();
            }
            return payload;
        }

        /// <summary>MTL может прийти уже декодированным или всё ещё в base64.</summary>
        internal static string DecodeMaybeB64(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // Text containing a line break or the MTL keyword is already usable and is returned
            // unchanged.
            if (value.IndexOf('\n') >= 0) return value;                 // уже многострочный текст
            if (value.IndexOf("newmtl", StringComparison.OrdinalIgnoreCase) >= 0) return value;
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                string text = Encoding.UTF8.GetString(bytes);
                // Decoded text is used only when it contains the keyword; otherwise the original
                // value is returned below.
                if (text.IndexOf("newmtl", StringComparison.OrdinalIgnoreCase) >= 0) return text;
            }
            catch { /* не base64 — отдаём как есть */ }
            return value;
        }
        
        // ---------------- безопасность имён ----------------

        internal static string CleanName(string name)
        {
            // Any failure, including a null name, yields the default "model".
            try
            {
                // Из имени убираем путь и опасные символы: файл пишется во временную папку,
                // и имя с «..» или «/» могло бы вырваться наружу.
                string s = SafeFileName(name);
                if (string.IsNullOrEmpty(s)) return "model";
                // Drops the extension: "chair.obj" becomes "chair", and "a/b/sofa.v2.obj" becomes
                // "sofa.v2".
                s = Path.GetFileNameWithoutExtension(s);
                foreach (char c in Path.GetInvalidFileNameChars())
                    s = s.Replace(c, '_');
                // Trims spaces and dots at both ends, so a name made only of them becomes empty
                // and falls back to "model".
                s = s.Trim(new char[] { ' ', '.' });
                // Long names are cut to their first 60 characters.
                if (s.Length > 60) s = s.Substring(0, 60);
                return string.IsNullOrEmpty(s) ? "model" : s;
            }
            catch { return "model"; }
        }

        /// <summary>Имя файла текстуры: только имя, без каталогов и «..».</summary>
        internal static string SafeFileName(string name)
        {
            try
            {
                // Backslashes are turned into slashes first so that folder parts in either style
                // are stripped; for example, "..\tex\wood.png" becomes "wood.png".
                string s = Path.GetFileName((name ?? "").Replace('\\', '/'));
                // Returns null for empty, "." and ".." so that such a name can never address a
                // folder.
                if (string.IsNullOrEmpty(s) || s == "." || s == "..") return null;
                foreach (char c in Path.GetInvalidFileNameChars())
                    s = s.Replace(c, '_');
                return string.IsNullOrEmpty(s) ? null : s;
            }
            catch { return null; }
        }
    }
}
