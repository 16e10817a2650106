/*
 * Converts .pptx presentations through one async entry point. ConvertAsync checks the source, then
 * takes one of three paths: it runs a package tool (recompression, or clearing document properties
 * on a copy); it renders every slide with SkiaSharp to a PDF or to one image per slide; or it
 * extracts slide text into a RichDocument that shared writers turn into DOCX, Markdown or plain
 * text. Rendering draws the master, layout and slide shape trees in that order, resolving
 * positions, theme colors and fonts through the slide's layout, master and theme parts. A separate
 * static builder does the reverse, writing a minimal presentation package with one full-slide PNG
 * per slide. Positions stored in EMU are turned into points through one shared constant.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using TaldeBex.Models;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace TaldeBex.Services.Converters;

/// <summary>
/// PowerPoint (.pptx): slides desenhados com SkiaSharp (PDF vetorial, PNG/JPG, também fora do
/// Windows), texto extraído para o modelo rico (DOCX/MD/TXT), ferramentas compress/metadata, e
/// a montagem de um PPTX a partir de imagens de páginas (PDF → PPTX).
/// </summary>
public class PresentationConverter : IFileConverter
{
    /// <summary>
    /// EMU per typographic point (914400 EMU per inch divided by 72). Every position, size and line
    /// width read from the file is divided by it, so 12192000 EMU becomes 960 pt.
    /// </summary>
    private const float EmuPerPt = 12700f;

    /// <summary>
    /// Accepts legacy .ppt too, so such files reach ConvertAsync, which answers them with a failed
    /// result asking for .pptx.
    /// </summary>
    public bool CanHandle(string extension, FileCategory category)
        => category == FileCategory.Presentation || extension.ToLowerInvariant() is ".pptx" or ".ppt";

    public async Task<ConversionResult> ConvertAsync(string sourcePath, WheelSlice targetSlice, UserSettings settings)
    {
        // The timer covers the whole job, and each return path stops it before copying Elapsed
        // into the result.
        var sw = Stopwatch.StartNew();
        // Read before the try, like the other converters: a missing source makes this throw.
        long originalSize = new FileInfo(sourcePath).Length;

        try
        {
            // Work runs on the thread pool. Any exception thrown inside, including the
            // NotSupportedException ones below, surfaces at this await and becomes the failed
            // result in the catch.
            return await Task.Run(() =>
            {
                var dir = ImageConverter.ResolveOutputDir(sourcePath, settings);
                string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                string ext = Path.GetExtension(sourcePath).ToLowerInvariant();
                // O .ppt binário (PowerPoint 97-2003) não é lido pelo OpenXml.
                if (ext != ".pptx")
                    throw new NotSupportedException($"Formato de origem {ext} (PowerPoint binário) não é suportado. Salve a apresentação como .pptx.");

                string outputPath;
                // Tool slices keep the .pptx format and only get a suffixed name; every other
                // slice is a format conversion chosen by TargetExtension.
                if (targetSlice.Type == SliceType.Tool)
                {
                    string toolId = targetSlice.Id.ToLowerInvariant();
                    // Only two tool ids are recognized, compared case-insensitively; any other id
                    // fails the conversion.
                    if (toolId is not ("compress" or "metadata"))
                        throw new NotSupportedException($"Ferramenta '{targetSlice.Id}' não suportada para PPTX.");
                    // The path is made unique unless OverwriteExisting is set, and the suffix
                    // marks which tool produced the file.
                    outputPath = ImageConverter.GetUniqueFilePath(dir, baseName + (toolId == "compress" ? "_compressed" : "_anonymized"), ext, settings.OverwriteExisting);
                    if (toolId == "compress")
                    {
                        // Compression delegates to the shared zip repacker, reading the source and
                        // writing the new path.
                        SpreadsheetConverter.RepackZipOptimal(sourcePath, outputPath);
                    }
                    else
                    {
                        // Edita a cópia; a apresentação original nunca é aberta para escrita.
                        File.Copy(sourcePath, outputPath, true);
                        // Opened for editing, so the property changes are saved into the copy when
                        // the document is disposed at the end of this else block.
                        using var doc = PresentationDocument.Open(outputPath, true);
                        var props = doc.PackageProperties;
                        // Chained assignment sets each listed core property to the empty string;
                        // Revision is reset to "1" below rather than cleared.
                        props.Creator = props.LastModifiedBy = props.Description = props.Title = string.Empty;
                        props.Subject = props.Keywords = props.Category = string.Empty;
                        props.Revision = "1";
                    }
                }
                else
                {
                    // Normalizes the slice extension to lower case with a leading dot, so "PDF"
                    // and ".pdf" both become ".pdf".
                    string targetExt = targetSlice.TargetExtension.StartsWith(".") ? targetSlice.TargetExtension.ToLowerInvariant() : "." + targetSlice.TargetExtension.ToLowerInvariant();
                    if (targetExt is ".png" or ".jpg" or ".jpeg")
                    {
                        // Image output may be several files, so this branch builds its own result
                        // and returns early instead of using the single outputPath below.
                        var images = RenderSlidesToImages(sourcePath, dir, baseName, targetExt, settings);
                        sw.Stop();
                        // A presentation with no slides yields Success false with an empty
                        // OutputPath. OutputSizeBytes sums every written image, and BatchCount is
                        // the number of images.
                        return new ConversionResult
                        {
                            Success = images.Count > 0, SourcePath = sourcePath, OutputPath = images.FirstOrDefault() ?? string.Empty,
                            OriginalSizeBytes = originalSize, OutputSizeBytes = images.Sum(p => new FileInfo(p).Length),
                            Duration = sw.Elapsed, BatchCount = images.Count,
                            Message = $"Apresentação renderizada em {images.Count} imagens ({targetExt.TrimStart('.').ToUpperInvariant()})"
                        };
                    }

                    // Single-file targets share one unique path; each text target parses the
                    // slides again through ReadAsRichDocument.
                    outputPath = ImageConverter.GetUniqueFilePath(dir, baseName, targetExt, settings.OverwriteExisting);
                    switch (targetExt)
                    {
                        case ".pdf":
                            RenderSlidesToPdf(sourcePath, outputPath, baseName);
                            break;
                        case ".docx":
                            RichMarkupParser.WriteRichDocx(ReadAsRichDocument(sourcePath, baseName), outputPath);
                            break;
                        // Markdown and DOCX reuse the rich-document writers of the other
                        // converters, while plain text uses the local RichDocumentToText.
                        case ".md":
                            File.WriteAllText(outputPath, OfficeDocConverter.RenderRichDocumentToMarkdown(ReadAsRichDocument(sourcePath, baseName)), Encoding.UTF8);
                            break;
                        case ".txt":
                            File.WriteAllText(outputPath, RichDocumentToText(ReadAsRichDocument(sourcePath, baseName)), Encoding.UTF8);
                            break;
                        // Unknown targets throw inside the task, and the catch turns that into a
                        // failed result.
                        default:
                            throw new NotSupportedException($"Conversão de PPTX para {targetExt} não suportada.");
                    }
                }

                sw.Stop();
                // Success result for tools and single-file targets; the output size is read back
                // from disk.
                return new ConversionResult
                {
                    Success = true, SourcePath = sourcePath, OutputPath = outputPath,
                    OriginalSizeBytes = originalSize, OutputSizeBytes = new FileInfo(outputPath).Length,
                    Duration = sw.Elapsed,
                    Message = $"Apresentação processada: {Path.GetFileName(outputPath)}"
                };
            });
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Failure results carry no OutputPath or sizes. The exception message is kept as is in
            // ErrorMessage and wrapped in Message.
            return new ConversionResult
            {
                Success = false, SourcePath = sourcePath, ErrorMessage = ex.Message, Duration = sw.Elapsed,
                Message = $"Falha na conversão de apresentação: {ex.Message}"
            };
        }
    }

    // ─── PDF → PPTX ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Monta um .pptx válido com um slide por PNG, cada um com a imagem ocupando o slide inteiro
    /// (centrada, sem distorcer). O tamanho do slide segue as proporções da primeira imagem,
    /// com largura fixa de 13,333" (a do 16:9 do PowerPoint).
    /// </summary>
    public static void BuildPptxFromSlidePngs(IReadOnlyList<byte[]> slidePngs, string outputPath)
    {
        // Empty input throws at once, since there is no first image to size the slide from.
        if (slidePngs.Count == 0) throw new ArgumentException("Nenhuma página para converter em slide.", nameof(slidePngs));
        // Declares the a, r and p prefixes so every XML fragment below can be parsed by the typed
        // element constructors.
        const string ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
        // Mandatory non-visual and group properties that open every spTree. The group takes id 1,
        // which is why the picture below uses id 2.
        const string emptyTree = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
        // DecodeBounds reads only the image header, which gives width and height without decoding
        // pixels.
        var first = SKBitmap.DecodeBounds(slidePngs[0]);
        // Slide width is 960 pt and the height follows the first image's aspect ratio. Example: a
        // 1700×2200 page gives 12192000×2200/1700 ≈ 15777882 EMU, while a 4000×100 strip would
        // give 304800 and is raised to 914400. Math.Max(1, …) keeps a zero width from dividing by
        // zero.
        long cx = 12192000;
        // sldSz aceita de 1" a 56" (914400..51206400 EMU).
        long cy = Math.Clamp((long)Math.Round(cx * (double)first.Height / Math.Max(1, first.Width)), 914400, 51206400);

        // Any existing file at the path is deleted before the package is created, so the output
        // always starts empty.
        if (File.Exists(outputPath)) File.Delete(outputPath);
        using var doc = PresentationDocument.Create(outputPath, PresentationDocumentType.Presentation);
        var presPart = doc.AddPresentationPart();
        // The explicit relationship ids matter. The master's "rId1" is referenced by sldMasterId
        // in the presentation XML at the end, and the layout's "rId1" by sldLayoutId in the master
        // XML.
        var masterPart = presPart.AddNewPart<SlideMasterPart>("rId1");
        var layoutPart = masterPart.AddNewPart<SlideLayoutPart>("rId1");
        // The layout also points back to its master. Presentation and master both relate to the
        // one theme part, the master through "rId2".
        layoutPart.AddPart(masterPart);
        var themePart = masterPart.AddNewPart<ThemePart>("rId2");
        presPart.AddPart(themePart);

        // Local helpers for the theme XML. Repeat triples a style entry because the theme's fill,
        // line, effect and background style lists each need at least three entries; Clr wraps an
        // sRGB value in a named color slot.
        string Repeat(string s) => s + s + s;
        string Clr(string name, string hex) => $"<a:{name}><a:srgbClr val=\"{hex}\"/></a:{name}>";
        // phClr is the placeholder color that each style entry takes from whatever color refers to
        // it.
        const string ph = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        themePart.Theme = new A.Theme($"<a:theme {ns} name=\"Office\"><a:themeElements><a:clrScheme name=\"Office\">"
            + Clr("dk1", "000000") + Clr("lt1", "FFFFFF") + Clr("dk2", "44546A") + Clr("lt2", "E7E6E6") + Clr("accent1", "4472C4") + Clr("accent2", "ED7D31")
            + Clr("accent3", "A5A5A5") + Clr("accent4", "FFC000") + Clr("accent5", "5B9BD5") + Clr("accent6", "70AD47") + Clr("hlink", "0563C1") + Clr("folHlink", "954F72")
            + "</a:clrScheme><a:fontScheme name=\"Office\"><a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>"
            + "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme><a:fmtScheme name=\"Office\">"
            + $"<a:fillStyleLst>{Repeat(ph)}</a:fillStyleLst><a:lnStyleLst>{Repeat($"<a:ln w=\"6350\">{ph}</a:ln>")}</a:lnStyleLst>"
            + $"<a:effectStyleLst>{Repeat("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst><a:bgFillStyleLst>{Repeat(ph)}</a:bgFillStyleLst>"
            + "</a:fmtScheme></a:themeElements></a:theme>");
        // Master with an empty shape tree, the standard color map and a single layout. Master and
        // layout ids must be at least 2147483648 and distinct, so the master gets 2147483648 and
        // its layout the next value.
        masterPart.SlideMaster = new P.SlideMaster($"<p:sldMaster {ns}><p:cSld><p:spTree>{emptyTree}</p:spTree></p:cSld>"
            + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
            + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
        // Blank layout with no shapes; masterClrMapping keeps the master's color mapping.
        layoutPart.SlideLayout = new P.SlideLayout($"<p:sldLayout {ns} type=\"blank\" preserve=\"1\"><p:cSld name=\"Blank\"><p:spTree>{emptyTree}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");

        // Collects the sldId entries while slides are created, because each relationship id is
        // only known after its part is added.
        var slideIds = new StringBuilder();
        for (int i = 0; i < slidePngs.Count; i++)
        {
            // Each slide gets its own part, a relationship to the shared blank layout, and one PNG
            // image part fed from the input bytes.
            var slidePart = presPart.AddNewPart<SlidePart>();
            slidePart.AddPart(layoutPart);
            var imagePart = slidePart.AddImagePart(ImagePartType.Png);
            using (var ms = new MemoryStream(slidePngs[i])) imagePart.FeedData(ms);

            // Encaixa a imagem no slide mantendo a proporção.
            var info = SKBitmap.DecodeBounds(slidePngs[i]);
            // Fit-inside scale: the smaller ratio wins, so the whole page shows and the other axis
            // is padded. Example: a 12192000×6858000 slide and a 1080×1920 page give min(11288.9,
            // 3571.875), so w=3857625, h=6858000, x offset 4167187 and y offset 0.
            double scale = Math.Min((double)cx / Math.Max(1, info.Width), (double)cy / Math.Max(1, info.Height));
            long w = (long)(info.Width * scale), h = (long)(info.Height * scale);
            // The picture is named after its 1-based page number and embeds the image by the
            // relationship id just created. It stretches the image to its frame and locks its
            // aspect ratio.
            slidePart.Slide = new P.Slide($"<p:sld {ns}><p:cSld><p:spTree>{emptyTree}<p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"Página {i + 1}\"/>"
                + "<p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>"
                + $"<p:blipFill><a:blip r:embed=\"{slidePart.GetIdOfPart(imagePart)}\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>"
                + $"<p:spPr><a:xfrm><a:off x=\"{(cx - w) / 2}\" y=\"{(cy - h) / 2}\"/><a:ext cx=\"{w}\" cy=\"{h}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>"
                + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
            // Slide ids start at 256, the lowest value sldId allows, and rise by one per slide in
            // input order.
            slideIds.Append($"<p:sldId id=\"{256 + i}\" r:id=\"{presPart.GetIdOfPart(slidePart)}\"/>");
        }

        // Written last because it lists every slide id. The master id points at the "rId1"
        // relationship made above, sldSz carries the computed size, and the notes size is fixed at
        // 7.5×10 inches.
        presPart.Presentation = new P.Presentation($"<p:presentation {ns} saveSubsetFonts=\"1\"><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>"
            + $"<p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{cx}\" cy=\"{cy}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
    }

    // ─── Leitura dos slides ─────────────────────────────────────────────────────

    private static IEnumerable<SlidePart> SlideParts(PresentationPart presPart)
        => presPart.Presentation?.SlideIdList?.Elements<P.SlideId>()
               .Select(id => id.RelationshipId?.Value is { } rel ? presPart.GetPartById(rel) as SlidePart : null)
               .OfType<SlidePart>() ?? Enumerable.Empty<SlidePart>();

    /// <summary>
    /// Papel do texto de uma forma: títulos viram cabeçalhos; o corpo dos placeholders de
    /// conteúdo tem marcadores por padrão (herdados do mestre). Tamanhos padrão do PowerPoint.
    /// </summary>
    private static (bool IsTitle, bool Bullets, float SizePt) TextRole(P.Shape shape)
    {
        // Shapes that are not placeholders get 18 pt text without bullets.
        var ph = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
        if (ph == null) return (false, false, 18);
        var type = ph.Type?.Value;
        // Title and centered-title placeholders become headings at 40 pt.
        if (type == P.PlaceholderValues.Title || type == P.PlaceholderValues.CenteredTitle) return (true, false, 40);
        // A placeholder with no type, or of type body or object, counts as content: 24 pt with
        // bullets. Other placeholder types, such as a subtitle, get 18 pt without bullets.
        bool body = type == null || type == P.PlaceholderValues.Body || type == P.PlaceholderValues.Object;
        return (false, body, body ? 24 : 18);
    }

    /// <summary>
    /// Returns the marker for one paragraph and carries the list number through the ref counter,
    /// which the caller owns.
    /// </summary>
    private static string? ListMarker(A.ParagraphProperties? pPr, bool bulletsByDefault, ref int number)
    {
        // Auto-numbered paragraphs count up, so three in a row give "1.", "2.", "3."; the
        // numbering scheme in the XML is not read.
        if (pPr?.GetFirstChild<A.AutoNumberedBullet>() != null) return $"{++number}.";
        // Any paragraph that is not auto-numbered resets the counter, so a later numbered run
        // starts again at 1.
        number = 0;
        // An explicit buNone wins over bullets that apply by default.
        if (pPr?.GetFirstChild<A.NoBullet>() != null) return null;
        // Default bullets and an explicit character bullet both render as "•"; the bullet
        // character in the XML is not read.
        return bulletsByDefault || pPr?.GetFirstChild<A.CharacterBullet>() != null ? "•" : null;
    }

    /// <summary>Texto e propriedades de cada run do parágrafo; quebras de linha vêm como "\n".</summary>
    private static IEnumerable<(string Text, A.RunProperties? Props)> Runs(A.Paragraph para)
    {
        // Walks children in document order so breaks stay between the runs around them. Paragraph
        // properties and end-of-paragraph properties are ignored.
        foreach (var el in para.ChildElements)
        {
            // A break becomes a "\n" piece carrying its own run properties. Runs and fields yield
            // their text, or "" when they have none.
            if (el is A.Break) yield return ("\n", el.GetFirstChild<A.RunProperties>());
            else if (el is A.Run or A.Field) yield return (el.GetFirstChild<A.Text>()?.Text ?? "", el.GetFirstChild<A.RunProperties>());
        }
    }

    /// <summary>
    /// Null when the graphic frame holds something other than a table, such as a chart, so callers
    /// skip it.
    /// </summary>
    private static A.Table? TableOf(P.GraphicFrame frame) => frame.Graphic?.GraphicData?.GetFirstChild<A.Table>();

    private static RichParagraph ToRichParagraph(A.Paragraph para, string? marker)
    {
        // The level is capped at 6 for the rich model, and a missing level means 0.
        var rp = new RichParagraph { ListMarker = marker, IndentLevel = Math.Min(6, para.ParagraphProperties?.Level?.Value ?? 0) };
        foreach (var (text, p) in Runs(para))
        {
            // Empty runs add no span; a "\n" from a break is kept as text.
            if (text.Length == 0) continue;
            // Formatting comes only from the run's own attributes, so bold or italic set on the
            // layout or master is not seen. Underline and strike count as set for any value other
            // than none.
            rp.Spans.Add(new RichSpan
            {
                Text = text, Bold = p?.Bold?.Value == true, Italic = p?.Italic?.Value == true,
                Underline = p?.Underline != null && p.Underline.Value != A.TextUnderlineValues.None,
                Strike = p?.Strike != null && p.Strike.Value != A.TextStrikeValues.NoStrike
            });
        }
        return rp;
    }

    /// <summary>
    /// Lê o texto dos slides na ordem (títulos como cabeçalhos, marcadores, tabelas, imagens),
    /// com um separador entre slides, para os escritores do modelo rico.
    /// </summary>
    internal static RichDocument ReadAsRichDocument(string pptxPath, string title)
    {
        var doc = new RichDocument { Title = title };
        // Opened read-only. Only each slide's own shape tree is read, so text on the layout or
        // master does not appear.
        using var pres = PresentationDocument.Open(pptxPath, false);
        int index = 0;
        foreach (var slide in SlideParts(pres.PresentationPart!))
        {
            // A horizontal rule goes before every slide except the first, so slides are separated
            // without a trailing rule.
            if (index++ > 0) doc.Blocks.Add(new RichHorizontalRule());
            // A slide with no content tree adds nothing beyond its separator.
            AddTreeBlocks(doc, slide.Slide?.CommonSlideData?.ShapeTree, slide);
        }
        return doc;
    }

    private static void AddTreeBlocks(RichDocument doc, OpenXmlElement? tree, SlidePart slide)
    {
        // Only the element kinds below produce blocks; connectors, graphic frames without a table
        // and anything else are ignored.
        foreach (var el in tree?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
        {
            switch (el)
            {
                case P.Shape shape when shape.TextBody != null:
                {
                    // Only the title flag and the bullet default are used here; the point size
                    // matters only for drawing.
                    var (isTitle, bullets, _) = TextRole(shape);
                    // One counter per shape, so numbering restarts in each text box.
                    int number = 0;
                    foreach (var para in shape.TextBody.Elements<A.Paragraph>())
                    {
                        var rp = ToRichParagraph(para, ListMarker(para.ParagraphProperties, bullets && !isTitle, ref number));
                        // Paragraphs holding only whitespace are dropped, so blank lines inside a
                        // text box do not reach the output.
                        if (string.IsNullOrWhiteSpace(string.Concat(rp.Spans.Select(s => s.Text)))) continue;
                        // Title paragraphs become level-1 headings with no list marker.
                        if (isTitle) { rp.HeadingLevel = 1; rp.ListMarker = null; }
                        doc.Blocks.Add(rp);
                    }
                    break;
                }
                // Pictures the decoder cannot read fail the pattern and add nothing. Decoded ones
                // are re-encoded as PNG, so every image block has one format.
                case P.Picture pic when LoadPicture(pic, slide) is { } bmp:
                    using (bmp)
                    using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        // The display size in points comes from the picture's own extents; a
                        // picture without a transform gets 0×0.
                        var ext = pic.ShapeProperties?.Transform2D?.Extents;
                        doc.Blocks.Add(new RichImageBlock
                        {
                            PngBytes = data.ToArray(),
                            WidthPt = (ext?.Cx?.Value ?? 0) / EmuPerPt, HeightPt = (ext?.Cy?.Value ?? 0) / EmuPerPt
                        });
                    }
                    break;
                case P.GraphicFrame frame when TableOf(frame) is { } tbl:
                {
                    var rt = new RichTable();
                    // Column weights are the raw grid widths in EMU, or 1 for a column without a
                    // width.
                    rt.ColumnWeights.AddRange(tbl.TableGrid?.Elements<A.GridColumn>().Select(c => (double)(c.Width?.Value ?? 1)) ?? Enumerable.Empty<double>());
                    // With the firstRow flag, only the first row is a header, checked by the row
                    // count when each row is created.
                    bool headerRow = tbl.TableProperties?.FirstRow?.Value == true;
                    foreach (var row in tbl.Elements<A.TableRow>())
                    {
                        var rr = new RichTableRow { IsHeader = headerRow && rt.Rows.Count == 0 };
                        // Cells covered by a horizontal merge are dropped; the cell that starts
                        // the merge carries the width as ColSpan from gridSpan, at least 1.
                        foreach (var cell in row.Elements<A.TableCell>().Where(c => c.HorizontalMerge?.Value != true))
                        {
                            var rc = new RichTableCell { IsHeader = rr.IsHeader, ColSpan = Math.Max(1, cell.GridSpan?.Value ?? 1) };
                            // Each cell has its own numbering counter and never gets default
                            // bullets.
                            int n = 0;
                            rc.Paragraphs.AddRange(cell.TextBody?.Elements<A.Paragraph>().Select(p => ToRichParagraph(p, ListMarker(p.ParagraphProperties, false, ref n))) ?? Enumerable.Empty<RichParagraph>());
                            rr.Cells.Add(rc);
                        }
                        rt.Rows.Add(rr);
                    }
                    doc.Blocks.Add(rt);
                    break;
                }
                case P.GroupShape group:
                    // Group children are read in place as if they sat on the slide, since group
                    // transforms do not matter for text.
                    AddTreeBlocks(doc, group, slide);
                    break;
            }
        }
    }

    private static string RichDocumentToText(RichDocument doc)
    {
        var sb = new StringBuilder();
        // Blocks are emitted in order. Each table row becomes one line with cells separated by
        // tabs and a cell's paragraphs joined by spaces, each slide separator becomes an empty
        // line, and images and heading levels leave no trace.
        foreach (var block in doc.Blocks)
        {
            // Two spaces per indent level, then the marker and a space, so a level-1 numbered item
            // reads "  1. text".
            if (block is RichParagraph p)
                sb.AppendLine(new string(' ', p.IndentLevel * 2) + (p.ListMarker != null ? p.ListMarker + " " : "") + string.Concat(p.Spans.Select(s => s.Text)));
            else if (block is RichTable t)
                foreach (var row in t.Rows)
                    sb.AppendLine(string.Join("\t", row.Cells.Select(c => string.Join(" ", c.Paragraphs.Select(cp => string.Concat(cp.Spans.Select(s => s.Text)))))));
            else if (block is RichHorizontalRule)
                sb.AppendLine();
        }
        return sb.ToString();
    }

    // ─── Renderização (SkiaSharp, em pontos) ────────────────────────────────────

    private static (float W, float H) SlideSizePt(PresentationPart presPart)
    {
        // Falls back to 12192000×6858000 EMU, which is 960×540 pt, when the presentation states no
        // size.
        var size = presPart.Presentation?.SlideSize;
        return ((size?.Cx?.Value ?? 12192000) / EmuPerPt, (size?.Cy?.Value ?? 6858000) / EmuPerPt);
    }

    /// <summary>PDF vetorial (texto selecionável), uma página do tamanho do slide por slide.</summary>
    private static void RenderSlidesToPdf(string pptxPath, string outputPath, string title)
    {
        using var pres = PresentationDocument.Open(pptxPath, false);
        var presPart = pres.PresentationPart!;
        // Every page uses the single presentation size.
        var (w, h) = SlideSizePt(presPart);
        using var stream = File.Create(outputPath);
        // The page canvas works in points, the same unit DrawSlide uses, so no scaling is needed.
        using var pdf = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = title, Creator = "Órbita Docs" });
        foreach (var slide in SlideParts(presPart))
        {
            // Each page is ended before the next begins, and Close finishes the PDF after the last
            // slide.
            DrawSlide(pdf.BeginPage(w, h), slide);
            pdf.EndPage();
        }
        pdf.Close();
    }

    /// <summary>Uma imagem por slide, com 1800 px de largura como as outras renderizações de documento.</summary>
    private static List<string> RenderSlidesToImages(string pptxPath, string dir, string baseName, string targetExt, UserSettings settings)
    {
        using var pres = PresentationDocument.Open(pptxPath, false);
        var presPart = pres.PresentationPart!;
        var (w, h) = SlideSizePt(presPart);
        // The output width is fixed at 1800 px, and the scale maps points to pixels. Example: a
        // 960 pt wide slide gives 1.875, so a 540 pt height becomes Math.Round(1012.5) = 1012 px
        // under banker's rounding.
        float scale = 1800f / w;
        bool isJpg = targetExt is ".jpg" or ".jpeg";
        // Materialized because the slide count decides the file naming.
        var slides = SlideParts(presPart).ToList();
        var paths = new List<string>();
        for (int i = 0; i < slides.Count; i++)
        {
            // The height is at least 1 px. The bitmap is not cleared here because DrawSlide starts
            // with Clear.
            using var bmp = new SKBitmap((int)Math.Round(w * scale), Math.Max(1, (int)Math.Round(h * scale)));
            // The canvas is disposed before encoding, so all drawing has reached the bitmap.
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Scale(scale);
                DrawSlide(canvas, slides[i]);
            }
            // A single slide keeps the base name, while several slides get "_slide_N" with N
            // counted from 1. A ".jpeg" target still writes ".jpg".
            string path = ImageConverter.GetUniqueFilePath(dir, slides.Count == 1 ? baseName : $"{baseName}_slide_{i + 1}", isJpg ? ".jpg" : ".png", settings.OverwriteExisting);
            // JPEG uses the user's quality setting.
            using var data = bmp.Encode(isJpg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, isJpg ? settings.JpegQuality : 100);
            File.WriteAllBytes(path, data.ToArray());
            paths.Add(path);
        }
        return paths;
    }

    private static void DrawSlide(SKCanvas canvas, SlidePart slide)
    {
        var layout = slide.SlideLayoutPart;
        var master = layout?.SlideMasterPart;
        // The background comes from the slide, else its layout, else the master; the first that
        // defines one wins.
        var background = new[] { slide.Slide?.CommonSlideData, layout?.SlideLayout?.CommonSlideData, master?.SlideMaster?.CommonSlideData }
            .Select(c => c?.Background).FirstOrDefault(b => b != null);
        // An explicit bgPr fill is used, otherwise the bgRef style color, and the page is white if
        // neither resolves. Clear paints every pixel, which the image renderer relies on.
        canvas.Clear((background?.BackgroundProperties is { } bgPr ? FillColor(bgPr, slide) : ColorOf(background?.BackgroundStyleReference, slide)) ?? SKColors.White);
        // Formas do mestre e do layout (não placeholders) aparecem por trás das do slide.
        foreach (var tree in new[] { master?.SlideMaster?.CommonSlideData?.ShapeTree, layout?.SlideLayout?.CommonSlideData?.ShapeTree })
            DrawTree(canvas, tree, slide, placeholders: false);
        // Slide shapes, placeholders included, are drawn last, so they cover the inherited
        // artwork.
        DrawTree(canvas, slide.Slide?.CommonSlideData?.ShapeTree, slide, placeholders: true);
    }

    private static SKRect? RectOf(A.Point2DType? off, A.PositiveSize2DType? ext)
    {
        // Null when position or size is missing, and callers then skip the element.
        if (off == null || ext == null) return null;
        // Example: an offset of 914400 EMU becomes 72 pt.
        float x = (off.X?.Value ?? 0) / EmuPerPt, y = (off.Y?.Value ?? 0) / EmuPerPt;
        return SKRect.Create(x, y, (ext.Cx?.Value ?? 0) / EmuPerPt, (ext.Cy?.Value ?? 0) / EmuPerPt);
    }

    /// <summary>Posição da forma; placeholders sem xfrm herdam a do layout ou do mestre (mesmo idx ou tipo).</summary>
    private static (SKRect? Rect, int Rotation) Placement(A.Transform2D? xfrm, P.PlaceholderShape? ph, SlidePart slide)
    {
        // A shape with its own offset uses its own frame and rotation.
        if (xfrm?.Offset != null) return (RectOf(xfrm.Offset, xfrm.Extents), xfrm.Rotation?.Value ?? 0);
        // A non-placeholder without a transform cannot be placed.
        if (ph == null) return (null, 0);
        // The layout is searched before the master, so the closer definition wins.
        var trees = new[] { slide.SlideLayoutPart?.SlideLayout?.CommonSlideData?.ShapeTree, slide.SlideLayoutPart?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree };
        foreach (var tree in trees)
        {
            // Only top-level shapes with an explicit offset are candidates; shapes inside groups
            // are not searched.
            var shapes = tree?.Elements<P.Shape>().Where(s => s.ShapeProperties?.Transform2D?.Offset != null).ToList() ?? new();
            // An index match comes first, so slide placeholder idx 1 takes the frame of the layout
            // shape with idx 1. Otherwise the first placeholder of the same type is used, with a
            // missing type counting as body.
            var match = shapes.FirstOrDefault(s => ph.Index != null && s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Index?.Value == ph.Index.Value)
                ?? shapes.FirstOrDefault(s => s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape is { } other
                    && (other.Type?.Value ?? P.PlaceholderValues.Body) == (ph.Type?.Value ?? P.PlaceholderValues.Body));
            // Inherited frames carry no rotation.
            if (match != null) return (RectOf(match.ShapeProperties!.Transform2D!.Offset, match.ShapeProperties.Transform2D.Extents), 0);
        }
        // With no match the element is not drawn.
        return (null, 0);
    }

    private static void DrawTree(SKCanvas canvas, OpenXmlElement? tree, SlidePart slide, bool placeholders)
    {
        foreach (var el in tree?.ChildElements ?? Enumerable.Empty<OpenXmlElement>())
        {
            switch (el)
            {
                case P.Shape shape:
                {
                    var ph = shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
                    // Master and layout placeholders are prompt boxes for the slide's own content,
                    // so they are skipped when placeholders is false.
                    if (ph != null && !placeholders) break;
                    var (rect, rot) = Placement(shape.ShapeProperties?.Transform2D, ph, slide);
                    if (rect is not { } r) break;
                    canvas.Save();
                    // DrawingML rotation is in 60000ths of a degree, so 5400000 turns the shape
                    // 90° about its center. The text below is drawn inside the same rotation.
                    canvas.RotateDegrees(rot / 60000f, r.MidX, r.MidY);
                    var spPr = shape.ShapeProperties;
                    // Sem preenchimento em spPr, vale a referência de estilo (formas inseridas no PowerPoint).
                    var fill = spPr?.GetFirstChild<A.NoFill>() != null ? null : FillColor(spPr, slide) ?? StyleColor(shape.ShapeStyle?.FillReference, slide);
                    // The outline follows the same rule as the fill: ln with noFill means no
                    // stroke, else the ln fill, else the style's lnRef.
                    var outline = spPr?.GetFirstChild<A.Outline>();
                    var line = outline?.GetFirstChild<A.NoFill>() != null ? null : FillColor(outline, slide) ?? StyleColor(shape.ShapeStyle?.LineReference, slide);
                    // Only ellipse and roundRect have their own drawing; every other preset, and a
                    // shape without one, is drawn as its bounding rectangle.
                    string geometry = spPr?.GetFirstChild<A.PresetGeometry>()?.Preset?.InnerText ?? "rect";
                    // The fill is painted before the outline so the stroke lies on top;
                    // DrawGeometry disposes each paint.
                    if (fill is { } f) DrawGeometry(canvas, geometry, r, new SKPaint { Color = f, IsAntialias = true });
                    // Stroke width defaults to 12700 EMU (1 pt) and never drops below 0.5 pt, so
                    // thin lines stay visible.
                    if (line is { } l)
                        DrawGeometry(canvas, geometry, r, new SKPaint { Color = l, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(0.5f, (outline?.Width?.Value ?? EmuPerPt) / EmuPerPt) });
                    if (shape.TextBody != null)
                    {
                        var (isTitle, bullets, size) = TextRole(shape);
                        // Text falls back to the shape's fontRef color, and bullets apply only to
                        // content placeholders that are not titles.
                        DrawTextBody(canvas, shape.TextBody, r, bullets && !isTitle, size, isTitle, ColorOf(shape.ShapeStyle?.FontReference, slide), slide);
                    }
                    // Restore undoes the rotation before the next element.
                    canvas.Restore();
                    break;
                }
                case P.Picture pic:
                {
                    // Pictures can be placeholders too, and they inherit frames the same way.
                    var (rect, rot) = Placement(pic.ShapeProperties?.Transform2D, pic.NonVisualPictureProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape, slide);
                    // Decoding is skipped when there is no frame; an image that cannot be decoded
                    // leaves bmp null and nothing is drawn.
                    using var bmp = rect != null ? LoadPicture(pic, slide) : null;
                    if (bmp == null) break;
                    canvas.Save();
                    canvas.RotateDegrees(rot / 60000f, rect!.Value.MidX, rect.Value.MidY);
                    // The bitmap is stretched to the frame, with linear filtering between pixels
                    // and mipmap levels.
                    using (var image = SKImage.FromBitmap(bmp)) canvas.DrawImage(image, rect.Value, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    canvas.Restore();
                    break;
                }
                // A connector is drawn as a straight line between opposite corners of its box,
                // whatever its preset shape.
                case P.ConnectionShape cxn when cxn.ShapeProperties?.Transform2D is { } xfrm && RectOf(xfrm.Offset, xfrm.Extents) is { } r:
                {
                    var outline = cxn.ShapeProperties.GetFirstChild<A.Outline>();
                    // The color comes from the outline fill or the style's lnRef; with no color
                    // nothing is drawn.
                    if ((FillColor(outline, slide) ?? StyleColor(cxn.ShapeStyle?.LineReference, slide)) is not { } color) break;
                    bool flipV = xfrm.VerticalFlip?.Value == true, flipH = xfrm.HorizontalFlip?.Value == true;
                    using var paint = new SKPaint { Color = color, IsAntialias = true, StrokeWidth = Math.Max(0.5f, (outline?.Width?.Value ?? EmuPerPt) / EmuPerPt) };
                    // The flips choose the corners: flipH alone runs the line from top-right to
                    // bottom-left.
                    canvas.DrawLine(flipH ? r.Right : r.Left, flipV ? r.Bottom : r.Top, flipH ? r.Left : r.Right, flipV ? r.Top : r.Bottom, paint);
                    break;
                }
                // The table is placed at the frame's position, with row and column sizes taken
                // from the table itself.
                case P.GraphicFrame frame when TableOf(frame) is { } tbl && RectOf(frame.Transform?.Offset, frame.Transform?.Extents) is { } r:
                    DrawTable(canvas, tbl, r, slide);
                    break;
                case P.GroupShape group when group.GroupShapeProperties?.TransformGroup is { } tg
                                            && RectOf(tg.Offset, tg.Extents) is { } outer && RectOf(tg.ChildOffset, tg.ChildExtents) is { } inner:
                    // Coordenadas dos filhos: do retângulo "filho" para o retângulo real do grupo.
                    canvas.Save();
                    // Maps the child coordinate space onto the group's frame. Example: a group at
                    // (100,50) sized 200×100 with child space (0,0) sized 400×200 scales by 0.5,
                    // so a child at (200,100) lands at (200,100) on the slide. A zero-size child
                    // space keeps scale 1, and groups without a transform are skipped whole.
                    canvas.Translate(outer.Left, outer.Top);
                    canvas.Scale(inner.Width > 0 ? outer.Width / inner.Width : 1, inner.Height > 0 ? outer.Height / inner.Height : 1);
                    canvas.Translate(-inner.Left, -inner.Top);
                    // The placeholders flag passes through, so groups on the master or layout
                    // still hide their placeholders.
                    DrawTree(canvas, group, slide, placeholders);
                    canvas.Restore();
                    break;
            }
        }
    }

    /// <summary>
    /// Takes ownership of the paint and disposes it.
    /// </summary>
    private static void DrawGeometry(SKCanvas canvas, string geometry, SKRect r, SKPaint paint)
    {
        using (paint)
        {
            // Rounded corners use a radius of one sixth of the shorter side, e.g. 30 pt for a box
            // 180 pt tall.
            if (geometry == "ellipse") canvas.DrawOval(r, paint);
            else if (geometry == "roundRect") canvas.DrawRoundRect(r, Math.Min(r.Width, r.Height) / 6, Math.Min(r.Width, r.Height) / 6, paint);
            else canvas.DrawRect(r, paint);
        }
    }

    /// <summary>
    /// Row heights and column widths come from the table XML; the frame supplies only the top-left
    /// corner.
    /// </summary>
    private static void DrawTable(SKCanvas canvas, A.Table tbl, SKRect frame, SlidePart slide)
    {
        var widths = tbl.TableGrid?.Elements<A.GridColumn>().Select(c => (c.Width?.Value ?? 0) / EmuPerPt).ToList() ?? new();
        // Every drawn cell gets the same thin gray border, whatever the table's own border
        // settings.
        using var border = new SKPaint { Color = new SKColor(0x9C, 0xA3, 0xAF), Style = SKPaintStyle.Stroke, StrokeWidth = 0.75f, IsAntialias = true };
        float y = frame.Top;
        foreach (var row in tbl.Elements<A.TableRow>())
        {
            // A missing row height gives a zero-height row.
            float x = frame.Left, rowH = (row.Height?.Value ?? 0) / EmuPerPt;
            int col = 0;
            foreach (var cell in row.Elements<A.TableCell>())
            {
                // A spanning cell's width is the sum of the grid columns it covers, e.g. gridSpan
                // 2 starting at column 1 sums columns 1 and 2.
                int span = Math.Max(1, cell.GridSpan?.Value ?? 1);
                float cellW = widths.Skip(col).Take(span).Sum();
                col += span;
                // The column index also advances for merged-away cells, which keeps later cells on
                // their grid columns, but those cells take no space and draw nothing.
                if (cell.HorizontalMerge?.Value == true) continue;
                var rect = SKRect.Create(x, y, cellW, rowH);
                x += cellW;
                // The cell fill comes from tcPr only; table styles are not applied.
                if (FillColor(cell.TableCellProperties, slide) is { } fill)
                    using (var paint = new SKPaint { Color = fill }) canvas.DrawRect(rect, paint);
                canvas.DrawRect(rect, border);
                // Cell text is 18 pt by default, without bullets or a style color.
                if (cell.TextBody != null) DrawTextBody(canvas, cell.TextBody, rect, false, 18, false, null, slide);
            }
            y += rowH;
        }
    }

    /// <summary>
    /// One drawable fragment, such as a word with its trailing whitespace, a marker or a line
    /// break, with its resolved font, color and measured width.
    /// </summary>
    private sealed record Piece(string Text, SKFont Font, SKColor Color, float Width);

    /// <summary>
    /// Quebra e desenha o texto de uma caixa: fonte, tamanho, negrito/itálico e cor por run,
    /// marcadores com recuo por nível, alinhamento do parágrafo e ancoragem vertical.
    /// </summary>
    private static void DrawTextBody(SKCanvas canvas, OpenXmlElement txBody, SKRect box, bool bullets, float defaultSize, bool isTitle, SKColor? styleColor, SlidePart slide)
    {
        // Cor do run, senão a do fontRef do estilo da forma (ex.: texto branco nas formas do PowerPoint).
        SKColor TextColor(OpenXmlElement? rPr) => FillColor(rPr, slide) ?? styleColor ?? SKColors.Black;
        // Default insets are 91440 EMU (7.2 pt) left and right and 45720 EMU (3.6 pt) top and
        // bottom.
        var bodyPr = txBody.GetFirstChild<A.BodyProperties>();
        box = new SKRect(box.Left + (bodyPr?.LeftInset?.Value ?? 91440) / EmuPerPt, box.Top + (bodyPr?.TopInset?.Value ?? 45720) / EmuPerPt,
                         box.Right - (bodyPr?.RightInset?.Value ?? 91440) / EmuPerPt, box.Bottom - (bodyPr?.BottomInset?.Value ?? 45720) / EmuPerPt);
        // normAutofit fontScale is in thousandths of a percent, so 62500 shrinks every size to
        // 62.5%.
        float fontScale = (bodyPr?.GetFirstChild<A.NormalAutoFit>()?.FontScale?.Value ?? 100000) / 100000f;
        var fontScheme = slide.SlideLayoutPart?.SlideMasterPart?.ThemePart?.Theme?.ThemeElements?.FontScheme;
        // Titles use the theme's major Latin font and other text the minor one, with Arial when
        // the theme names none.
        string defaultFamily = (isTitle ? fontScheme?.MajorFont?.LatinFont?.Typeface?.Value : fontScheme?.MinorFont?.LatinFont?.Typeface?.Value) ?? "Arial";
        // Every SKFont created here is kept so all can be disposed after drawing, because pieces
        // keep using them until then.
        var fonts = new List<SKFont>();
        // Lines from all paragraphs are laid out first, so vertical anchoring can use the total
        // height.
        var lines = new List<(List<Piece> Pieces, float Indent, float Height, string Align)>();
        int number = 0;

        foreach (var para in txBody.Elements<A.Paragraph>())
        {
            var pPr = para.ParagraphProperties;
            var runs = Runs(para).ToList();
            // Uses the first run that has properties, else endParaRPr; they style the marker and
            // set the height of an empty line.
            var firstProps = runs.Select(r => r.Props).FirstOrDefault(p => p != null) ?? para.GetFirstChild<A.EndParagraphRunProperties>() as OpenXmlElement;
            SKFont FontFor(OpenXmlElement? rPr)
            {
                // Run properties and endParaRPr share this base type, so both are read here; any
                // other element gives defaults.
                var props = rPr as A.TextCharacterPropertiesType;
                // Typefaces starting with "+" are theme references such as +mn-lt and resolve here
                // to the default family.
                string family = props?.GetFirstChild<A.LatinFont>()?.Typeface?.Value is { } tf && !tf.StartsWith("+") ? tf : defaultFamily;
                var style = new SKFontStyle(props?.Bold?.Value == true ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                                            SKFontStyleWidth.Normal, props?.Italic?.Value == true ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                // Família ausente (ex.: Calibri fora do Windows) cai para Arial, mantendo negrito/itálico.
                var font = new SKFont(SKFontManager.Default.MatchFamily(family, style) ?? SKTypeface.FromFamilyName("Arial", style), (props?.FontSize?.Value / 100f ?? defaultSize) * fontScale);
                // sz is in hundredths of a point, so 2400 gives 24 pt before fontScale.
                fonts.Add(font);
                return font;
            }

            // Only paragraphs with visible text get a marker and touch the counter, so an empty
            // paragraph between numbered items does not restart the count.
            bool hasText = runs.Any(r => !string.IsNullOrWhiteSpace(r.Text));
            string? marker = hasText ? ListMarker(pPr, bullets, ref number) : null;
            // Each level indents 27 pt.
            float indent = (pPr?.Level?.Value ?? 0) * 27f;
            // Only "ctr" and "r" are acted on below; anything else, justified included, is drawn
            // left aligned.
            string align = pPr?.Alignment?.InnerText ?? "l";
            var pieces = new List<Piece>();
            if (marker != null)
            {
                var font = FontFor(firstProps);
                // The marker's width includes its trailing space.
                pieces.Add(new Piece(marker + " ", font, TextColor(firstProps), font.MeasureText(marker + " ")));
            }
            foreach (var (text, props) in runs)
            {
                var font = FontFor(props);
                var color = TextColor(props);
                // The lookbehind split keeps whitespace attached to the preceding word, so "Hello
                // big world" gives "Hello ", "big ", "world". A break piece has zero width.
                foreach (var word in Regex.Split(text, @"(?<=\s)").Where(s => s.Length > 0))
                    pieces.Add(new Piece(word, font, color, word == "\n" ? 0 : font.MeasureText(word)));
            }

            // Made even when unused, for the height of an empty line.
            var emptyFont = FontFor(firstProps);
            var current = new List<Piece>();
            float width = 0;
            void Flush()
            {
                // Line height is 1.2 times the largest font on the line, so a 24 pt line is 28.8
                // pt tall.
                lines.Add((current, indent, (current.Count > 0 ? current.Max(p => p.Font.Size) : emptyFont.Size) * 1.2f, align));
                current = new List<Piece>();
                width = 0;
            }
            foreach (var piece in pieces)
            {
                // A break ends the line, and an empty line still gets its height.
                if (piece.Text == "\n") { Flush(); continue; }
                // A new line starts only before a visible word, when the line already has content
                // and would pass the box width less the indent. A word wider than the box stays on
                // its own line and overflows, and whitespace never starts a line.
                if (current.Count > 0 && width + piece.Width > box.Width - indent && !string.IsNullOrWhiteSpace(piece.Text)) Flush();
                current.Add(piece);
                width += piece.Width;
            }
            // Every paragraph ends its last line, so an empty paragraph still takes one line of
            // height.
            Flush();
        }

        float total = lines.Sum(l => l.Height);
        string anchor = bodyPr?.Anchor?.InnerText ?? (isTitle ? "ctr" : "t");
        // Titles default to centered and other text to top. Example: a 200 pt box starting at
        // y=100 with 60 pt of centered text begins at 200 − 30 = 170.
        float y = anchor == "ctr" ? box.MidY - total / 2 : anchor == "b" ? box.Bottom - total : box.Top;
        foreach (var (pieces, indent, height, align) in lines)
        {
            // Espaços no fim da linha não contam para o alinhamento.
            float lineWidth = pieces.Sum(p => p.Width) - (pieces.LastOrDefault() is { } last ? last.Width - last.Font.MeasureText(last.Text.TrimEnd()) : 0);
            // Example: a 300 pt box with no indent and a 200 pt line leaves 100 pt, so "ctr"
            // shifts the line by 50 and "r" by 100.
            float free = box.Width - indent - lineWidth;
            float x = box.Left + indent + (align == "ctr" ? free / 2 : align == "r" ? free : 0);
            // The baseline sits at 80% of the line height, so a 28.8 pt line puts it 23.04 pt
            // below the line top.
            float baseline = y + height * 0.8f;
            // Pedaços seguidos do mesmo run vão num só DrawText, para o texto do PDF sair em palavras.
            for (int i = 0; i < pieces.Count;)
            {
                int j = i;
                var text = new StringBuilder();
                while (j < pieces.Count && pieces[j].Font == pieces[i].Font && pieces[j].Color == pieces[i].Color) text.Append(pieces[j++].Text);
                using var paint = new SKPaint { Color = pieces[i].Color, IsAntialias = true };
                canvas.DrawText(text.ToString(), x, baseline, SKTextAlign.Left, pieces[i].Font, paint);
                // Advances by the summed measured widths rather than measuring the joined text
                // again.
                x += pieces.Skip(i).Take(j - i).Sum(p => p.Width);
                i = j;
            }
            y += height;
        }
        // Fonts are disposed only after every line is drawn.
        fonts.ForEach(f => f.Dispose());
    }

    private static SKBitmap? LoadPicture(P.Picture pic, SlidePart slide)
    {
        // Null when the picture has no embedded relationship, or when it points to something other
        // than an image part.
        if (pic.BlipFill?.Blip?.Embed?.Value is not { } rel || slide.GetPartById(rel) is not ImagePart part) return null;
        using var stream = part.GetStream();
        using var ms = new MemoryStream();
        // Copies the part into memory so the decoder gets one byte array; both streams close on
        // return.
        stream.CopyTo(ms);
        // EMF/WMF e outros formatos que o Skia não decodifica ficam de fora.
        return SKBitmap.Decode(ms.ToArray());
    }

    /// <summary>Cor de um preenchimento sólido (ou a primeira parada de um gradiente) filho de <paramref name="parent"/>.</summary>
    private static SKColor? FillColor(OpenXmlElement? parent, SlidePart slide)
    {
        // A solid fill wins, otherwise the first gradient stop is used; any other fill kind gives
        // null.
        if (parent?.GetFirstChild<A.SolidFill>() is { } solid) return ColorOf(solid, slide);
        return ColorOf(parent?.GetFirstChild<A.GradientFill>()?.GradientStopList?.GetFirstChild<A.GradientStop>(), slide);
    }

    /// <summary>
    /// Cor DrawingML contida em <paramref name="holder"/>: RGB, cor de sistema ou cor do tema
    /// (tx1/bg1 pelo mapa padrão), com alpha e lumMod/lumOff aplicados.
    /// </summary>
    private static SKColor? ColorOf(OpenXmlElement? holder, SlidePart slide)
    {
        // Only the first sRGB, scheme or system color child counts; other DrawingML color kinds
        // give null.
        var el = holder?.ChildElements.FirstOrDefault(c => c is A.RgbColorModelHex or A.SchemeColor or A.SystemColor);
        string? hex = el switch
        {
            A.RgbColorModelHex rgb => rgb.Val?.Value,
            A.SystemColor sys => sys.LastColor?.Value,
            A.SchemeColor scheme => ThemeColor(scheme.Val?.InnerText, slide),
            _ => null
        };
        // Hex strings such as "4472C4" parse as opaque colors, and anything that fails to parse
        // gives null.
        if (hex == null || !SKColor.TryParse(hex, out var color)) return null;
        // -1 marks a modifier as absent, so a present value of 0 is still applied.
        int lumMod = el!.GetFirstChild<A.LuminanceModulation>()?.Val?.Value ?? -1, lumOff = el.GetFirstChild<A.LuminanceOffset>()?.Val?.Value ?? -1;
        int alpha = el.GetFirstChild<A.Alpha>()?.Val?.Value ?? -1;
        if (lumMod >= 0 || lumOff >= 0)
        {
            color.ToHsl(out float h, out float s, out float l);
            // Skia's lightness runs from 0 to 100, and lumMod and lumOff are in thousandths of a
            // percent. Example: l=50 with lumMod 60000 and lumOff 40000 gives 50×0.6+40 = 70.
            color = SKColor.FromHsl(h, s, Math.Clamp(l * (lumMod >= 0 ? lumMod / 100000f : 1) + (lumOff >= 0 ? lumOff / 1000f : 0), 0, 100));
        }
        // Example: alpha 50000 (50%) becomes 50000×255/100000 = 127 under integer division.
        return alpha >= 0 ? color.WithAlpha((byte)Math.Clamp(alpha * 255 / 100000, 0, 255)) : color;
    }

    /// <summary>Cor de uma referência de estilo (fillRef/lnRef); idx 0 quer dizer "sem".</summary>
    private static SKColor? StyleColor(A.StyleMatrixReferenceType? reference, SlidePart slide)
        => reference?.Index?.Value > 0 ? ColorOf(reference, slide) : null;

    private static string? ThemeColor(string? name, SlidePart slide)
    {
        // The tx and bg aliases follow the default mapping; the master's clrMap is not consulted.
        name = name switch { "tx1" => "dk1", "bg1" => "lt1", "tx2" => "dk2", "bg2" => "lt2", _ => name };
        // Looks up the slot by local name in the theme of the slide's master, and names without a
        // slot, such as phClr, give null.
        var slot = slide.SlideLayoutPart?.SlideMasterPart?.ThemePart?.Theme?.ThemeElements?.ColorScheme?.ChildElements.FirstOrDefault(c => c.LocalName == name);
        // A slot holds either an sRGB value or a system color, whose lastClr is used.
        return slot?.GetFirstChild<A.RgbColorModelHex>()?.Val?.Value ?? slot?.GetFirstChild<A.SystemColor>()?.LastColor?.Value;
    }
}
