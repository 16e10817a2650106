/*
 * Shows the metadata of the first of a set of selected files in a WPF window and offers two
 * actions: strip metadata from every selected file, or write edited property values into a new
 * copy of the first file. The constructor classifies the first path, builds a header, a footer of
 * buttons and a scrolling card, and fills the card through PopulateMetadataFields. Each editable
 * row stores its TextBox in _editableFields under a property key, and OnSaveEditsClicked reads
 * those same keys back to set the matching PDF, docx or xlsx properties. Both button handlers
 * disable the window while they work and close it when they finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdfSharp.Pdf.IO;
using DocumentFormat.OpenXml.Packaging;
using ClosedXML.Excel;

using TaldeBex.Models;
using TaldeBex.Services;
using TaldeBex.Services.Converters;

namespace TaldeBex.UI.Tools
{
    public sealed class MetadataWindow : Window
    {
        /// <summary>
        /// Every selected path. Only the strip action walks the whole list; inspection and editing
        /// use just the first entry.
        /// </summary>
        private readonly IReadOnlyList<string> _files;
        private readonly string _primaryPath;
        private readonly FileCategory _category;
        /// <summary>
        /// Maps a property key such as "Title" to the box that edits it. AddEditableRow fills it,
        /// and OnSaveEditsClicked reads it back, so the keys used in both places must match
        /// exactly.
        /// </summary>
        private readonly Dictionary<string, TextBox> _editableFields = new();

        public MetadataWindow(IReadOnlyList<string> files)
        {
            _files = files;
            // The list must hold at least one path, because the first entry is indexed directly
            // and drives the display, the category and the edit output.
            _primaryPath = files[0];
            _category = FileClassifier.Classify(_primaryPath);

            ToolWindowShared.ConfigureWindow(this, "Metadados · " + Path.GetFileName(_primaryPath), 560, 540);
            // This assignment runs after ConfigureWindow, so this fuller title replaces any title
            // the shared setup applied.
            Title = "Órbita Docs — Metadados · " + Path.GetFileName(_primaryPath);

            var mainDock = new DockPanel { Margin = new Thickness(22) };

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // With three files the heading reads "Metadados (3 arquivos)"; with a single file it
            // shows that file's name.
            header.Children.Add(new TextBlock
            {
                Text = files.Count > 1 ? $"Metadados ({files.Count} arquivos)" : Path.GetFileName(_primaryPath),
                FontSize = 18, FontWeight = FontWeights.Bold, Foreground = ToolWindowShared.TextPrimary
            });
            header.Children.Add(new TextBlock
            {
                Text = "Inspecione, edite os campos ou remova todos os metadados privados em uma cópia limpa.",
                FontSize = 12, Foreground = ToolWindowShared.TextSecondary, Margin = new Thickness(0, 4, 0, 0)
            });
            // The header is docked to the top and the footer to the bottom. The card is added last
            // with no dock, so it fills the remaining space; it must stay the last child for that
            // to hold.
            DockPanel.SetDock(header, Dock.Top);
            mainDock.Children.Add(header);

            var footer = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            // Column 0 stretches and holds the strip button; column 1 is auto-sized for the
            // optional save button. When the save button is absent, the strip button takes the
            // full width.
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stripBtn = ToolWindowShared.CreatePrimaryButton("Salvar Sem Metadados", OnStripAllClicked);
            stripBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Grid.SetColumn(stripBtn, 0);
            footer.Children.Add(stripBtn);

            // The save button appears only for the three categories whose properties
            // OnSaveEditsClicked knows how to write.
            if (_category == FileCategory.Pdf || _category == FileCategory.Document || _category == FileCategory.Spreadsheet)
            {
                var saveEditBtn = ToolWindowShared.CreateSecondaryButton("Salvar Edições", OnSaveEditsClicked, new Thickness(16, 10, 16, 10));
                saveEditBtn.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(saveEditBtn, 1);
                footer.Children.Add(saveEditBtn);
            }

            DockPanel.SetDock(footer, Dock.Bottom);
            mainDock.Children.Add(footer);

            var card = new Border
            {
                Background = ToolWindowShared.CardBg,
                BorderBrush = ToolWindowShared.BorderSubtle,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16)
            };

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var metaList = new StackPanel();
            // Rows are built synchronously here, so _editableFields is complete before any button
            // can be clicked.
            PopulateMetadataFields(metaList);
            scroll.Content = metaList;
            card.Child = scroll;
            mainDock.Children.Add(card);

            Content = mainDock;
        }

        /// <summary>
        /// Adds three file-system rows first, then rows that depend on the category. Any exception
        /// thrown inside the switch becomes a single "Aviso" row. Rows added before the failure
        /// stay visible, and their boxes stay registered. The FileInfo reads sit outside the try,
        /// so a missing file throws out of the constructor instead.
        /// </summary>
        private void PopulateMetadataFields(StackPanel panel)
        {
            var fi = new FileInfo(_primaryPath);
            AddReadOnlyRow(panel, "Arquivo", fi.Name);
            AddReadOnlyRow(panel, "Tamanho", ConversionResult.FormatBytes(fi.Length));
            // Year-first, 24-hour format, so the shown values sort as text.
            AddReadOnlyRow(panel, "Modificado em", fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));

            try
            {
                switch (_category)
                {
                    case FileCategory.Image:
                        {
                            using var stream = File.OpenRead(_primaryPath);
                            // SKCodec.Create returns null for data SkiaSharp cannot recognise. In
                            // that case only the dimensions are taken, from the general decoder in
                            // the else branch.
                            using var codec = SkiaSharp.SKCodec.Create(stream);
                            if (codec != null)
                            {
                                AddReadOnlyRow(panel, "Dimensões", $"{codec.Info.Width} × {codec.Info.Height} px");
                                AddReadOnlyRow(panel, "Formato Codificado", codec.EncodedFormat.ToString());
                                AddReadOnlyRow(panel, "Espaço de Cor / Alpha", $"{codec.Info.ColorType} / {codec.Info.AlphaType}");
                                AddReadOnlyRow(panel, "Orientação EXIF", codec.EncodedOrigin.ToString());
                                // Reports a profile as present whenever the codec exposes a
                                // non-null colour space.
                                AddReadOnlyRow(panel, "Perfil ICC Embutido", codec.Info.ColorSpace != null ? "Presente (será limpo ao remover)" : "Nenhum");
                            }
                            else
                            {
                                using var bmp = ImageConverter.DecodeAnyImage(_primaryPath);
                                AddReadOnlyRow(panel, "Dimensões", $"{bmp.Width} × {bmp.Height} px");
                            }
                            break;
                        }
                    case FileCategory.Pdf:
                        {
                            // Import mode is enough for reading. The producer is shown read-only
                            // because the save path never writes it.
                            using var doc = PdfReader.Open(_primaryPath, PdfDocumentOpenMode.Import);
                            AddReadOnlyRow(panel, "Páginas", doc.PageCount.ToString());
                            AddEditableRow(panel, "Title", "Título", doc.Info.Title);
                            AddEditableRow(panel, "Author", "Autor", doc.Info.Author);
                            AddEditableRow(panel, "Subject", "Assunto", doc.Info.Subject);
                            AddEditableRow(panel, "Keywords", "Palavras-chave", doc.Info.Keywords);
                            AddEditableRow(panel, "Creator", "Aplicativo Criador", doc.Info.Creator);
                            AddReadOnlyRow(panel, "Produtor PDF", doc.Info.Producer);
                            break;
                        }
                    case FileCategory.Document:
                        {
                            if (Path.GetExtension(_primaryPath).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                            {
                                using var doc = WordprocessingDocument.Open(_primaryPath, false);
                                var props = doc.PackageProperties;
                                // Null properties become empty strings, so every box starts with
                                // text rather than null.
                                AddEditableRow(panel, "Title", "Título", props.Title ?? "");
                                AddEditableRow(panel, "Creator", "Autor / Criador", props.Creator ?? "");
                                AddEditableRow(panel, "LastModifiedBy", "Última Modificação Por", props.LastModifiedBy ?? "");
                                AddEditableRow(panel, "Subject", "Assunto", props.Subject ?? "");
                                AddEditableRow(panel, "Keywords", "Palavras-chave", props.Keywords ?? "");
                                AddEditableRow(panel, "Category", "Categoria", props.Category ?? "");
                            }
                            break;
                        }
                    case FileCategory.Spreadsheet:
                        {
                            if (Path.GetExtension(_primaryPath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                            {
                                // Loading the whole workbook is the cost of reading its properties
                                // through ClosedXML.
                                using var workbook = new XLWorkbook(_primaryPath);
                                var props = workbook.Properties;
                                AddEditableRow(panel, "Title", "Título", props.Title ?? "");
                                AddEditableRow(panel, "Author", "Autor", props.Author ?? "");
                                AddEditableRow(panel, "Company", "Empresa", props.Company ?? "");
                                AddEditableRow(panel, "Subject", "Assunto", props.Subject ?? "");
                                AddEditableRow(panel, "Keywords", "Palavras-chave", props.Keywords ?? "");
                                AddEditableRow(panel, "Comments", "Comentários", props.Comments ?? "");
                            }
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, so the window still opens with whatever
                // rows were built before the failure.
                AddReadOnlyRow(panel, "Aviso", ex.Message);
            }
        }

        /// <summary>
        /// Builds a two-column row with a fixed 160-pixel label column. A null, empty or whitespace
        /// value is shown as a dash.
        /// </summary>
        private static void AddReadOnlyRow(StackPanel panel, string label, string value)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock { Text = label, Foreground = ToolWindowShared.TextSecondary, FontSize = 12.5 };
            var valueText = new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, Foreground = ToolWindowShared.TextPrimary, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

            Grid.SetColumn(valueText, 1);
            grid.Children.Add(labelText);
            grid.Children.Add(valueText);
            panel.Children.Add(grid);
        }

        /// <summary>
        /// Puts a section label above a text box. A repeated key replaces the earlier box in the
        /// dictionary, so only the last box with that key is saved.
        /// </summary>
        private void AddEditableRow(StackPanel panel, string key, string label, string value)
        {
            panel.Children.Add(ToolWindowShared.CreateSectionLabel(label, new Thickness(0, 4, 0, 3)));
            var tb = ToolWindowShared.CreateDarkTextBox(value);
            tb.Margin = new Thickness(0, 0, 0, 6);
            _editableFields[key] = tb;
            panel.Children.Add(tb);
        }

        private async void OnStripAllClicked(object sender, RoutedEventArgs e)
        {
            // Disabling the window blocks a second click while conversions are still running.
            IsEnabled = false;
            // One slice describes the tool to ConversionManager, and the same object is reused for
            // every file.
            var slice = new WheelSlice { Id = "metadata", Label = "METADATA", Type = SliceType.Tool };

            // Files are awaited one at a time, so each conversion finishes before the next starts,
            // and the window closes only after the last one.
            foreach (var file in _files)
            {
                await ConversionManager.Instance.ConvertAsync(file, slice);
            }
            Close();
        }

        private async void OnSaveEditsClicked(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            // The timing covers resolving the output path as well as the write itself.
            var sw = Stopwatch.StartNew();
            var orig = new FileInfo(_primaryPath).Length;

            var settings = ConversionManager.Instance.Settings;
            var outDir = ImageConverter.ResolveOutputDir(_primaryPath, settings);
            var ext = Path.GetExtension(_primaryPath);
            // The output keeps the source extension and adds "_meta" to the name, so "report.pdf"
            // is requested as "report_meta.pdf". The settings flag decides whether an existing
            // file may be replaced.
            var outPath = ImageConverter.GetUniqueFilePath(outDir, Path.GetFileNameWithoutExtension(_primaryPath) + "_meta", ext, settings.OverwriteExisting);

            // Box text is copied here on the UI thread, because WPF controls cannot be read from
            // the worker that Task.Run uses.
            var values = new Dictionary<string, string>();
            foreach (var kvp in _editableFields)
            {
                values[kvp.Key] = kvp.Value.Text;
            }

            try
            {
                // The write runs off the UI thread. Exceptions thrown inside it surface at the
                // await and reach the catch below.
                await Task.Run(() =>
                {
                    if (_category == FileCategory.Pdf)
                    {
                        using var doc = PdfReader.Open(_primaryPath, PdfDocumentOpenMode.Modify);
                        // A key with no box, for example after a failure partway through
                        // population, falls back to an empty string, which clears that property in
                        // the output.
                        doc.Info.Title = values.GetValueOrDefault("Title", "");
                        doc.Info.Author = values.GetValueOrDefault("Author", "");
                        doc.Info.Subject = values.GetValueOrDefault("Subject", "");
                        doc.Info.Keywords = values.GetValueOrDefault("Keywords", "");
                        doc.Info.Creator = values.GetValueOrDefault("Creator", "");
                        // Saving to outPath writes a new file and leaves the opened source
                        // unchanged.
                        doc.Save(outPath);
                    }
                    else if (_category == FileCategory.Document && ext.Equals(".docx", StringComparison.OrdinalIgnoreCase))
                    {
                        // The docx is copied first because opening it as editable changes the file
                        // in place, so the edits go into the copy. Overwrite is allowed because
                        // outPath was already chosen by GetUniqueFilePath.
                        File.Copy(_primaryPath, outPath, overwrite: true);
                        using var doc = WordprocessingDocument.Open(outPath, true);
                        var props = doc.PackageProperties;
                        props.Title = values.GetValueOrDefault("Title", "");
                        props.Creator = values.GetValueOrDefault("Creator", "");
                        props.LastModifiedBy = values.GetValueOrDefault("LastModifiedBy", "");
                        props.Subject = values.GetValueOrDefault("Subject", "");
                        props.Keywords = values.GetValueOrDefault("Keywords", "");
                        props.Category = values.GetValueOrDefault("Category", "");
                        doc.Save();
                    }
                    else if (_category == FileCategory.Spreadsheet && ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        // The workbook is loaded from the source and written with SaveAs to the
                        // new path, so the source file stays as it was.
                        using var workbook = new XLWorkbook(_primaryPath);
                        var props = workbook.Properties;
                        props.Title = values.GetValueOrDefault("Title", "");
                        props.Author = values.GetValueOrDefault("Author", "");
                        props.Company = values.GetValueOrDefault("Company", "");
                        props.Subject = values.GetValueOrDefault("Subject", "");
                        props.Keywords = values.GetValueOrDefault("Keywords", "");
                        props.Comments = values.GetValueOrDefault("Comments", "");
                        workbook.SaveAs(outPath);
                    }
                });

                sw.Stop();
                // The output size is read only after the write has finished, so the reported sizes
                // compare the source with the saved copy.
                ConversionManager.Instance.ReportExternalResult(new ConversionResult
                {
                    Success = true,
                    SourcePath = _primaryPath,
                    OutputPath = outPath,
                    OriginalSizeBytes = orig,
                    OutputSizeBytes = new FileInfo(outPath).Length,
                    Duration = sw.Elapsed,
                    Message = "Metadados salvos: " + Path.GetFileName(outPath)
                });
            }
            catch (Exception ex)
            {
                // A failed save reports no output path or sizes, just the exception message in
                // both fields.
                ConversionManager.Instance.ReportExternalResult(new ConversionResult
                {
                    Success = false,
                    SourcePath = _primaryPath,
                    ErrorMessage = ex.Message,
                    Message = "Erro: " + ex.Message
                });
            }
            // The window closes whether the save succeeded or failed. The outcome is communicated
            // only through ReportExternalResult.
            Close();
        }
    }
}
