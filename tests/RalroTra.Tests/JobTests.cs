/*
 * One test per job: a catalog model imported with its data, a snapshot of the active view, and
 * the settings kept between calls.
 */
using System;
using System.IO;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Xunit;

namespace RalroTra.Tests
{
    public class JobTests : TestBase
    {
        [Fact]
        public void CatalogModelLandsAsOneElementWithItsData()
        {
            // The texture bytes; the test only checks that they come back unchanged in wood.png.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            const string meta = "{\"title\":\"Стул\",\"brand\":\"Acme\",\"category\":\"Мебель\",\"heightMm\":\"800\"}";
            ImportCollector.Begin("chair.obj");
            // The number 1.0 is split across two chunks as "1." and "0", so the chunks must be
            // joined before the text is parsed.
            ImportCollector.AddObjChunk("mtllib chair.mtl\nv -0.5 0 0.2\nv 0.5 0.4 1.");
            ImportCollector.AddObjChunk("0\nf 1 2 1\n");
            ImportCollector.AddMtl("newmtl wood\nmap_Kd wood.png\n");
            ImportCollector.AddTexture("wood.png", "data:image/png;base64," + Convert.ToBase64String(png));
            ImportCollector.SetMeta(meta);

            // ImportRequestHandler.Execute по шагам: под Mono метод не компилируется целиком,
            // он обращается к App.WindowManager, а тот держит окна WPF.
            ImportPayload payload = ImportCollector.Take();
            string objPath = ImportFiles.Write(payload, Path.Combine(Dir, "import"), out int texturesWritten, out long textureBytes);
            var doc = new Document();
            ImportReport report = RevitModelImporter.Import(doc, objPath, payload.MetaJson);

            Assert.True(report.Ok, report.Message);
            // The one material, wood, has a map_Kd texture and must get an appearance.
            Assert.Equal(1, report.MaterialsWithAppearance);
            ImportInstance instance = Assert.Single(Imports(doc));
            BoundingBoxXYZ box = instance.get_BoundingBox(null);
            // Vertex z runs from 0.2 to 1.0, yet the box must start at z = 0, so the model is
            // moved down; its extents in feet times 0.3048 give metres: x 1.0, y 0.4 and z 1.0 −
            // 0.2 = 0.8, so OBJ units are read as metres.
            Assert.Equal(0, box.Min.Z, 9);
            Assert.Equal(1.0, (box.Max.X - box.Min.X) * 0.3048, 6);
            Assert.Equal(0.4, (box.Max.Y - box.Min.Y) * 0.3048, 6);
            Assert.Equal(0.8, (box.Max.Z - box.Min.Z) * 0.3048, 6);
            // The catalog data must be in the comments parameter and the title in Mark, and
            // ModelMetadata.Read must give the title back.
            Assert.Equal(CatalogMetadata.Parse(meta).ToComment(),
                instance.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Equal("Стул", instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
            Assert.Equal("Стул", ModelMetadata.Read(instance).Title);
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(Dir, "import", "wood.png")));
        }

        [Fact]
        public void ActiveViewIsSnappedAsPngOfRenderWidth()
        {
            var doc = new Document();
            // A null view means the active view is exported.
            ViewExportResult result = ViewImageExporter.Export(doc, "RalroTraTestView", null);

            Assert.True(result.Ok, result.Error);
            byte[] png = Convert.FromBase64String(result.Base64);
            Assert.Equal(0x89, png[0]);
            // Bytes 16 to 19 of a PNG are the IHDR width, big-endian, and must equal PixelSize.
            Assert.Equal(ViewImageExporter.PixelSize, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
            // No temporary file with the given prefix may remain in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "RalroTraTestView*.png"));

            View view3D = doc.ActiveView;
            doc.ActiveView = new ViewPlan { Name = "План" };
            // With a plan active, the 3D view passed in is exported; the ending of the file name
            // shows which view was used.
            result = ViewImageExporter.Export(doc, "RalroTraTestView", view3D);
            Assert.True(result.Ok, result.Error);
            Assert.EndsWith(" - {3D}.png", result.FilePath);

            doc.ActiveView = view3D;
            doc.ActiveView.IsTemplate = true;
            result = ViewImageExporter.Export(doc, "RalroTraTestView", null);
            Assert.False(result.Ok);
            Assert.Equal("активный вид — шаблон вида", result.Error);
        }

        [Fact]
        public void SettingsKeepKeyAndScaleAndRefuseBadScales()
        {
            PluginSettings.SetApiKey("ключ-123");
            PluginSettings.SetObjImportScale(0.3048);
            Assert.Equal("ключ-123", PluginSettings.GetApiKey());
            Assert.Equal(0.3048, PluginSettings.GetObjImportScale());

            // Writes bad values straight into the registry and closes the key before reading; a
            // non-number, zero and a negative all read back as null.
            foreach (string stored in new[] { "abc", "0", "-1" })
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\RalroTra"))
                {
                    key.SetValue("ObjImportScale", stored);
                }
                Assert.Null(PluginSettings.GetObjImportScale());
            }
        }
    }
}
