/*
 * Builds Word, Excel and Markdown inputs on disk and checks what QuickSession.ExecuteAsync
 * publishes from them: page counts of converted PDFs, the image width an Office DPI setting
 * leaves, which backend convertToPdf picks for each file, and refusals. Package is the common
 * writer. Docx and Xlsx turn a page or sheet count into (part name, XML) pairs and hand them to
 * it. Output then finds each published PDF by its source name. Every test uses the session the
 * constructor builds, with LibreOffice's path fixed before any conversion runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // Office and Markdown conversion through QuickSession; LibreOffice is Debian's soffice, set as a user on Linux sets it.
    public class ConvertTests : TestSession
    {
        /// <summary>
        /// The relationships namespace, used for the root relationship's type, for the workbook's
        /// worksheet relationships and as the workbook's r: prefix.
        /// </summary>
        const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public ConvertTests()
        {
            session = LocalTools(new QuickSession(root, null));
            // Set in the constructor so the conversions below have a LibreOffice binary to call.
            session.SetLocalTool("libreoffice", "/usr/bin/soffice");
        }

        // An Office Open XML package with the given parts (name, XML) beside its content types and root relationship.
        string Package(string name, string main, string contentType, params string[] parts)
        {
            string path = Path.Combine(root, "in", name);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Content types are a Default for .rels and .xml, then one Override per part name
                // (even index) that lacks "_rels". main gets contentType and every other part the
                // worksheet type. For a two-sheet Xlsx that is workbook.xml, sheet1.xml and
                // sheet2.xml, while workbook.xml.rels is skipped. The root relationship rId1
                // points at main.
                var all = new List<string> {
                    "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + string.Concat(parts.Where((part, index) => index % 2 == 0 && !part.Contains("_rels")).Select(part => "<Override PartName=\"/" + part + "\" ContentType=\"application/vnd.openxmlformats-officedocument." + (part == main ? contentType : "spreadsheetml.worksheet+xml") + "\"/>")) + "</Types>",
                    "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + Relationships + "/officeDocument\" Target=\"" + main + "\"/></Relationships>" };
                // parts is flat (name, XML, name, XML...) and goes after the two fixed pairs so
                // the loop can step by two; an odd count makes all[index + 1] run past the end.
                all.AddRange(parts);
                // Each entry is written as UTF-8 without a byte order mark.
                for (int index = 0; index < all.Count; index += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(all[index]).Open(), new UTF8Encoding(false))) writer.Write(all[index + 1]);
            }
            return path;
        }

        // A Word document of the given number of pages (page breaks between paragraphs).
        string Docx(string name, int pages)
        {
            // Only paragraphs after the first start with a page break, so pages = 3 gives three
            // paragraphs with breaks before the 2nd and 3rd: three pages in all.
            string body = string.Concat(Enumerable.Range(1, pages).Select(page => "<w:p><w:r>" + (page > 1 ? "<w:br w:type=\"page\"/>" : "") + "<w:t>第 " + page + " 页</w:t></w:r></w:p>"));
            return Package(name, "word/document.xml", "wordprocessingml.document.main+xml",
                "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
        }

        // A workbook of the given number of one-cell sheets; each sheet prints on its own page.
        string Xlsx(string name, int sheets)
        {
            var ids = Enumerable.Range(1, sheets).ToArray();
            var parts = new List<string> {
                "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" + Relationships + "\"><sheets>" + string.Concat(ids.Select(id => "<sheet name=\"表" + id + "\" sheetId=\"" + id + "\" r:id=\"rId" + id + "\"/>")) + "</sheets></workbook>",
                "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(ids.Select(id => "<Relationship Id=\"rId" + id + "\" Type=\"" + Relationships + "/worksheet\" Target=\"worksheets/sheet" + id + ".xml\"/>")) + "</Relationships>" };
            foreach (int id in ids)
                parts.AddRange(new[] { "xl/worksheets/sheet" + id + ".xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>" + id + "</t></is></c></row></sheetData></worksheet>" });
            return Package(name, "xl/workbook.xml", "spreadsheetml.sheet.main+xml", parts.ToArray());
        }

        string Markdown(string name)
        {
            string path = Path.Combine(root, "in", name);
            // A heading and one paragraph.
            File.WriteAllText(path, "# 标题\n\n正文。\n");
            return path;
        }

        // The published PDF of a source (named after it, with the operation's label appended).
        static string Output(QuickResult result, string source)
        {
            // Single throws unless exactly one output both starts with source plus "_" and ends in
            // .pdf, so the sources of one run need distinct names.
            return result.Outputs.Single(output => Path.GetFileName(output.Path).StartsWith(source + "_") && output.Path.EndsWith(".pdf")).Path;
        }

        [Fact]
        public async Task WordAndExcelFilesBecomePdfsWithTheirPages()
        {
            var result = await session.ExecuteAsync("officeToPdf", new Dictionary<string, object> { { "officeBackend", "auto" } },
                new[] { Docx("报告.docx", 3), Xlsx("table.xlsx", 2) }, null, CancellationToken.None);
            // An empty Error means no file failed; the page counts then show the docx's page
            // breaks and the xlsx's one page per sheet carried through.
            Assert.Equal("", result.Error);
            Assert.Equal(3, Pages(Output(result, "报告")));
            Assert.Equal(2, Pages(Output(result, "table")));
        }

        [Fact]
        public async Task TheOfficeDpiSettingLimitsTheImagesOfTheConvertedPdf()
        {
            // A Word (RTF) document with a 2400-pixel-wide picture shown 3 inches wide.
            string picture = Image("picture.png", 2400, 1200, new System.Drawing.Rectangle(0, 0, 1200, 600), System.Drawing.Color.Blue), rtf = Path.Combine(root, "in", "photo.rtf");
            // In the RTF picture, picw/pich give 2400x1200 pixels and picwgoal 4320 twips is 3
            // inches at 1440 twips per inch; the PNG bytes go in as hex, with BitConverter's
            // dashes removed.
            File.WriteAllText(rtf, @"{\rtf1{\pict\pngblip\picw2400\pich1200\picwgoal4320\pichgoal2160 " + BitConverter.ToString(File.ReadAllBytes(picture)).Replace("-", "") + "}}");
            // Converts with LibreOffice at the given DPI setting, dumps the PDF with qpdf --json
            // and returns the largest /Width found, that is the widest image object.
            Func<string, Task<int>> imageWidth = async dpi =>
            {
                session.SetOfficeDpi(dpi);
                var result = await session.ExecuteAsync("officeToPdf", new Dictionary<string, object> { { "officeBackend", "libreoffice" } }, new[] { rtf }, null, CancellationToken.None);
                string json = Qpdf("json-" + dpi + ".txt", Output(result, "photo"), "--json");
                return System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(json), "\"/Width\": (\\d+)").Cast<System.Text.RegularExpressions.Match>().Max(match => int.Parse(match.Groups[1].Value));
            };
            // The left call finishes before the right one starts, so the two runs don't overlap on
            // the shared session; only a strictly narrower image at "72" than at "0" is required.
            Assert.True(await imageWidth("72") < await imageWidth("0"));
        }

        [Fact]
        public async Task ConvertToPdfSendsEachFileToItsBackend()
        {
            string pdf = Pdf("a.pdf", 200);
            var labels = new List<string>();
            // One call with a PDF, a docx and a Markdown file; progress messages are collected
            // under a lock, as reports may arrive from more than one thread.
            var result = await session.ExecuteAsync("convertToPdf", new Dictionary<string, object> { { "officeBackend", "auto" } },
                new[] { pdf, Docx("b.docx", 2), Markdown("c.md") }, new Reported(progress => { lock (labels) labels.Add(progress.Message); }), CancellationToken.None);
            // The PDF input is published byte for byte.
            Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Output(result, "a")));
            Assert.Equal(2, Pages(Output(result, "b")));
            // The progress label names the LibreOffice backend for the docx.
            Assert.Contains("使用 LibreOffice 转换 b.docx", labels);
            // Markdown goes to the Markdown renderer, whose page libraries are not beside the tests (nor is WebView2).
            Assert.Equal(2, result.Outputs.Count);
            // The Markdown failure doesn't stop the other two files; its message opens Error with
            // the file name.
            Assert.StartsWith("c.md：Markdown 渲染组件不完整", result.Error);
        }

        [Fact]
        public async Task MarkdownIsRefusedWhenTheFeatureIsOff()
        {
            // With the flag off, markdownPdf fails with the message below and produces no output.
            session.MarkdownFeatureEnabled = false;
            var result = await session.ExecuteAsync("markdownPdf", new Dictionary<string, object>(), new[] { Markdown("a.md") }, null, CancellationToken.None);
            Assert.Equal("Markdown 功能已关闭，可在设置的功能管理中开启。", result.Error);
            Assert.Empty(result.Outputs);
        }
    }
}
