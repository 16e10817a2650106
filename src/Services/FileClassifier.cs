/*
 * Classifies file paths into a FileCategory by extension and builds the list of WheelSlice actions
 * shown on a radial wheel for the selected files. GetSlices classifies the first file and turns a
 * mixed-type selection into a single combining ZIP action. Otherwise it takes an ordered id list
 * from the user's custom wheel in ConversionManager settings, or from the built-in defaults. Those
 * ids are looked up in a per-category catalog that GetAvailableCatalog builds fresh on each call;
 * the matches are cloned, conversions back to the source's own format are dropped, and the list is
 * capped. AssignAngles then gives each slice an equal angular sector. Tool mode and format mode
 * use separate custom maps, default lists and caps, and the file count decides which multi-file
 * actions and labels appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaldeBex.Models;

namespace TaldeBex.Services
{
    /// <summary>
    /// Every member is static and no mutable state is kept between calls; when no settings object
    /// is passed in, the settings are read from ConversionManager.Instance on each call.
    /// </summary>
    public class FileClassifier
    {
        /// <summary>
        /// Pairs each category that can have a custom wheel with its display label, ten entries in
        /// this order; Generic has no entry here.
        /// </summary>
        public static readonly (FileCategory Category, string Label)[] CustomizableCategories =
        {
            (FileCategory.Pdf, "PDF"),
            (FileCategory.Image, "Imagens"),
            (FileCategory.Document, "Word / MD / HTML"),
            (FileCategory.Spreadsheet, "Excel / CSV / JSON"),
            (FileCategory.Presentation, "PowerPoint"),
            (FileCategory.Audio, "Áudio"),
            (FileCategory.Video, "Vídeo"),
            (FileCategory.Epub, "E-Book EPUB"),
            (FileCategory.Archive, "Compactados"),
            (FileCategory.Subtitle, "Legendas"),
        };

        /// <summary>
        /// Matching ignores case because the path is lowercased first, and a null path throws at
        /// that point. Only the last extension decides, except for the two compound archive
        /// suffixes. An unknown or missing extension gives Generic, e.g. "notes" or "photo.raw".
        /// </summary>
        public static FileCategory Classify(string filePath)
        {
            var lower = filePath.ToLowerInvariant();

            // This check runs before Path.GetExtension because that call returns only the last
            // segment: "a.tgz" would otherwise fall through to Generic, and "a.tar.gz" would be
            // seen only as ".gz".
            if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
            {
                return FileCategory.Archive;
            }

            // GetExtension keeps the leading dot and returns an empty string when there is no
            // extension, and an empty string lands on the Generic arm below.
            var ext = Path.GetExtension(lower);

            return ext switch
            {
                ".pdf" => FileCategory.Pdf,
                ".epub" => FileCategory.Epub,
                ".pptx" or ".ppt" => FileCategory.Presentation,
                ".xlsx" or ".xls" or ".csv" or ".tsv" or ".ods" or ".json" => FileCategory.Spreadsheet,
                ".docx" or ".doc" or ".txt" or ".md" or ".markdown" or ".rtf" or ".html" or ".htm" => FileCategory.Document,
                ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif" or ".tiff" or ".tif" or ".ico" or ".svg" or ".heic" or ".heif" or ".avif" => FileCategory.Image,
                ".mp3" or ".m4a" or ".aac" or ".wav" or ".flac" or ".wma" or ".aiff" or ".aif" or ".ogg" or ".opus" => FileCategory.Audio,
                ".mp4" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".webm" or ".m4v" => FileCategory.Video,
                ".srt" or ".vtt" => FileCategory.Subtitle,
                ".zip" or ".tar" or ".gz" => FileCategory.Archive,
                _ => FileCategory.Generic
            };
        }

        /// <summary>
        /// Single-path form: it wraps the path in a one-element array and delegates, so the wheel
        /// is built exactly as for a selection of one file.
        /// </summary>
        public static List<WheelSlice> GetSlices(string filePath, bool isToolMode, int fileCount = 1)
        {
            return GetSlices(new[] { filePath }, isToolMode);
        }

        /// <summary>
        /// Builds the final wheel for a selection. The first file decides the category. When the
        /// list is empty, "sample.png" is used as the first file, so the Image wheel comes back.
        /// </summary>
        public static List<WheelSlice> GetSlices(IReadOnlyList<string> files, bool isToolMode)
        {
            var primary = files.Count > 0 ? files[0] : "sample.png";
            // n is at least 1, so the descriptions and multi-file variants never see a count of
            // zero.
            var n = Math.Max(1, files.Count);
            var category = Classify(primary);
            // All() returns true for an empty list, so an empty selection counts as same-type and
            // takes the normal path.
            var allSameType = files.All(f => Classify(f) == category);
            bool multiFile = files.Count > 1;
            // Files of different kinds can't share one category's actions, so such a selection
            // gets a single combining ZIP tool. A single file can never reach this branch.
            if (!allSameType && multiFile)
            {
                var mixed = new List<WheelSlice>
                {
                    new()
                    {
                        Id = "zip", Label = "ZIP",
                        ActionDescription = $"Compactar {n} arquivos em ZIP",
                        TargetExtension = ".zip", Type = SliceType.Tool,
                        IconGlyph = "▤", CombinesMultipleFiles = true
                    }
                };

                // With one slice the sector covers the whole circle: offset = -90 - 180 = -270,
                // which wraps to 90, and the end is -270 + 360 = 90, so the start and end angles
                // are equal.
                AssignAngles(mixed);
                return mixed;
            }

            // Tool wheels and format wheels are stored in separate maps on this settings object.
            var settings = ConversionManager.Instance.Settings;
            // This is true whenever a non-empty custom list is stored for this category and mode,
            // even if none of its ids pass validation and the defaults are used. Its only effect
            // here is to raise the cap to 12.
            var hasCustom = HasCustomWheel(category, isToolMode, settings);
            // The ids returned have already been checked against this category's catalog, with
            // repeats removed and at most 12 kept when they come from a custom list.
            var orderedIds = GetEffectiveSliceIds(category, isToolMode, settings, n, primary);

            // The lookup ignores case. ToDictionary throws on a repeated key, so each category's
            // catalog must keep its ids unique under this comparer.
            var catalog = GetAvailableCatalog(category, n).ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
            var slices = new List<WheelSlice>();

            // The slices follow the order of orderedIds, not the catalog order. Each one is cloned
            // before it is added, so the angles written later land on new objects.
            foreach (var id in orderedIds)
            {
                if (catalog.TryGetValue(id, out var slice))
                {
                    slices.Add(CloneSlice(slice));
                }
            }

            // Second attempt with the built-in list, for the case where none of the resolved ids
            // matched a catalog entry.
            if (slices.Count == 0)
            {
                foreach (var id in GetDefaultSliceIds(category, isToolMode, n, primary))
                {
                    if (catalog.TryGetValue(id, out var fallback))
                    {
                        slices.Add(CloneSlice(fallback));
                    }
                }
            }

            // The source extension is normalized, so aliases such as ".jpeg" and ".jpg" compare
            // equal below.
            var sourceExt = NormalizeExtension(primary);
            // The filter is skipped when there is only one slice, so this step can never empty a
            // one-action wheel.
            if (slices.Count > 1)
            {
                // This removes format conversions back to the source's own format. For photo.jpeg
                // the source is ".jpg", and the JPG slice ("x.jpg" gives ".jpg") is removed. Tools
                // and slices without a target always stay. The "x" prefix gives NormalizeExtension
                // a file name it can parse.
                var filtered = slices
                    .Where(s => s.Type != SliceType.FormatConversion ||
                                string.IsNullOrEmpty(s.TargetExtension) ||
                                NormalizeExtension("x" + s.TargetExtension) != sourceExt)
                    .ToList();

                // If every slice was filtered out, the unfiltered list is kept instead.
                if (filtered.Count > 0)
                {
                    slices = filtered;
                }
            }

            // The caps are 12 with a custom wheel, otherwise 10 in tool mode and 8 in format mode.
            // Example: a .heic image in format mode matches none of the nine image defaults, so
            // all nine survive the filter and the last one, gif, is cut. A .png loses its PNG
            // slice to the filter and keeps eight.
            var maxSlices = hasCustom ? 12 : (isToolMode ? 10 : 8);
            if (slices.Count > maxSlices)
            {
                // Take keeps the first entries in their existing order, so the ids later in the
                // list are the ones dropped.
                slices = slices.Take(maxSlices).ToList();
            }

            AssignAngles(slices);
            return slices;
        }

        /// <summary>
        /// Builds a category's wheel without real files. A count of 2 brings in the multi-file ids
        /// and combined descriptions. With no primary path, the spreadsheet tool defaults assume
        /// .xlsx. Neither the same-format filter nor the mode caps are applied; only the 12-id
        /// limit on custom lists holds.
        /// </summary>
        public static List<WheelSlice> BuildPreviewSlices(FileCategory category, bool isToolMode, UserSettings? settings = null)
        {
            settings ??= ConversionManager.Instance.Settings;
            var ids = GetEffectiveSliceIds(category, isToolMode, settings, 2);
            var catalog = GetAvailableCatalog(category, 2).ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
            var slices = new List<WheelSlice>();
            foreach (var id in ids)
            {
                if (catalog.TryGetValue(id, out var slice))
                {
                    slices.Add(CloneSlice(slice));
                }
            }

            AssignAngles(slices);
            return slices;
        }

        /// <summary>
        /// The stored list is looked up by the enum name, e.g. "Pdf". A null map, a missing key, a
        /// null list or an empty list all mean there is no custom wheel.
        /// </summary>
        public static bool HasCustomWheel(FileCategory category, bool isToolMode, UserSettings? settings = null)
        {
            settings ??= ConversionManager.Instance.Settings;
            var map = isToolMode ? settings.CustomToolWheels : settings.CustomFormatWheels;
            return map != null
                && map.TryGetValue(category.ToString(), out var ids)
                && ids != null
                && ids.Count > 0;
        }

        /// <summary>
        /// Returns the id order to use: the stored custom list when at least one of its ids exists
        /// in this category's catalog, otherwise the built-in defaults for this mode, count and
        /// path.
        /// </summary>
        public static List<string> GetEffectiveSliceIds(
            FileCategory category,
            bool isToolMode,
            UserSettings? settings = null,
            int fileCount = 1,
            string? primaryPath = null)
        {
            settings ??= ConversionManager.Instance.Settings;
            var map = isToolMode ? settings.CustomToolWheels : settings.CustomFormatWheels;
            // The catalog is built here only to collect its ids. For a given category the ids are
            // the same at any file count; the count changes only descriptions and combine flags.
            var validIds = new HashSet<string>(
                GetAvailableCatalog(category, fileCount).Select(s => s.Id),
                StringComparer.OrdinalIgnoreCase);

            if (map != null && map.TryGetValue(category.ToString(), out var custom) && custom != null && custom.Count > 0)
            {
                // Unknown ids are dropped, repeats are removed ignoring case, and at most 12 are
                // kept. Example for Image: ["PNG", "png", "bogus", "jpg"] becomes ["PNG", "jpg"],
                // and the lookup later ignores case, so "PNG" still finds png.
                var filtered = custom.Where(id => validIds.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
                if (filtered.Count > 0)
                {
                    return filtered;
                }
            }

            // This is reached with no custom list, or when a custom list had no id that this
            // category supports.
            return GetDefaultSliceIds(category, isToolMode, fileCount, primaryPath);
        }

        /// <summary>
        /// Built-in id lists. In tool mode the list depends on fileCount for Image, Pdf and Audio
        /// and on the path for Spreadsheet. In format mode it depends on the category alone.
        /// </summary>
        public static List<string> GetDefaultSliceIds(FileCategory category, bool isToolMode, int fileCount = 1, string? primaryPath = null)
        {
            if (isToolMode)
            {
                // The ninth Image slot is collage for several files and qrcode for one; Pdf uses
                // merge or split the same way. Audio adds joinaudio only when there is more than
                // one file. Epub gets a shorter list than Document and Presentation. Subtitle and
                // Generic fall to the last arm and get zip alone.
                return category switch
                {
                    FileCategory.Image => new List<string>
                    {
                        "compress", "rembg", "edit", "annotate", "addbg", "crop", "redact", "metadata",
                        fileCount > 1 ? "collage" : "qrcode"
                    },
                    FileCategory.Pdf => new List<string>
                    {
                        "editpdf", "organize", "compress", "ocrpdf", "signpdf", "watermark", "protectpdf", "redactpdf",
                        fileCount > 1 ? "merge" : "split"
                    },
                    FileCategory.Spreadsheet => BuildDefaultSpreadsheetTools(primaryPath),
                    FileCategory.Document or FileCategory.Presentation or FileCategory.Epub => category == FileCategory.Epub
                        ? new List<string> { "compress", "zip" }
                        : new List<string>
                        {
                            "metadata", "compress", "zip"
                        },
                    FileCategory.Audio => fileCount <= 1
                        ? new List<string>
                        {
                            "compress", "normalize", "visualize", "trim", "channels", "bleep", "reverse"
                        }
                        : new List<string>
                        {
                            "compress", "normalize", "visualize", "trim", "channels", "bleep", "reverse", "joinaudio"
                        },
                    FileCategory.Video => new List<string>
                    {
                        "compress", "mute", "trim", "snapshot", "split", "rotate"
                    },
                    FileCategory.Archive => new List<string> { "extract" },
                    _ => new List<string> { "zip" }
                };
            }

            // Some format lists include the source's own format, such as png for images; GetSlices
            // drops that entry. The Archive list starts with extract, which is a tool, ahead of
            // the three repacking formats.
            return category switch
            {
                FileCategory.Image => new List<string>
                {
                    "png", "webp", "jpg", "tiff", "bmp", "ico", "svg", "pdf", "gif"
                },
                FileCategory.Pdf => new List<string>
                {
                    "docx", "pptx", "xlsx", "jpg", "png", "epub", "txt", "md"
                },
                FileCategory.Document => new List<string>
                {
                    "pdf", "docx", "txt", "md", "html", "epub", "png", "jpg"
                },
                FileCategory.Presentation => new List<string>
                {
                    "pdf", "png", "jpg", "docx", "md", "txt"
                },
                FileCategory.Epub => new List<string>
                {
                    "pdf", "docx", "txt", "md", "html"
                },
                FileCategory.Spreadsheet => new List<string>
                {
                    "ods", "xlsx", "csv", "tsv", "pdf", "json", "html", "md"
                },
                FileCategory.Audio => new List<string>
                {
                    "mp3", "m4a", "wav", "flac", "aiff", "wma"
                },
                FileCategory.Video => new List<string>
                {
                    "mp4", "gif", "mp3", "wav", "wmv", "avi"
                },
                FileCategory.Subtitle => new List<string> { "srt", "vtt", "txt" },
                FileCategory.Archive => new List<string> { "extract", "zip", "tar", "tgz" },
                _ => new List<string> { "zip" }
            };
        }

        /// <summary>
        /// Spreadsheet tool defaults. The per-sheet split is added only for .xlsx and .ods, or when
        /// no path is given, which is treated as .xlsx. Example: data.csv gives cleancsv, metadata,
        /// compress, zip.
        /// </summary>
        private static List<string> BuildDefaultSpreadsheetTools(string? primaryPath)
        {
            var ids = new List<string> { "cleancsv" };
            var ext = string.IsNullOrEmpty(primaryPath)
                ? ".xlsx"
                : Path.GetExtension(primaryPath).ToLowerInvariant();

            if (ext is ".xlsx" or ".ods")
            {
                ids.Add("splitsheets");
            }

            ids.Add("metadata");
            ids.Add("compress");
            ids.Add("zip");
            return ids;
        }

        /// <summary>
        /// Builds a new list of every action a category supports on each call. fileCount changes
        /// only descriptions and CombinesMultipleFiles, never which ids are present. Every id must
        /// be unique within its category, because GetSlices builds a dictionary from it.
        /// </summary>
        public static List<WheelSlice> GetAvailableCatalog(FileCategory category, int fileCount = 1)
        {
            var slices = new List<WheelSlice>();

            // Each case mixes three kinds of entry: format conversions (Fmt), one-click tools
            // (Fast) and tools that open a dialog (Studio).
            switch (category)
            {
                case FileCategory.Pdf:
                    slices.Add(Fmt("docx", "DOCX", "Converter para Word (Fidelidade)", ".docx"));
                    slices.Add(Fmt("xlsx", "XLSX", "Converter Páginas para Abas Excel", ".xlsx"));
                    slices.Add(Fmt("pptx", "PPTX", "Converter Páginas para PowerPoint", ".pptx"));
                    slices.Add(Fmt("png", "PNG", "Renderizar Páginas em PNG", ".png"));
                    slices.Add(Fmt("jpg", "JPG", "Renderizar Páginas em JPG", ".jpg"));
                    slices.Add(Fmt("epub", "EPUB", "Converter para E-Book EPUB", ".epub"));
                    slices.Add(Fmt("txt", "TXT", "Extrair Texto (TXT)", ".txt"));
                    slices.Add(Fmt("md", "MD", "Converter para Markdown", ".md"));
                    slices.Add(Fmt("html", "HTML", "Converter para HTML", ".html"));
                    slices.Add(Fmt("csv", "CSV", "Extrair Tabelas para CSV", ".csv"));
                    slices.Add(Fmt("ods", "ODS", "Converter para Planilha ODS", ".ods"));
                    slices.Add(Fast("ocr_fast", "OCR 1-CLIQUE", "OCR Offline → PDF Pesquisável (Direto)", "✦"));
                    slices.Add(Fast("ocrclean", "LIMPAR + OCR", "Clarear Scan/Xerox + Texto Selecionável (Direto)", "✦"));
                    slices.Add(Fast("ocrreconstruct", "RECONSTRUIR SCAN", "Reconstruir PDF Scan em Texto Vetorial (Direto)", "✦"));
                    slices.Add(Fast("ocr_docx", "OCR → WORD", "OCR Offline → Word DOCX (Direto)", "✦"));
                    slices.Add(Fast("pdfa", "PDF/A (ISO)", "Converter para PDF/A Arquivamento (Direto)", "◈"));
                    slices.Add(Fast("autosplitpdf", "SPLIT QR/BRANCO", "Auto-Dividir Scan por QR Code ou Pág. Branca", "⫽"));
                    slices.Add(Fast("compress_fast", "COMPRIMIR JÁ", "Comprimir PDF Instantâneo (Direto)", "↘↙"));
                    slices.Add(Fast("split", "SPLIT", "Dividir Todas as Páginas (Direto)", "⫽"));
                    // Merge is always marked as combining. Only its description changes with the
                    // count, e.g. 3 files gives "Juntar 3 PDFs em 1".
                    slices.Add(Fast("merge", "MERGE", fileCount > 1 ? $"Juntar {fileCount} PDFs em 1 (Direto)" : "Juntar PDFs Selecionados (Direto)", "⊕", combines: true));
                    slices.Add(Fast("pagenumbers_fast", "Nº PÁGINAS", "Inserir Números de Página (Direto)", "#"));
                    slices.Add(Fast("watermark_fast", "MARCA JÁ", "Aplicar Marca d'Água Padrão (Direto)", "▣"));
                    slices.Add(Fast("rotatepdf_fast", "GIRAR 90°", "Girar Todas as Páginas 90° (Direto)", "↻"));
                    slices.Add(Fast("extractimages", "EXTRAIR IMGS", "Extrair Imagens Embutidas (Direto)", "▣"));
                    slices.Add(Fast("metadata_fast", "LIMPAR META", "Remover Metadados do PDF (Direto)", "⊘"));
                    slices.Add(Fast("repairpdf", "REPARAR PDF", "Reparar e Otimizar Estrutura (Direto)", "✦"));
                    // This ZIP entry combines its inputs only when more than one file is selected.
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("editpdf", "EDIT PDF", "Estúdio: Editar Texto, Marca-Texto, Formas & Imagens", "✎"));
                    slices.Add(Studio("pdftables", "TABELAS → EXCEL", "Estúdio: Linhas de Coluna, Limpeza e Exportar para Excel", "▦"));
                    slices.Add(Studio("organize", "ORGANIZE", "Estúdio: Organizar, Juntar e Intervalos", "⊞", combines: true));
                    slices.Add(Studio("compress", "COMPRESS PRO", "Estúdio: Comprimir por Qualidade / KB Exato", "↘↙"));
                    slices.Add(Studio("ocrpdf", "OCR STUDIO", "Estúdio: OCR, Extrair & Comparar", "✦"));
                    slices.Add(Studio("signpdf", "SIGN PDF", "Estúdio: Rubrica Visual no PDF (não é assinatura digital)", "✎"));
                    slices.Add(Studio("watermark", "WATERMARK", "Estúdio: Marca d'Água & Numeração", "▣"));
                    slices.Add(Studio("protectpdf", "SECURITY", "Estúdio: Senha & Desbloqueio de PDF", "⊘"));
                    slices.Add(Studio("redactpdf", "REDACT", "Estúdio: Censurar em Definitivo & Recortar", "◌"));
                    slices.Add(Studio("metadata", "METADATA", "Estúdio: Editar ou Limpar Metadados", "⊘"));
                    // The compare entry is always marked as combining, whatever the file count.
                    slices.Add(Studio("comparepdf", "COMPARAR", "Comparar 2 PDFs (Relatório Diff)", "▤", combines: true));
                    break;

                case FileCategory.Image:
                    slices.Add(Fmt("png", "PNG", "Converter para PNG", ".png"));
                    slices.Add(Fmt("webp", "WEBP", "Converter para WEBP", ".webp"));
                    slices.Add(Fmt("jpg", "JPG", "Converter para JPG", ".jpg"));
                    // With several images this conversion becomes a combining action that produces
                    // one PDF, and its description carries the count. With one image it converts
                    // that file alone.
                    slices.Add(Fmt("pdf", "PDF", fileCount > 1 ? $"Juntar {fileCount} imagens em PDF" : "Converter para PDF", ".pdf", fileCount > 1));
                    slices.Add(Fmt("ico", "ICO", "Converter para Ícone ICO", ".ico"));
                    slices.Add(Fmt("svg", "SVG", "Converter para SVG", ".svg"));
                    slices.Add(Fmt("tiff", "TIFF", "Converter para TIFF", ".tiff"));
                    slices.Add(Fmt("bmp", "BMP", "Converter para BMP", ".bmp"));
                    slices.Add(Fmt("gif", "GIF", "Converter para GIF", ".gif"));
                    slices.Add(Fast("rembg", "REMOVE BG", "Remover Fundo Transparente (Direto)", "✦"));
                    slices.Add(Fast("compress_fast", "COMPRIMIR JÁ", "Comprimir Imagem Instantâneo (Direto)", "↘↙"));
                    slices.Add(Fast("resize", "RESIZE 50%", "Reduzir Resolução em 50% (Direto)", "⯐"));
                    slices.Add(Fast("grayscale", "P&B", "Converter para Preto & Branco (Direto)", "◐"));
                    slices.Add(Fast("crop_fast", "CORTE 1:1", "Cortar Quadrado Central 1:1 (Direto)", "⯐"));
                    slices.Add(Fast("addbg_fast", "MOLDURA JÁ", "Aplicar Fundo Aurora Instantâneo (Direto)", "▣"));
                    slices.Add(Fast("metadata_fast", "LIMPAR EXIF", "Remover EXIF e GPS (Direto)", "⊘"));
                    // Collage is always marked as combining; only the description depends on the
                    // count.
                    slices.Add(Fast("collage", "COLLAGE", fileCount > 1 ? $"Criar Colagem ({fileCount} fotos)" : "Criar Colagem de Fotos (Direto)", "⊞", combines: true));
                    slices.Add(Fast("qrcode_fast", "LER QR → TXT", "Extrair Texto do QR Code (Direto)", "⊞"));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("compress", "COMPRESS PRO", "Estúdio: Comprimir / Tamanho Exato KB", "↘↙"));
                    slices.Add(Studio("edit", "EDIT STUDIO", "Estúdio: Ajustes, Filtros e Tamanho", "☰"));
                    slices.Add(Studio("annotate", "ANNOTATE", "Estúdio: Setas, Formas e Texto", "✎"));
                    slices.Add(Studio("addbg", "ADD BG PRO", "Estúdio: Molduras & Gradientes", "▣"));
                    slices.Add(Studio("crop", "CROP STUDIO", "Estúdio: Corte Livre & Proporção", "⯐"));
                    slices.Add(Studio("redact", "REDACT", "Estúdio: Censurar (Pixelar / Blur)", "◌"));
                    slices.Add(Studio("metadata", "METADATA", "Estúdio: Ver ou Limpar EXIF", "⊘"));
                    slices.Add(Studio("qrcode", "QR CODE", "Estúdio: Ler ou Gerar QR Code", "⊞"));
                    break;

                case FileCategory.Document:
                    slices.Add(Fmt("pdf", "PDF", "Converter para PDF Alta Fidelidade", ".pdf"));
                    slices.Add(Fmt("docx", "DOCX", "Converter para Word (DOCX)", ".docx"));
                    slices.Add(Fmt("txt", "TXT", "Converter para TXT", ".txt"));
                    slices.Add(Fmt("md", "MD", "Converter para Markdown", ".md"));
                    slices.Add(Fmt("html", "HTML", "Converter para HTML", ".html"));
                    slices.Add(Fmt("epub", "EPUB", "Converter para E-Book EPUB", ".epub"));
                    slices.Add(Fmt("png", "PNG", "Renderizar Documento para PNG", ".png"));
                    slices.Add(Fmt("jpg", "JPG", "Renderizar Documento para JPG", ".jpg"));
                    // In this catalog "compress" is a one-click tool, while in the Image and PDF
                    // catalogs the same id opens a dialog. Ids are unique only within a category.
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Compactar Pacote DOCX (Direto)", "↘↙"));
                    slices.Add(Fast("metadata_fast", "LIMPAR META", "Remover Autoria/Metadados (Direto)", "⊘"));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("metadata", "METADATA", "Estúdio: Ver e Editar Metadados", "⊘"));
                    break;

                case FileCategory.Spreadsheet:
                    slices.Add(Fmt("pdf", "PDF", "Exportar Todas as Abas p/ PDF", ".pdf"));
                    slices.Add(Fmt("xlsx", "XLSX", "Converter para Excel (Multi-Abas)", ".xlsx"));
                    slices.Add(Fmt("ods", "ODS", "Converter para OpenDocument (Abas)", ".ods"));
                    slices.Add(Fmt("csv", "CSV", "Converter para CSV", ".csv"));
                    slices.Add(Fmt("tsv", "TSV", "Converter para TSV", ".tsv"));
                    slices.Add(Fmt("json", "JSON", "Converter Planilhas para JSON", ".json"));
                    slices.Add(Fmt("html", "HTML", "Exportar Abas para HTML", ".html"));
                    slices.Add(Fmt("md", "MD", "Converter para Tabelas Markdown", ".md"));
                    slices.Add(Fast("cleancsv", "CLEAN", "Limpar Linhas Vazias & Duplicadas (Direto)", "✦"));
                    slices.Add(Fast("splitsheets", "SPLIT TABS", "Exportar Cada Aba em CSV (Direto)", "⫽"));
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Compactar Planilha (Direto)", "↘↙"));
                    slices.Add(Fast("metadata_fast", "LIMPAR META", "Remover Metadados (Direto)", "⊘"));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("metadata", "METADATA", "Estúdio: Editar Metadados", "⊘"));
                    break;

                case FileCategory.Presentation:
                    slices.Add(Fmt("pdf", "PDF", "Converter Slides para PDF Fiel", ".pdf"));
                    slices.Add(Fmt("png", "PNG", "Renderizar Slides para PNG", ".png"));
                    slices.Add(Fmt("jpg", "JPG", "Renderizar Slides para JPG", ".jpg"));
                    slices.Add(Fmt("docx", "DOCX", "Extrair Slides para Word", ".docx"));
                    slices.Add(Fmt("md", "MD", "Extrair Slides para Markdown", ".md"));
                    slices.Add(Fmt("txt", "TXT", "Extrair Texto dos Slides", ".txt"));
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Compactar PPTX (Direto)", "↘↙"));
                    slices.Add(Fast("metadata_fast", "LIMPAR META", "Limpar Metadados PPTX (Direto)", "⊘"));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("metadata", "METADATA", "Estúdio: Metadados PPTX", "⊘"));
                    break;

                case FileCategory.Epub:
                    slices.Add(Fmt("pdf", "PDF", "Converter EPUB para PDF", ".pdf"));
                    slices.Add(Fmt("docx", "DOCX", "Converter EPUB para DOCX", ".docx"));
                    slices.Add(Fmt("txt", "TXT", "Converter EPUB para TXT", ".txt"));
                    slices.Add(Fmt("md", "MD", "Converter EPUB para Markdown", ".md"));
                    slices.Add(Fmt("html", "HTML", "Converter EPUB para HTML", ".html"));
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Otimizar Pacote EPUB (Direto)", "↘↙"));
                    slices.Add(FastZip(fileCount));
                    break;

                case FileCategory.Audio:
                    slices.Add(Fmt("mp3", "MP3", "Converter para MP3", ".mp3"));
                    slices.Add(Fmt("m4a", "M4A", "Converter para M4A (AAC)", ".m4a"));
                    slices.Add(Fmt("wav", "WAV", "Converter para WAV (PCM)", ".wav"));
                    slices.Add(Fmt("flac", "FLAC", "Converter para FLAC (Lossless)", ".flac"));
                    slices.Add(Fmt("aiff", "AIFF", "Converter para AIFF", ".aiff"));
                    slices.Add(Fmt("wma", "WMA", "Converter para WMA", ".wma"));
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Comprimir Áudio M4A (Direto)", "↘↙"));
                    slices.Add(Fast("normalize", "NORMALIZE", "Normalizar Volume -1 dBFS (Direto)", "ılı"));
                    slices.Add(Fast("visualize", "WAVEFORM", "Gerar Imagem Onda PNG (Direto)", "〰"));
                    slices.Add(Fast("channels", "MONO/ESTÉREO", "Alternar Mono / Estéreo (Direto)", "⫿"));
                    slices.Add(Fast("reverse", "REVERSE", "Inverter Áudio (Direto)", "↺"));
                    // speed and channels_studio are in neither audio default list, so they appear
                    // only when a custom wheel names them.
                    slices.Add(Fast("speed", "SPEED 1.25x", "Acelerar Áudio 1.25x (Direto)", "»"));
                    // Combining flag and counted description work the same way as merge in the PDF
                    // catalog.
                    slices.Add(Fast("joinaudio", "JOIN AUDIO", fileCount > 1 ? $"Unir {fileCount} faixas em 1" : "Unir Faixas de Áudio (Direto)", "⊕", combines: true));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("trim", "TRIM / SPEED", "Estúdio: Cortar, Onda & Velocidade", "✂"));
                    slices.Add(Studio("bleep", "BLEEP 1kHz", "Estúdio: Censurar Múltiplos Trechos c/ Bip", "⚡"));
                    slices.Add(Studio("channels_studio", "CANAIS L/R", "Estúdio: Mono / Estéreo & Ganho L/R", "⫿"));
                    break;

                case FileCategory.Video:
                    slices.Add(Fmt("mp4", "MP4", "Converter para MP4 (H.264)", ".mp4"));
                    slices.Add(Fmt("gif", "GIF", "Converter Vídeo para GIF Animado", ".gif"));
                    slices.Add(Fmt("mp3", "MP3", "Extrair Áudio para MP3", ".mp3"));
                    slices.Add(Fmt("wav", "WAV", "Extrair Áudio para WAV", ".wav"));
                    slices.Add(Fmt("wmv", "WMV", "Converter para WMV", ".wmv"));
                    slices.Add(Fmt("avi", "AVI", "Converter para AVI", ".avi"));
                    slices.Add(Fast("compress", "COMPRIMIR JÁ", "Comprimir Vídeo (Direto)", "↘↙"));
                    slices.Add(Fast("mute", "MUTE", "Remover Faixa de Áudio (Direto)", "⊘"));
                    slices.Add(Fast("snapshot", "SNAPSHOT", "Capturar Quadro PNG HD (Direto)", "▣"));
                    slices.Add(Fast("split", "SPLIT", "Dividir Vídeo em 2 Partes (Direto)", "⫽"));
                    slices.Add(Fast("rotate", "ROTATE 90°", "Girar Vídeo 90° Horário (Direto)", "↻"));
                    slices.Add(FastZip(fileCount));
                    slices.Add(Studio("trim", "TRIM STUDIO", "Estúdio: Cortar Início/Fim", "✂"));
                    break;

                case FileCategory.Subtitle:
                    slices.Add(Fmt("srt", "SRT", "Converter para SRT", ".srt"));
                    slices.Add(Fmt("vtt", "VTT", "Converter para WebVTT", ".vtt"));
                    slices.Add(Fmt("txt", "TXT", "Extrair Transcrição TXT", ".txt"));
                    slices.Add(FastZip(fileCount));
                    break;

                case FileCategory.Archive:
                    // Extract is the only tool in this catalog. It has no target extension, so the
                    // same-format filter never removes it.
                    slices.Add(Fast("extract", "EXTRACT", "Extrair Arquivos Aqui (Direto)", "▤"));
                    // Here zip is a format conversion, unlike FastZip elsewhere, so a .zip source
                    // loses this slice to the same-format filter.
                    slices.Add(Fmt("zip", "ZIP", "Converter para ZIP", ".zip"));
                    slices.Add(Fmt("tar", "TAR", "Converter para TAR", ".tar"));
                    // The target is written ".tar.gz" so that it matches NormalizeExtension's
                    // spelling, and both .tgz and .tar.gz sources drop this slice.
                    slices.Add(Fmt("tgz", "TAR.GZ", "Converter para TAR.GZ", ".tar.gz"));
                    break;

                // Generic, and any category without its own case, offers only ZIP.
                default:
                    slices.Add(FastZip(fileCount));
                    break;
            }

            return slices;
        }

        /// <summary>
        /// Creates a format-conversion slice with a target extension and no glyph, which runs
        /// without opening a dialog.
        /// </summary>
        private static WheelSlice Fmt(string id, string label, string desc, string ext, bool combines = false)
        {
            return new WheelSlice
            {
                Id = id,
                Label = label,
                ActionDescription = desc,
                TargetExtension = ext,
                Type = SliceType.FormatConversion,
                OpensDialog = false,
                CombinesMultipleFiles = combines
            };
        }

        /// <summary>
        /// Creates a tool slice that runs at once, with a glyph and no target extension; GetSlices'
        /// filter never removes a tool.
        /// </summary>
        private static WheelSlice Fast(string id, string label, string desc, string glyph, bool combines = false)
        {
            return new WheelSlice
            {
                Id = id,
                Label = label,
                ActionDescription = desc,
                Type = SliceType.Tool,
                IconGlyph = glyph,
                OpensDialog = false,
                CombinesMultipleFiles = combines
            };
        }

        /// <summary>
        /// Same as Fast except OpensDialog is true, so the action goes through a dialog before it
        /// runs.
        /// </summary>
        private static WheelSlice Studio(string id, string label, string desc, string glyph, bool combines = false)
        {
            return new WheelSlice
            {
                Id = id,
                Label = label,
                ActionDescription = desc,
                Type = SliceType.Tool,
                IconGlyph = glyph,
                OpensDialog = true,
                CombinesMultipleFiles = combines
            };
        }

        /// <summary>
        /// This slice is a Tool even though it has a target extension, so the same-format filter
        /// keeps it. It combines its inputs only when there is more than one file.
        /// </summary>
        private static WheelSlice FastZip(int fileCount)
        {
            return new WheelSlice
            {
                Id = "zip",
                Label = "ZIP",
                ActionDescription = "Compactar em ZIP",
                TargetExtension = ".zip",
                Type = SliceType.Tool,
                IconGlyph = "▤",
                OpensDialog = false,
                CombinesMultipleFiles = fileCount > 1
            };
        }

        /// <summary>
        /// Copies the listed properties into a new instance. The start and end angles are not
        /// copied, because AssignAngles sets them on the copies afterwards.
        /// </summary>
        private static WheelSlice CloneSlice(WheelSlice src)
        {
            return new WheelSlice
            {
                Id = src.Id,
                Label = src.Label,
                ActionDescription = src.ActionDescription,
                TargetExtension = src.TargetExtension,
                Type = src.Type,
                IconGlyph = src.IconGlyph,
                OpensDialog = src.OpensDialog,
                CombinesMultipleFiles = src.CombinesMultipleFiles
            };
        }

        /// <summary>
        /// Splits 360° evenly across the slices in list order. Example with 4 slices: the step is
        /// 90 and the offset is -135, so the slices are 225–315, 315–45, 45–135 and 135–225. An
        /// empty list is left untouched.
        /// </summary>
        private static void AssignAngles(List<WheelSlice> slices)
        {
            var n = slices.Count;
            if (n == 0)
            {
                return;
            }

            var sliceAngle = 360.0 / n;
            // Shifting by half a sector centers the first slice on -90, which is 270 once wrapped.
            var offset = -90.0 - sliceAngle / 2.0;

            for (int i = 0; i < n; i++)
            {
                // After wrapping, a slice that crosses 0 has an EndAngle smaller than its
                // StartAngle, as in 315–45 above.
                slices[i].StartAngle = NormalizeAngle(offset + i * sliceAngle);
                slices[i].EndAngle = NormalizeAngle(offset + (i + 1) * sliceAngle);
            }
        }

        /// <summary>
        /// Maps alias spellings to one form so that a source and a target extension compare equal.
        /// Other extensions pass through lowercased, and a name with no extension gives an empty
        /// string.
        /// </summary>
        private static string NormalizeExtension(string filePath)
        {
            var lower = filePath.ToLowerInvariant();
            // Both compound archive suffixes become ".tar.gz", matching the TAR.GZ slice's target.
            if (lower.EndsWith(".tar.gz") || lower.EndsWith(".tgz"))
            {
                return ".tar.gz";
            }

            var ext = Path.GetExtension(lower);
            return ext switch
            {
                ".jpeg" => ".jpg",
                ".tif" => ".tiff",
                ".htm" => ".html",
                ".markdown" => ".md",
                ".aif" => ".aiff",
                _ => ext
            };
        }

        /// <summary>
        /// Wraps an angle into [0, 360) by adding or subtracting 360. The values AssignAngles
        /// passes lie between -270 and 270, so each loop runs at most once.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            while (angle < 0)
            {
                angle += 360;
            }

            while (angle >= 360)
            {
                angle -= 360;
            }

            return angle;
        }
    }
}
