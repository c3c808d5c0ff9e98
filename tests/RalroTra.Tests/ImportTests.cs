/*
 * The rules the imports rest on: the scale correction, the import failures, where catalog data
 * goes, ImportCollector's other paths and ImportFiles.Write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Xunit;

namespace RalroTra.Tests
{
    public class ImportTests : TestBase
    {
        [Fact]
        public void WrongRememberedScaleIsRolledBackAndCorrected()
        {
            // Stores a scale of 304.8 first; the importer must replace it with 1000, report the
            // correction, leave one ImportInstance and save 1000 in the settings.
            PluginSettings.SetObjImportScale(304.8);
            var doc = new Document();
            ImportReport report = RevitModelImporter.Import(doc, WriteFile("table.obj", "v 0 0 0\nv 2 1 0.75\n"));

            Assert.True(report.Ok, report.Message);
            Assert.True(report.ScaleCorrected);
            Assert.Equal(1000, report.ScaleUsed, 6);
            Assert.Single(Imports(doc));
            Assert.Equal(1000, PluginSettings.GetObjImportScale().Value, 6);
        }

        [Fact]
        public void FailedImportsReportAndLeaveNothing()
        {
            var doc = new Document();
            // A path that does not exist is refused with the file-not-found message.
            Assert.Equal("Файл модели не найден.", RevitModelImporter.Import(doc, Path.Combine(Dir, "none.obj")).Message);

            var noView = new Document();
            // Marking the default active view as a template and then clearing ActiveView leaves
            // the importer no usable 3D view.
            noView.ActiveView.IsTemplate = true;
            noView.ActiveView = null;
            ImportReport report = RevitModelImporter.Import(noView, WriteFile("box.obj", "v 0 0 0\nv 1 1 1\n"));
            Assert.False(report.Ok);
            Assert.Equal("Нет 3D-вида для импорта. Откройте 3D-вид и повторите.", report.Message);

            // The .fbx import must fail because no ImportInstance appears, and the element counts
            // taken before and after show that the failure leaves nothing in the document.
            int before = new FilteredElementCollector(doc).Count();
            report = RevitModelImporter.Import(doc, WriteFile("box.fbx", "v 0 0 0\n"));
            Assert.False(report.Ok);
            Assert.Equal("Revit не создал ImportInstance.", report.Message);
            Assert.Equal(before, new FilteredElementCollector(doc).Count());
        }

        [Fact]
        public void CatalogDataGoesToSharedParametersElseToTypeName()
        {
            CatalogMetadata meta = CatalogMetadata.Parse("{\"title\":\"Кресло\",\"heightMm\":\"849.6\"}");
            string obj = WriteFile("armchair.obj", "v 0 0 0\nv 1 1 1\n");

            var doc = new Document();
            ImportInstance bound = ImportWithMetadata(doc, obj, true, meta);
            // Builds the six parameter GUIDs from i (i = 3 gives
            // B1A1C3D2-0003-4E1A-9F01-000000000003), and each must be present when the category
            // allows bound parameters.
            Assert.Equal(6, Enumerable.Range(1, 6).Count(i =>
                bound.get_Parameter(new Guid("B1A1C3D2-000" + i + "-4E1A-9F01-00000000000" + i)) != null));
            // heightMm 849.6 must come back as "850", so the height is rounded to whole
            // millimetres.
            Assert.Equal("850", bound.get_Parameter(new Guid("B1A1C3D2-0006-4E1A-9F01-000000000006")).AsString());
            // With bound parameters, the type keeps the file name.
            Assert.Equal("armchair.obj", doc.GetElement(bound.GetTypeId()).Name);
            // The shared parameter file must be set on the application and must exist in the log
            // folder.
            string sharedFile = Path.Combine(Log.Folder, "shared-parameters.txt");
            Assert.Equal(sharedFile, doc.Application.SharedParametersFilename);
            Assert.True(File.Exists(sharedFile));

            // A category that refuses bound parameters sends the data into the type name, built by
            // ToDisplayName.
            var closed = new Document();
            ImportInstance renamed = ImportWithMetadata(closed, obj, false, meta);
            Assert.Equal(meta.ToDisplayName(), closed.GetElement(renamed.GetTypeId()).Name);
        }

        /// <summary>
        /// Imports straight through Document.Import at a fixed scale of 1000, skipping
        /// RevitModelImporter, so the test alone decides whether the category takes bound
        /// parameters before ModelMetadata.Apply runs inside the same transaction.
        /// </summary>
        private static ImportInstance ImportWithMetadata(Document doc, string path, bool allowsBound, CatalogMetadata meta)
        {
            using (var tx = new Transaction(doc, "тест"))
            {
                tx.Start();
                var options = new OBJImportOptions { Unit = ImportUnit.Custom, CustomScale = 1000 };
                var instance = (ImportInstance)doc.GetElement(doc.Import(path, options, doc.ActiveView));
                instance.Category.AllowsBoundParameters = allowsBound;
                ModelMetadata.Apply(doc, instance.Id, meta);
                tx.Commit();
                return instance;
            }
        }

        [Fact]
        public void Base64PiecesJoinInIndexOrderAndTakeClears()
        {
            // The text starts with a byte-order mark, which the decoded ObjText must not contain.
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("\uFEFFv 0 0 0\nv 1 2 3\n"));
            ImportCollector.BeginB64("sofa.obj", 3);
            // The pieces arrive as 2, 0, 1 but must be joined by index: characters 0–3, then 4–7,
            // then the rest.
            ImportCollector.AddB64Chunk(2, b64.Substring(8));
            ImportCollector.AddB64Chunk(0, b64.Substring(0, 4));
            ImportCollector.AddB64Chunk(1, b64.Substring(4, 4));
            ImportCollector.AddB64Mtl(Convert.ToBase64String(Encoding.UTF8.GetBytes("newmtl a")));

            ImportPayload payload = ImportCollector.Take();
            Assert.Equal("sofa", payload.Name);
            Assert.Equal("v 0 0 0\nv 1 2 3\n", payload.ObjText);
            Assert.Equal("newmtl a", payload.MtlText);
            // A second Take finds nothing, so Take clears the collector.
            Assert.True(ImportCollector.Take().IsEmpty);

            // A piece that is not Base64 makes the whole payload empty instead of throwing.
            ImportCollector.BeginB64("sofa.obj", 1);
            ImportCollector.AddB64Chunk(0, "не base64");
            Assert.True(ImportCollector.Take().IsEmpty);
        }

        [Fact]
        public void TextureNamesAreCutToFileNamesAndPiecesJoined()
        {
            ImportCollector.Begin("lamp.obj");
            ImportCollector.AddObjChunk("v 0 0 0\n");
            // Only the file name of a texture is kept: the backslash path becomes big.png, and its
            // two pieces join as QUJD.
            ImportCollector.BeginTextureChunks("..\\tex\\big.png");
            ImportCollector.AddTextureChunk("QU");
            ImportCollector.AddTextureChunk("JD");
            ImportCollector.EndTextureChunks();
            // A name of just .. is dropped altogether, while ../x.png, with a forward slash, is
            // cut to x.png.
            ImportCollector.AddTexture("..", "REVG");
            ImportCollector.AddTexture("../x.png", "REVG");

            ImportPayload payload = ImportCollector.Take();
            Assert.Equal(new[] { "big.png", "x.png" }, payload.Textures.Keys.OrderBy(k => k));
            // Looking up BIG.png finds big.png, so texture names match without regard to case.
            Assert.Equal("QUJD", payload.Textures["BIG.png"]);
        }

        [Fact]
        public void WriteAddsMtllibOnceAndSkipsOnlyTheBadTexture()
        {
            var payload = new ImportPayload { Name = "lamp", ObjText = "v 0 0 0\n", MtlText = "newmtl a\n" };
            // a.png carries a data URL prefix, b.png plain Base64 and c.png text that is not
            // Base64; only c.png may be skipped.
            payload.Textures["a.png"] = "data:image/png;base64,QUJD";
            payload.Textures["b.png"] = "REVG";
            payload.Textures["c.png"] = "%%%";
            string dir = Path.Combine(Dir, "out");

            string obj = ImportFiles.Write(payload, dir, out int written, out long bytes);
            Assert.StartsWith("mtllib model.mtl", File.ReadAllText(obj));
            Assert.Equal(2, written);
            // Two files are written, and 6 bytes is the 3 of a.png plus the 3 of b.png; c.png adds
            // nothing.
            Assert.Equal(6, bytes);
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(dir, "a.png")));
            Assert.Equal("DEF", File.ReadAllText(Path.Combine(dir, "b.png")));
            Assert.False(File.Exists(Path.Combine(dir, "c.png")));

            // An existing mtllib line is replaced rather than kept beside the added one; the added
            // line ends with Environment.NewLine while the rest keeps its \n.
            payload.ObjText = "mtllib own.mtl\nv 0 0 0\n";
            Assert.Equal("mtllib model.mtl" + Environment.NewLine + "v 0 0 0\n", File.ReadAllText(ImportFiles.Write(payload, dir, out written, out bytes)));
        }

        [Fact]
        public void MeasureTakesWidthFromXHeightFromZDepthFromY()
        {
            // The vt line is not counted as a vertex; v 0 0 0 and v 1 2 3 give width 1 from x,
            // height 3 from z and depth 2 from y.
            ModelSize size = ObjModel.Measure(WriteFile("m.obj", "v 0 0 0\nvt 9 9\nv 1 2 3\n")).Value;
            Assert.Equal(1, size.Width);
            Assert.Equal(3, size.Height);
            Assert.Equal(2, size.Depth);
        }
    }
}
