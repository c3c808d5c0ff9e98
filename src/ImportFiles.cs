/*
 * Writes a collected payload into a folder as an OBJ file, one fixed-name MTL file and the texture
 * files. Write returns the OBJ path and reports how many textures and bytes it wrote. After
 * writing, it checks the MTL texture references against the files on disk. ObjModel.Measure reads
 * an OBJ file from disk on its own, independently of Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalroTra
{
    /// <summary>Габариты модели по вершинам OBJ.</summary>
    internal struct ModelSize
    {
        /// <summary>
        /// Vertex coordinates are used as they are: Width spans X, Height spans Z and Depth spans
        /// Y.
        /// </summary>
        public double Width;   // X
        public double Height;  // Z
        public double Depth;   // Y
        public double Max { get { return Math.Max(Width, Math.Max(Height, Depth)); } }
        public override string ToString()
        {
            // Rounded to three decimals with no unit, in the current culture's number format.
            return Math.Round(Width, 3) + " x " + Math.Round(Height, 3) + " x " + Math.Round(Depth, 3);
        }
    }

    /// <summary>
    /// Запись полученной модели на диск.
    ///
    /// Имя файла OBJ — как у модели. Текстуры кладём рядом с ним
    /// под теми же именами, что указаны в MTL.
    /// </summary>
    internal static class ImportFiles
    {
        /// <summary>
        /// When an MTL is written, the OBJ's own mtllib lines are dropped and one line pointing at
        /// this name is put at its top.
        /// </summary>
        public const string MaterialFileName = "model.mtl";

        public static string Write(ImportPayload payload, string dir, out int texturesWritten, out long textureBytes)
        {
            texturesWritten = 0;
            textureBytes = 0L;
            Directory.CreateDirectory(dir);

            string obj = payload.ObjText ?? "";
            // An MTL counts only when it contains non-whitespace text; only then is the OBJ pointed
            // at it.
            bool hasMtl = !string.IsNullOrWhiteSpace(payload.MtlText);

            // MTL пишется как «model.mtl», поэтому прежние ссылки mtllib в OBJ заменяем ссылкой на него.
            if (hasMtl)
                obj = "mtllib " + MaterialFileName + Environment.NewLine + Regex.Replace(obj, @"^[ \t]*mtllib[ \t].*\n?", "", RegexOptions.Multiline);

            // payload.Name comes from CleanName, so it contains no folder parts and the file stays
            // inside dir.
            string objPath = Path.Combine(dir, payload.Name + ".obj");
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(objPath, obj, new UTF8Encoding(false));
            Log.Info("Import", "записан OBJ: " + objPath + " (" + obj.Length + " симв., MTL: " + (hasMtl ? "есть" : "нет") + ")");

            // MTL — всегда под одним именем: model.mtl.
            if (hasMtl)
            {
                File.WriteAllText(Path.Combine(dir, MaterialFileName), payload.MtlText, new UTF8Encoding(false));
                Log.Info("Import", "записан MTL: " + MaterialFileName + " (" + payload.MtlText.Length + " симв.)");
            }

            foreach (KeyValuePair<string, string> kv in payload.Textures)
            {
                try
                {
                    // Each texture has its own try block, so bad base64 in one texture is logged
                    // as a warning and the others are still written.
                    byte[] bytes = DecodeTexture(kv.Value);
                    if (bytes == null || bytes.Length == 0) { Log.Warn("Import", "текстура пустая: " + kv.Key); continue; }
                    // The key is an already-cleaned file name; a file of the same name in dir is
                    // overwritten.
                    File.WriteAllBytes(Path.Combine(dir, kv.Key), bytes);
                    texturesWritten++;
                    textureBytes += bytes.Length;
                }
                catch (Exception ex)
                {
                    Log.Warn("Import", "текстура " + kv.Key + " не записана: " + ex.Message);
                }
            }

            // Runs after the textures are written, so the check sees the files just created.
            WarnMissingTextures(dir, payload.MtlText);
            return objPath;
        }

        /// <summary>dataurl (с «data:…;base64,») или голый base64.</summary>
        internal static byte[] DecodeTexture(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            // For a data URL, everything up to and including the "base64," marker is dropped; 7 is
            // the length of that marker.
            int marker = base64.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0) base64 = base64.Substring(marker + 7);
            return Convert.FromBase64String(base64.Trim());
        }

        /// <summary>Диагностика: в MTL указано то, чего нет рядом.</summary>
        internal static void WarnMissingTextures(string dir, string mtl)
        {
            if (string.IsNullOrEmpty(mtl)) return;
            try
            {
                // Matches each line that starts with a map_ keyword and takes the rest of the line
                // as the file name. Quotes and folder parts are removed before the file is looked
                // up in dir.
                foreach (Match m in Regex.Matches(mtl, @"(?im)^\s*map_\w+\s+(.+?)\s*$"))
                {
                    string file = m.Groups[1].Value.Trim().Trim('"');
                    if (!File.Exists(Path.Combine(dir, Path.GetFileName(file))))
                        Log.Warn("Import", "в MTL указана текстура, которой нет: " + file);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Габариты модели по OBJ.
    /// </summary>
    internal static class ObjModel
    {
        /// <summary>Габариты модели. null — файл не читается или вершин нет.</summary>
        public static ModelSize? Measure(string path)
        {
            try
            {
                // A missing file returns null rather than throwing.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

                // Starting values are the extreme opposites, so the first vertex replaces all six
                // of them.
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                bool any = false;
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

                foreach (string line in File.ReadLines(path))
                {
                    // Only vertex lines of the form "v x y z" are read; "vt", "vn" and shorter
                    // lines are skipped.
                    if (line.Length < 5 || line[0] != 'v' || line[1] != ' ') continue;
                    string[] tok = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Extra values after the three coordinates are ignored; a line with any
                    // unparsable coordinate is skipped whole.
                    if (tok.Length < 4) continue;
                    double x, y, z;
                    if (!double.TryParse(tok[1], System.Globalization.NumberStyles.Float, inv, out x)) continue;
                    if (!double.TryParse(tok[2], System.Globalization.NumberStyles.Float, inv, out y)) continue;
                    if (!double.TryParse(tok[3], System.Globalization.NumberStyles.Float, inv, out z)) continue;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                    any = true;
                }

                // No readable vertex means no size, rather than a zero size.
                if (!any) return null;
                // For example, x from -0.5 to 0.5, y from 0 to 0.4 and z from 0 to 0.8 give Width
                // 1, Height 0.8 and Depth 0.4.
                return new ModelSize { Width = maxX - minX, Height = maxZ - minZ, Depth = maxY - minY };
            }
            catch (Exception ex) { Log.Warn("Import", "не удалось измерить OBJ: " + ex.Message); return null; }
        }
    }
}
