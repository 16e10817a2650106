using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf.IO;
using TaldeBex.Models;
using TaldeBex.Services;

namespace TaldeBex.ViewModels;

/// <summary>
/// Estado do editor visual de PDF: elementos colocados, páginas em branco extras, rotações e
/// exclusões, com desfazer. Índices de página seguem ApplyPdfEdits: originais 0..N-1, páginas em
/// branco continuam a numeração (N, N+1, ...).
/// </summary>
public sealed class PdfEditorViewModel
{
    private sealed record Snapshot(List<PdfEditElement> Elements, int ExtraBlankPages, Dictionary<int, int> Rotations, HashSet<int> Deleted);

    private readonly Stack<Snapshot> _undo = new();
    /// <summary>Tamanho visual (pt) das páginas originais, já com a rotação gravada no arquivo.</summary>
    private readonly List<(double W, double H)> _originalSizes = new();

    public string SourcePath { get; }
    public List<PdfEditElement> Elements { get; private set; } = new();
    public int ExtraBlankPages { get; private set; }
    public Dictionary<int, int> PageRotations { get; private set; } = new();
    public HashSet<int> DeletedPages { get; private set; } = new();
    public int OriginalPageCount => _originalSizes.Count;
    public bool CanUndo => _undo.Count > 0;

    public PdfEditorViewModel(string sourcePath)
    {
        SourcePath = sourcePath;
        using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Import);
        foreach (var p in doc.Pages)
            _originalSizes.Add(((p.Rotate % 360) + 360) % 360 is 90 or 270 ? (p.Height.Point, p.Width.Point) : (p.Width.Point, p.Height.Point));
    }

    /// <summary>Páginas que ainda vão para o arquivo salvo, na ordem de saída.</summary>
    public List<int> VisiblePages =>
        Enumerable.Range(0, OriginalPageCount + ExtraBlankPages).Where(i => !DeletedPages.Contains(i)).ToList();

    public bool IsBlankPage(int page) => page >= OriginalPageCount;

    public int RotationOf(int page) => PageRotations.TryGetValue(page, out var r) ? r : 0;

    /// <summary>Tamanho (pt) da página como é mostrada: páginas em branco são A4 retrato.</summary>
    public (double W, double H) PageSizePt(int page)
    {
        var (w, h) = page < OriginalPageCount ? _originalSizes[page] : (595.28, 841.89);
        return RotationOf(page) is 90 or 270 ? (h, w) : (w, h);
    }

    public void Add(PdfEditElement element)
    {
        PushUndo();
        Elements.Add(element);
    }

    /// <summary>
    /// Troca o texto de um bloco detectado: cobre a área original com a cor do fundo e escreve o
    /// novo texto no mesmo lugar, com o tamanho, estilo e cor detectados.
    /// </summary>
    public PdfEditElement ReplaceBlock(PdfDetectedTextBlock block, string newText)
    {
        var (x, y, w, h) = RotateRect(block.NormX, block.NormY, block.NormW, block.NormH, RotationOf(block.PageIndex));
        var el = new PdfEditElement
        {
            Kind = PdfEditElementKind.ReplaceText, PageIndex = block.PageIndex,
            NormX = x, NormY = y, NormW = w, NormH = h,
            CoverNormX = x, CoverNormY = y, CoverNormW = w, CoverNormH = h, CoverHexColor = block.BgHexColor,
            Text = newText, FontSizePt = block.FontSizePt, Bold = block.Bold, Italic = block.Italic,
            StrokeHexColor = block.TextHexColor
        };
        Add(el);
        return el;
    }

    public int AddBlankPage()
    {
        PushUndo();
        ExtraBlankPages++;
        return OriginalPageCount + ExtraBlankPages - 1;
    }

    /// <summary>Gira a página 90° no sentido horário; os elementos dela giram junto.</summary>
    public void RotatePage(int page)
    {
        PushUndo();
        PageRotations[page] = (RotationOf(page) + 90) % 360;
        foreach (var el in Elements.Where(e => e.PageIndex == page))
        {
            (el.NormX, el.NormY, el.NormW, el.NormH) = RotateRect(el.NormX, el.NormY, el.NormW, el.NormH, 90);
            (el.CoverNormX, el.CoverNormY, el.CoverNormW, el.CoverNormH) = RotateRect(el.CoverNormX, el.CoverNormY, el.CoverNormW, el.CoverNormH, 90);
            for (int i = 0; i < el.PointsNorm.Count; i++)
                el.PointsNorm[i] = (1 - el.PointsNorm[i].ny, el.PointsNorm[i].nx);
        }
    }

    /// <summary>Exclui a página; a última página visível não pode ser excluída.</summary>
    public bool DeletePage(int page)
    {
        if (VisiblePages.Count <= 1) return false;
        PushUndo();
        DeletedPages.Add(page);
        return true;
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var s = _undo.Pop();
        (Elements, ExtraBlankPages, PageRotations, DeletedPages) = (s.Elements, s.ExtraBlankPages, s.Rotations, s.Deleted);
    }

    public ConversionResult Save(string outputPath) =>
        PdfPowerTools.ApplyPdfEdits(SourcePath, outputPath, Elements, ExtraBlankPages, PageRotations, DeletedPages);

    private void PushUndo() => _undo.Push(new Snapshot(
        Elements.Select(e => e.Clone()).ToList(), ExtraBlankPages, new Dictionary<int, int>(PageRotations), new HashSet<int>(DeletedPages)));

    /// <summary>
    /// Leva um retângulo normalizado (origem no canto superior esquerdo) para a página girada
    /// <paramref name="deg"/> graus no sentido horário. Ex.: a 90°, o canto (0,0) vai para (1,0).
    /// </summary>
    public static (double x, double y, double w, double h) RotateRect(double x, double y, double w, double h, int deg)
    {
        for (int r = ((deg % 360) + 360) % 360; r > 0; r -= 90)
            (x, y, w, h) = (1 - y - h, x, h, w);
        return (x, y, w, h);
    }
}
