/*
 * Converts EPUB files into plain text, Markdown, HTML, PDF or DOCX, repacks them for tool slices,
 * and can also build a new EPUB from chapter lists. ConvertAsync runs the work on a worker thread,
 * picks the route from the target slice, and reports sizes, elapsed time and outcome in a
 * ConversionResult, turning exceptions inside the worker into failed results. Every reader goes
 * through ReadEpubSpine, which locates the package file, maps spine itemrefs to zip entry paths
 * through the manifest, and falls back to all HTML entries. Text outputs use ParseChapterHtml's
 * regex flattening, while PDF and DOCX reparse each spine document into one rich document.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TaldeBex.Models;

namespace TaldeBex.Services.Converters;

/// <summary>
/// Conversões de EPUB — leitura via ZIP do formato OPF/XHTML nativo.
/// </summary>
public class EpubConverter : IFileConverter
{
    /// <summary>
    /// Either the detected category or a case-insensitive ".epub" extension is enough, so ".EPUB"
    /// matches even when the category differs.
    /// </summary>
    public bool CanHandle(string extension, FileCategory category)
        => category == FileCategory.Epub || extension.Equals(".epub", StringComparison.OrdinalIgnoreCase);

    public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
    {
        // Timing starts before Task.Run, so Duration also covers the time spent waiting for a pool
        // thread.
        var sw = Stopwatch.StartNew();
        // Runs before the try block inside the worker, so a missing source file surfaces as an
        // exception from ConvertAsync rather than as a failed ConversionResult.
        var origSize = new FileInfo(sourcePath).Length;

        return await Task.Run(() =>
        {
            try
            {
                var outDir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                var baseName = Path.GetFileNameWithoutExtension(sourcePath);

                // Tool slices never reach the format switch; the "zip" id is handed to the archive
                // converter, and any other tool id produces a repacked copy with a "_clean"
                // suffix.
                if (targetSlice.Type == SliceType.Tool)
                {
                    // Tool: re-pack compactado do EPUB
                    if (targetSlice.Id.Equals("zip", StringComparison.OrdinalIgnoreCase))
                        return SubtitleAndArchiveConverter.CompressFilesToZip(new[] { sourcePath }, settings);

                    var outPath = ImageConverter.GetUniqueFilePath(outDir, baseName + "_clean", ".epub", settings.OverwriteExisting);
                    SpreadsheetConverter.RepackZipOptimal(sourcePath, outPath);
                    sw.Stop();
                    return new ConversionResult
                    {
                        Success = true, SourcePath = sourcePath, OutputPath = outPath,
                        OriginalSizeBytes = origSize, OutputSizeBytes = new FileInfo(outPath).Length,
                        Duration = sw.Elapsed, Message = $"EPUB otimizado: {Path.GetFileName(outPath)}",
                    };
                }

                // Normalises the target extension so the switch sees one form, for example "PDF"
                // becomes ".pdf" and ".Md" becomes ".md".
                var ext = targetSlice.TargetExtension.StartsWith(".") ? targetSlice.TargetExtension.ToLowerInvariant() : "." + targetSlice.TargetExtension.ToLowerInvariant();
                var outSingleFile = ImageConverter.GetUniqueFilePath(outDir, baseName, ext, settings.OverwriteExisting);
                // The flattened chapters feed only the txt, md and html branches; pdf and docx
                // reopen the archive through ReadEpubAsRichDocument.
                var (bookTitle, chapters) = ReadEpubChapters(sourcePath);
                if (string.IsNullOrWhiteSpace(bookTitle)) bookTitle = baseName;

                switch (ext)
                {
                    case ".txt":
                        File.WriteAllText(outSingleFile, BuildPlainText(bookTitle, chapters), Encoding.UTF8);
                        break;

                    case ".md":
                        File.WriteAllText(outSingleFile, BuildMarkdown(bookTitle, chapters), Encoding.UTF8);
                        break;

                    case ".html":
                        File.WriteAllText(outSingleFile, BuildHtml(bookTitle, chapters), Encoding.UTF8);
                        break;

                    case ".pdf":
                        // Capítulos fluem no mesmo PDF, com quebras de página entre eles.
                        RichMarkupParser.WriteRichPdf(ReadEpubAsRichDocument(sourcePath, bookTitle), outSingleFile);
                        break;

                    case ".docx":
                        RichMarkupParser.WriteRichDocx(ReadEpubAsRichDocument(sourcePath, bookTitle), outSingleFile);
                        break;

                    // An unknown extension throws here and is caught below, so the caller receives
                    // Success = false with this message.
                    default:
                        throw new NotSupportedException($"Conversão de EPUB para {ext} não suportada.");
                }

                sw.Stop();
                return new ConversionResult
                {
                    Success = true, SourcePath = sourcePath, OutputPath = outSingleFile,
                    OriginalSizeBytes = origSize, OutputSizeBytes = new FileInfo(outSingleFile).Length,
                    Duration = sw.Elapsed, Message = $"EPUB convertido para {Path.GetFileName(outSingleFile)}",
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Failure results carry no OutputPath or sizes, only the message and the elapsed
                // time.
                return new ConversionResult { Success = false, SourcePath = sourcePath, ErrorMessage = ex.Message, Duration = sw.Elapsed, Message = $"Falha no EPUB: {ex.Message}" };
            }
        });
    }

    /// <summary>
    /// Cria um EPUB válido a partir de capítulos já montados.
    /// Compactação: mimetype é armazenado sem compressão (NoCompression), exigência do padrão EPUB OCF.
    /// </summary>
    public static void CreateEpub(string title, string author, IReadOnlyList<(string chapterTitle, List<string> paragraphs)> chapters, string outputPath)
    {
        // One identifier is shared by the OPF dc:identifier and the NCX dtb:uid so the two files
        // agree.
        var uuid = Guid.NewGuid().ToString();
        if (File.Exists(outputPath)) File.Delete(outputPath);

        using var fs = File.Create(outputPath);
        // Create mode writes entries sequentially in the order they are added, which is what keeps
        // mimetype first and makes the OPF come after the chapter loop that builds its manifest.
        using var zip = new ZipArchive(fs, ZipArchiveMode.Create);

        // 1) mimetype — DEVE ser a primeira entrada e NÃO pode ser comprimida.
        using (var s = zip.CreateEntry("mimetype", CompressionLevel.NoCompression).Open())
        using (var w = new StreamWriter(s, new UTF8Encoding(false)))
            w.Write("application/epub+zip");

        // 2) container.xml
        WriteEntryText(zip, "META-INF/container.xml", """
            <?xml version="1.0" encoding="UTF-8"?>
            <container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">
              <rootfiles>
                <rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/>
              </rootfiles>
            </container>
            """);

        // 3) estilo base
        WriteEntryText(zip, "OEBPS/style.css", "body { font-family: Georgia, serif; line-height: 1.65; margin: 5%; color: #1e293b; }\n"
                                              + "h1, h2 { font-family: 'Segoe UI', sans-serif; color: #0f172a; }\n"
                                              + "p { margin: 0.6em 0; text-align: justify; }");

        // With no chapters the book still gets one document, using the title as both heading and
        // sole paragraph, so the spine is never empty.
        var safeChapters = chapters.Count > 0 ? chapters : new List<(string chapterTitle, List<string> paragraphs)> { (title, new List<string> { title }) };

        var manifestItems = new StringBuilder();
        var spineItems = new StringBuilder();
        var navPoints = new StringBuilder();

        manifestItems.AppendLine("    <item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>");
        manifestItems.AppendLine("    <item id=\"css\" href=\"style.css\" media-type=\"text/css\"/>");

        for (int i = 0; i < safeChapters.Count; i++)
        {
            var (chTitle, paragraphs) = safeChapters[i];
            // Ids, file names and play order are all 1-based: i = 0 gives ch1, ch1.xhtml,
            // navPoint-1 and playOrder 1.
            var itemId = $"ch{i + 1}";
            var href = $"{itemId}.xhtml";
            // A blank chapter title becomes a numbered label, so the third chapter (i = 2) is
            // shown as "Capítulo 3" in the NCX, the page title and the h2.
            var displayTitle = string.IsNullOrWhiteSpace(chTitle) ? $"Capítulo {i + 1}" : chTitle;

            manifestItems.AppendLine($"    <item id=\"{itemId}\" href=\"{href}\" media-type=\"application/xhtml+xml\"/>");
            spineItems.AppendLine($"    <itemref idref=\"{itemId}\"/>");
            navPoints.AppendLine($"    <navPoint id=\"navPoint-{i + 1}\" playOrder=\"{i + 1}\"><navLabel><text>{XmlEscape(displayTitle)}</text></navLabel><content src=\"{href}\"/></navPoint>");

            // corpo do capítulo
            var ch = new StringBuilder();
            ch.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            ch.AppendLine("<!DOCTYPE html>");
            ch.AppendLine("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"pt\">");
            ch.AppendLine($"<head><title>{XmlEscape(displayTitle)}</title><link rel=\"stylesheet\" type=\"text/css\" href=\"style.css\"/></head>");
            ch.AppendLine("<body>");
            ch.AppendLine($"  <h2>{XmlEscape(displayTitle)}</h2>");
            foreach (var p in paragraphs)
            {
                // Blank paragraphs are skipped so no empty p elements are emitted.
                if (string.IsNullOrWhiteSpace(p)) continue;
                ch.AppendLine($"  <p>{XmlEscape(p)}</p>");
            }
            ch.AppendLine("</body></html>");

            WriteEntryText(zip, $"OEBPS/{href}", ch.ToString());
        }

        // A blank author, or one equal to the fixed name checked here, is replaced by the same
        // fixed name written as publisher.
        var safeAuthor = string.IsNullOrWhiteSpace(author) || author.Equals("TaldeBex", StringComparison.OrdinalIgnoreCase) ? "Órbita Docs" : author;

        // 4) content.opf
        WriteEntryText(zip, "OEBPS/content.opf", $$"""
            <?xml version="1.0" encoding="UTF-8"?>
            <package xmlns="http://www.idpf.org/2007/opf" unique-identifier="BookId" version="2.0">
              <metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
                <dc:title>{{XmlEscape(title)}}</dc:title>
                <dc:creator>{{XmlEscape(safeAuthor)}}</dc:creator>
                <dc:publisher>Órbita Docs</dc:publisher>
                <dc:language>pt</dc:language>
                <dc:identifier id="BookId">urn:uuid:{{uuid}}</dc:identifier>
              </metadata>
              <manifest>
            {{manifestItems}}  </manifest>
              <spine toc="ncx">
            {{spineItems}}  </spine>
            </package>
            """);

        // 5) toc.ncx (navegação legada, mantém compatibilidade com leitores antigos)
        WriteEntryText(zip, "OEBPS/toc.ncx", $$"""
            <?xml version="1.0" encoding="UTF-8"?>
            <ncx xmlns="http://www.daisy.org/z3986/2005/ncx/" version="2005-1">
              <head><meta name="dtb:uid" content="urn:uuid:{{uuid}}"/></head>
              <docTitle><text>{{XmlEscape(title)}}</text></docTitle>
              <navMap>
            {{navPoints}}  </navMap>
            </ncx>
            """);
    }

    // ────────────────────────────────────────────────────────────────────
    // Leitura de EPUB existente
    // ────────────────────────────────────────────────────────────────────

    public static (string bookTitle, List<(string chapterTitle, List<string> paragraphs)> chapters) ReadEpubChapters(string epubPath)
    {
        // The archive stays open for the whole method because each spine entry is read from it in
        // turn.
        using var zip = ZipFile.OpenRead(epubPath);

        var (bookTitle, spinePaths) = ReadEpubSpine(zip, epubPath);

        var chapters = new List<(string, List<string>)>();
        // The counter only advances for entries that exist, so fallback titles follow the order of
        // found documents, and a chapter dropped at the filter below still consumes its number.
        int idx = 1;
        foreach (var entryPath in spinePaths)
        {
            // Matching is case-insensitive because manifest hrefs and zip entry names may differ
            // in case.
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(entryPath, StringComparison.OrdinalIgnoreCase));
            if (entry is null) continue;

            using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
            var html = sr.ReadToEnd();
            var (chTitle, paragraphs) = ParseChapterHtml(html, $"Capítulo {idx}");
            idx++;
            // Documents that yield no paragraphs, such as a page holding only a heading, are left
            // out of the result.
            if (paragraphs.Count > 0) chapters.Add((chTitle, paragraphs));
        }

        return (bookTitle, chapters);
    }

    /// <summary>
    /// Converte o EPUB inteiro em um único RichDocument (engine de rich markup), preservando
    /// a formatação de todo o texto real de cada capítulo — não
    /// só a estrutura de títulos/parágrafos. Usado para gerar PDF/DOCX rico.
    /// </summary>
    private static RichDocument ReadEpubAsRichDocument(string epubPath, string fallbackTitle)
    {
        using var zip = ZipFile.OpenRead(epubPath);
        var (bookTitle, spinePaths) = ReadEpubSpine(zip, epubPath);
        var title = string.IsNullOrWhiteSpace(bookTitle) ? fallbackTitle : bookTitle;

        var doc = new RichDocument { Title = title };
        // The book title opens the document as a centred, bold level-1 heading before any chapter
        // content.
        var titleBlock = new RichParagraph { HeadingLevel = 1, Align = RichAlign.Center };
        titleBlock.Spans.Add(new RichSpan { Text = title, Bold = true });
        doc.Blocks.Add(titleBlock);

        bool firstChapter = true;
        foreach (var entryPath in spinePaths)
        {
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(entryPath, StringComparison.OrdinalIgnoreCase));
            if (entry is null) continue;

            using var sr = new StreamReader(entry.Open(), Encoding.UTF8);
            var html = sr.ReadToEnd();

            var capDoc = RichMarkupParser.ParseHtml(html, title, null);
            // Spine documents that parse to no blocks are skipped and do not trigger a page break.
            if (capDoc.Blocks.Count == 0) continue;

            // The break goes before every non-first kept chapter, so breaks appear only between
            // chapters, never before the first or after the last.
            if (!firstChapter) doc.Blocks.Add(new RichPageBreak());
            firstChapter = false;

            doc.Blocks.AddRange(capDoc.Blocks);
        }

        return doc;
    }

    private static (string bookTitle, List<string> spinePaths) ReadEpubSpine(ZipArchive zip, string epubPath)
    {
        // Used when container.xml is missing or its rootfile has no full-path.
        var opfPath = "OEBPS/content.opf";
        var containerEntry = zip.GetEntry("META-INF/container.xml");
        if (containerEntry is not null)
        {
            using var s = containerEntry.Open();
            var doc = System.Xml.Linq.XDocument.Load(s);
            // Elements are matched by local name, so the container namespace does not matter; only
            // the first rootfile is used.
            var rootfile = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile");
            var fp = rootfile?.Attribute("full-path")?.Value;
            if (!string.IsNullOrWhiteSpace(fp)) opfPath = fp;
        }

        // Starts with the file name so a package without a non-blank title still has one.
        var bookTitle = Path.GetFileNameWithoutExtension(epubPath);
        var spinePaths = new List<string>();

        var opfEntry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(opfPath, StringComparison.OrdinalIgnoreCase));
        if (opfEntry is not null)
        {
            // Spine hrefs are relative to the package file's folder: "OEBPS/content.opf" gives
            // "OEBPS", a root-level package gives "", and any backslashes from Path are turned
            // back into zip-style slashes.
            var opfDir = Path.GetDirectoryName(opfEntry.FullName)?.Replace('\\', '/') ?? "";
            using var s = opfEntry.Open();
            var opf = System.Xml.Linq.XDocument.Load(s);

            // The first element named title anywhere in the package is taken, whatever its
            // namespace.
            var titleEl = opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "title");
            if (!string.IsNullOrWhiteSpace(titleEl?.Value)) bookTitle = titleEl.Value.Trim();

            // Items without an id get a random key so they can never match an idref; two items
            // sharing an id make ToDictionary throw, which ConvertAsync reports as a failed
            // result.
            var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item")
                              .ToDictionary(e => e.Attribute("id")?.Value ?? Guid.NewGuid().ToString(), e => e.Attribute("href")?.Value ?? "");

            foreach (var itemref in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
            {
                var idref = itemref.Attribute("idref")?.Value;
                // Itemrefs with no idref, an unknown id or an empty href are skipped silently.
                if (idref is null || !manifest.TryGetValue(idref, out var href) || string.IsNullOrEmpty(href)) continue;

                // Fragments are dropped and percent-escapes decoded before joining:
                // "Text/ch%201.xhtml#s2" under "OEBPS" becomes "OEBPS/Text/ch 1.xhtml".
                var decoded = Uri.UnescapeDataString(href.Split('#')[0]);
                var full = string.IsNullOrEmpty(opfDir) ? decoded : opfDir + "/" + decoded;
                spinePaths.Add(full);
            }
        }

        // Fallback: se não houver spine legível, usa todos os XHTML/HTML na ordem do arquivo.
        if (spinePaths.Count == 0)
        {
            // Without a usable spine, reading order is simply the order of entries in the zip.
            spinePaths.AddRange(zip.Entries
                .Where(e => e.FullName.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase)
                         || e.FullName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                         || e.FullName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                .Select(e => e.FullName));
        }

        return (bookTitle, spinePaths);
    }

    private static (string title, List<string> paragraphs) ParseChapterHtml(string html, string fallbackTitle)
    {
        var title = fallbackTitle;
        // The chapter title is the text of the first h1 to h3 element; otherwise the numbered
        // fallback is kept.
        var titleMatch = Regex.Match(html, @"<h[1-3][^>]*>(.*?)</h[1-3]>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (titleMatch.Success)
        {
            var t = StripTags(titleMatch.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(t)) title = t;
        }

        // Removes everything up to and including the opening body tag; if there is no body tag the
        // HTML is left unchanged.
        var body = Regex.Replace(html, @"^.*?<body[^>]*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The backreference makes a script only end at </script> and a style only at </style>,
        // removing their contents.
        body = Regex.Replace(body, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Block ends and line breaks become newlines, so each paragraph, list item or row later
        // splits onto its own line.
        body = Regex.Replace(body, @"</(p|div|h[1-6]|li|tr|blockquote)>|<br\s*/?>", "\n", RegexOptions.IgnoreCase);

        // Example: "<h2>Um</h2><p>A &amp; B</p>" yields title "Um" and paragraphs ["A & B"],
        // because lines equal to the title are dropped so the heading is not repeated; any other
        // line with the same text is dropped too.
        var paragraphs = StripTags(body)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && l != title)
            .ToList();

        return (title, paragraphs);
    }

    /// <summary>
    /// Tags are removed before entities are decoded, so encoded text such as "&amp;lt;b&amp;gt;"
    /// survives as a literal "&lt;b&gt;".
    /// </summary>
    private static string StripTags(string input)
        => WebUtility.HtmlDecode(Regex.Replace(input, @"<[^>]+>", "")).Trim();

    // ────────────────────────────────────────────────────────────────────
    // Builders de texto / HTML
    // ────────────────────────────────────────────────────────────────────

    private static string BuildPlainText(string title, List<(string, List<string>)> chapters)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title);
        // The underline matches the title length up to 60 characters, so an 80-character title
        // gets 60 '=' signs.
        sb.AppendLine(new string('=', Math.Min(60, title.Length)));
        sb.AppendLine();
        foreach (var (chTitle, paragraphs) in chapters)
        {
            sb.AppendLine(chTitle);
            sb.AppendLine();
            // Appending "\n" to each paragraph leaves a blank line between paragraphs.
            foreach (var p in paragraphs) sb.AppendLine(p + "\n");
        }
        return sb.ToString();
    }

    private static string BuildMarkdown(string title, List<(string, List<string>)> chapters)
    {
        var sb = new StringBuilder();
        // The embedded "\n" plus AppendLine leaves a blank line after each heading, which Markdown
        // needs to separate blocks.
        sb.AppendLine($"# {title}\n");
        foreach (var (chTitle, paragraphs) in chapters)
        {
            sb.AppendLine($"## {chTitle}\n");
            foreach (var p in paragraphs) sb.AppendLine(p + "\n");
        }
        return sb.ToString();
    }

    private static string BuildHtml(string title, List<(string, List<string>)> chapters)
    {
        var sb = new StringBuilder();
        // Title, chapter titles and paragraphs are all escaped, so text from the EPUB cannot
        // inject markup into the page.
        sb.AppendLine($"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{XmlEscape(title)}</title>");
        sb.AppendLine("<style>body{font-family:Georgia,serif;max-width:760px;margin:40px auto;padding:0 20px;line-height:1.7;color:#1e293b;}h1,h2{font-family:'Segoe UI',sans-serif;}</style></head><body>");
        sb.AppendLine($"<h1>{XmlEscape(title)}</h1>");
        foreach (var (chTitle, paragraphs) in chapters)
        {
            sb.AppendLine($"<h2>{XmlEscape(chTitle)}</h2>");
            foreach (var p in paragraphs) sb.AppendLine($"<p>{XmlEscape(p)}</p>");
        }
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ────────────────────────────────────────────────────────────────────
    // Helpers
    // ────────────────────────────────────────────────────────────────────

    private static void WriteEntryText(ZipArchive zip, string entryName, string content)
    {
        // Every entry except mimetype goes through here and is compressed.
        var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
        using var s = entry.Open();
        // UTF-8 without a byte-order mark; the writer is disposed before the entry stream, so its
        // buffer is flushed into the entry.
        using var w = new StreamWriter(s, new UTF8Encoding(false));
        w.Write(content);
    }

    /// <summary>
    /// Escapes &amp;, &lt;, &gt;, quotes and apostrophes; the null-coalescing turns a null input
    /// into an empty string.
    /// </summary>
    private static string XmlEscape(string s) => System.Security.SecurityElement.Escape(s) ?? string.Empty;
}
