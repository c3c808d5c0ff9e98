/*
 * The text rules: catalog metadata and the JSON reader, quoting for the page scripts, and the
 * log's rotation and key masking.
 */
using System.IO;
using Xunit;

namespace RalroTra.Tests
{
    public class TextTests : TestBase
    {
        [Fact]
        public void MetadataFallsBackAndIgnoresBadHeights()
        {
            // An empty object is IsEmpty yet still carries the default catalog address.
            CatalogMetadata empty = CatalogMetadata.Parse("{}");
            Assert.True(empty.IsEmpty);
            Assert.Equal("https://catalog.example", empty.Catalog);
            // A comma decimal and zero are both refused as heights.
            Assert.Null(CatalogMetadata.Parse("{\"heightMm\":\"12,5\"}").HeightMm);
            Assert.Null(CatalogMetadata.Parse("{\"heightMm\":\"0\"}").HeightMm);

            CatalogMetadata sub = CatalogMetadata.Parse("{\"title\":\"Т\",\"subcategory\":\"Стулья\"}");
            // The comment labels each present field and joins them with " | ", while the display
            // name shows the catalog host without its scheme.
            Assert.Equal("Название: Т | Каталог: Jalvotia Render (https://catalog.example) | Подкатегория: Стулья", sub.ToComment());
            Assert.Equal("Т | Стулья | Jalvotia Render (catalog.example)", sub.ToDisplayName());
        }

        [Fact]
        public void JsonReadsEscapesAndQuotedOrFractionalNumbers()
        {
            Assert.Equal("a\"b\\c\nЖ", Json.Field("{\"k\": \"a\\\"b\\\\c\\n\\u0416\"}", "k"));
            // Key subk does not match k, and a null value reads as null.
            Assert.Null(Json.Field("{\"subk\":\"x\"}", "k"));
            Assert.Null(Json.Field("{\"k\": null, \"m\": \"x\"}", "k"));
            Assert.Equal(7, Json.Int("{\"n\":\"7\"}", "n"));
            // Quoted numbers are read too, and 12.7 gives 12, so fractions are cut off rather than
            // rounded.
            Assert.Equal(12, Json.Int("{\"n\": 12.7}", "n"));
        }

        [Fact]
        public void QuoteEscapesWhateverEndsAScriptLiteral()
        {
            // Single quotes wrap the result, and quotes, backslash, newline, U+2028 and control
            // characters are escaped so none can end the literal.
            Assert.Equal(@"'a\'b\""c\\d\ne\u2028f\u0001'", WebViewBridge.Quote("a'b\"c\\d\ne\u2028f\u0001"));
            Assert.Equal(@"window.REVIT_API_KEY = 'k\'';window.__JALVOTIA_KEY__ = 'k\'';window.JALVOTIA_HOST = 'revit';",
                WebViewBridge.ApiKey("k'"));
        }

        [Fact]
        public void LogRotatesPastFourMegabytesKeepingThree()
        {
            string path = Log.FilePath;
            File.WriteAllText(path, new string('x', 4 * 1024 * 1024));
            for (int i = 1; i <= 3; i++) File.WriteAllText(path + "." + i, "старый " + i);

            // A file of exactly 4 MiB already rotates on the next write: the old file moves to .1,
            // .1 to .2, .2 to .3, the old .3 is dropped, and the new file holds just the new line.
            Log.Info("Start", "после ротации");
            Assert.Equal(4 * 1024 * 1024, new FileInfo(path + ".1").Length);
            Assert.Equal("старый 1", File.ReadAllText(path + ".2"));
            Assert.Equal("старый 2", File.ReadAllText(path + ".3"));
            Assert.False(File.Exists(path + ".4"));
            Assert.EndsWith("после ротации\n", File.ReadAllText(path));
            Assert.True(new FileInfo(path).Length < 200);
        }

        [Fact]
        public void MaskKeyShowsOnlyLengthAndEnds()
        {
            Assert.Equal("нет", Log.MaskKey(null));
            // Six characters show only the length; ten also show the first two and last two.
            Assert.Equal("есть (6 симв.)", Log.MaskKey("abcdef"));
            Assert.Equal("есть (10 симв., ab…ij)", Log.MaskKey("abcdefghij"));
        }
    }
}
