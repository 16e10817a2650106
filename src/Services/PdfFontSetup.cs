using System.Buffers.Binary;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using PdfSharp.Fonts;

namespace TaldeBex.Services;

/// <summary>
/// Registra el resolver de fuentes del sistema en PdfSharp al cargar el módulo,
/// antes de que se resuelva ninguna fuente.
/// </summary>
internal static class PdfFontSetup
{
    /// <summary>
    /// Runs when the module loads, so the resolver is set before PdfSharp needs any font.
    /// </summary>
    [ModuleInitializer]
    internal static void Configure() => GlobalFontSettings.FontResolver = SystemFontResolver.Instance;
}

/// <summary>
/// IFontResolver que indexa las fuentes de Windows (sistema y usuario) por el campo
/// "family name" (nameID 1) real de cada archivo, y también por la typographic family
/// (nameID 16) cuando su estilo es uno de los cuatro básicos.
///
/// Cada cara se identifica por "ruta|índice"; nunca se concatena el estilo con el
/// nombre de familia para formar la key de la fuente.
///
/// Fallback de matching en tres niveles:
///   1) Cara real del estilo pedido dentro de la familia pedida (exacta).
///   2) Otra cara de la MISMA familia, con bold/italic sintético de PdfSharp.
///   3) Si la familia no existe: Arial y, si tampoco está, Segoe UI.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    public static readonly SystemFontResolver Instance = new();

    private readonly Lazy<Dictionary<string, FamilyFaces>> _index =
        new(BuildIndex, isThreadSafe: true);
    private readonly ConcurrentDictionary<string, byte[]> _fontBytes = new(StringComparer.OrdinalIgnoreCase);

    private const string FallbackFamily = "arial";

    /// <summary>
    /// Builds the index ahead of time, so the first ResolveTypeface call does not pay for scanning
    /// the font folders.
    /// </summary>
    public void Warmup() => _ = _index.Value;

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        var index = _index.Value;
        // Keys are lowercased and trimmed the same way as in Assign, so lookups match what was
        // indexed; a null name becomes "" and goes to the fallback.
        var key = (familyName ?? "").Trim().ToLowerInvariant();
        // Unknown families fall back to Arial, then Segoe UI; the rest of the method then matches
        // styles within that fallback family.
        if (!index.TryGetValue(key, out var faces))
            if (!index.TryGetValue(FallbackFamily, out faces) && !index.TryGetValue("segoe ui", out faces))
                return null;

        // Cara EXACTA del estilo pedido dentro de la MISMA familia (nunca de otra familia).
        var exact = (isBold, isItalic) switch
        {
            (true, true) => faces.BoldItalic,
            (true, false) => faces.Bold,
            (false, true) => faces.Italic,
            _ => faces.Regular,
        };
        if (exact != null)
            return new FontResolverInfo(FaceName(exact));

        // Sin cara exacta: se toma la más cercana y PdfSharp simula lo que le falte.
        var basis = isBold ? faces.Bold : null;
        // Preference order for the basis: Bold when bold is asked, then Italic when italic is
        // asked, then any face, Regular first.
        basis ??= isItalic ? faces.Italic : null;
        basis ??= faces.Regular ?? faces.Bold ?? faces.Italic ?? faces.BoldItalic;
        if (basis == null) return null;

        // Bold is simulated only when the basis face is not already bold; e.g. bold asked of a
        // family with only Italic gives basis Italic, with boldSim true and italicSim false.
        var boldSim = isBold && basis != faces.Bold && basis != faces.BoldItalic;
        var italicSim = isItalic && basis != faces.Italic && basis != faces.BoldItalic;
        return new FontResolverInfo(FaceName(basis), boldSim, italicSim);
    }

    public byte[] GetFont(string faceName)
    {
        // Bytes are cached per face name, so each file is read once per face; two threads may
        // build the same entry, and only one result is kept.
        return _fontBytes.GetOrAdd(faceName, static name =>
        {
            // faceName = "ruta|índice". De una colección sólo se devuelve la cara pedida,
            // reconstruida como sfnt independiente.
            var sep = name.LastIndexOf('|');
            var path = name[..sep];
            // faceName always comes from FaceName, so the text after the last '|' is the face
            // index; splitting at the last bar keeps any '|' inside the path, e.g. "C:\x|y.ttc|2"
            // gives path "C:\x|y.ttc" and index 2.
            var faceIndex = int.Parse(name[(sep + 1)..]);

            var data = File.ReadAllBytes(path);
            // A single-face file is handed over whole; the index is ignored because it is always 0
            // for such files.
            if (!IsCollection(data))
                return data;
            return ExtractFaceFromCollection(data, faceIndex);
        });
    }

    /// <summary>Ruta canónica "ruta|índice" con la que se identifica cada cara.</summary>
    private static string FaceName(FaceRef f) => $"{f.Path}|{f.Index}";

    private static Dictionary<string, FamilyFaces> BuildIndex()
    {
        // La primera cara leída gana por (familia, estilo); se recorren primero las
        // fuentes del sistema y después las del usuario.
        var index = new Dictionary<string, FamilyFaces>(StringComparer.OrdinalIgnoreCase);

        var fontDirs = new List<string>();
        fontDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
        var userFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "Windows", "Fonts");
        if (Directory.Exists(userFonts)) fontDirs.Add(userFonts);

        foreach (var dir in fontDirs)
        {
            IEnumerable<string> files;
            // A font folder that cannot be listed is skipped.
            try { files = Directory.EnumerateFiles(dir); } catch { continue; }
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is not (".ttf" or ".ttc" or ".otf")) continue;
                try
                {
                    var data = File.ReadAllBytes(file);
                    // For a collection the face count is the u32 at +8 and each face's directory
                    // offset is the u32 at 12 + 4*i; a plain file has one face at offset 0.
                    var count = IsCollection(data) ? (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8)) : 1;
                    for (int i = 0; i < count; i++)
                    {
                        var dirOffset = IsCollection(data) ? (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(12 + 4 * i)) : 0;
                        RegisterFace(index, data, dirOffset, new FaceRef(Path: file, Index: i));
                    }
                }
                catch { }
            }
        }
        return index;
    }

    /// <summary>Lee family name (id 1), subfamily (id 2) y typographic family/subfamily
    /// (ids 16/17) del nameID table de una cara con contornos TrueType, y asigna la cara a cada familia/estilo.</summary>
    private static void RegisterFace(Dictionary<string, FamilyFaces> index, byte[] data, int dirOffset, FaceRef face)
    {
        var dir = ReadTableDirectory(data, dirOffset);
        // Only faces with a glyf table (TrueType outlines) and a name table are indexed; CFF-based
        // .otf files are skipped here.
        if (!dir.ContainsKey("glyf") || !dir.TryGetValue("name", out var nameTable)) return;

        var names = ReadNames(data, nameTable.Offset);
        if (!names.TryGetValue(1, out var family) || string.IsNullOrWhiteSpace(family)) return;

        // Bold/Italic salen del subfamily name y de OS/2 fsSelection.
        var subfamily = names.TryGetValue(2, out var subf) ? subf.ToLowerInvariant() : "regular";
        bool bold = subfamily.Contains("bold"), italic = subfamily.Contains("italic") || subfamily.Contains("oblique");
        // The OS/2 table must be at least 64 bytes so that fsSelection at +62 can be read.
        if (dir.TryGetValue("OS/2", out var os2) && os2.Length >= 64)
        {
            // fsSelection: bit 5 = bold, bit 0 = italic.
            var fsSel = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(os2.Offset + 62));
            bold |= (fsSel & 0x20) != 0;
            italic |= (fsSel & 0x01) != 0;
        }
        Assign(index, family, bold, italic, face);

        // Typographic Family/Subfamily (nameIDs 16/17): la cara se registra también bajo esa
        // familia si su estilo es uno de los cuatro básicos.
        if (names.TryGetValue(16, out var typoFamily) && !string.IsNullOrWhiteSpace(typoFamily)
            && !string.Equals(typoFamily, family, StringComparison.OrdinalIgnoreCase))
        {
            // Without nameID 17 the subfamily from nameID 2 is used instead.
            var typoSub = names.TryGetValue(17, out var ts) ? ts.ToLowerInvariant() : subfamily;
            // Faces whose typographic subfamily is anything else, e.g. "light", are left out of
            // the typographic family so they never take one of its four slots.
            if (typoSub.Equals("regular") || typoSub.Equals("bold") || typoSub.Equals("italic") || typoSub.Equals("bold italic"))
                Assign(index, typoFamily, bold, italic, face);
        }
    }

    /// <summary>Asigna la cara al estilo que declara dentro de su familia. La primera cara que ocupa un estilo lo conserva.</summary>
    private static void Assign(Dictionary<string, FamilyFaces> index, string family, bool bold, bool italic, FaceRef face)
    {
        var key = family.Trim().ToLowerInvariant();
        // The first face to take a style keeps it, so system fonts, scanned first, win over user
        // fonts of the same family and style.
        if (!index.TryGetValue(key, out var ff)) index[key] = ff = new FamilyFaces();

        switch ((bold, italic))
        {
            case (true, true): ff.BoldItalic ??= face; break;
            case (true, false): ff.Bold ??= face; break;
            case (false, true): ff.Italic ??= face; break;
            default: ff.Regular ??= face; break;
        }
    }

    /// <summary>Una colección empieza por el tag "ttcf".</summary>
    private static bool IsCollection(byte[] data)
        => data.Length > 16 && data[0] == (byte)'t' && data[1] == (byte)'t' && data[2] == (byte)'c' && data[3] == (byte)'f';

    private static Dictionary<string, TableEntry> ReadTableDirectory(byte[] data, int dirOffset)
    {
        var tables = new Dictionary<string, TableEntry>(StringComparer.Ordinal);
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(dirOffset + 4));
        for (int i = 0; i < numTables; i++)
        {
            var loc = dirOffset + 12 + 16 * i;
            var tag = Encoding.ASCII.GetString(data, loc, 4);
            tables[tag] = new TableEntry(
                BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(loc + 4)),
                (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(loc + 8)),
                (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(loc + 12)));
        }
        return tables;
    }

    /// <summary>Lee los nameIDs 1, 2, 16 y 17 de los registros Windows Unicode; prefiere inglés (EE. UU.).</summary>
    private static Dictionary<int, string> ReadNames(byte[] data, int nameOffset)
    {
        var names = new Dictionary<int, string>();
        var priorities = new Dictionary<int, int>();
        int count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(nameOffset + 2));
        int storage = nameOffset + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(nameOffset + 4));
        for (int i = 0; i < count; i++)
        {
            var rec = nameOffset + 6 + 12 * i;
            int platformId = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec));
            int encodingId = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec + 2));
            int languageId = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec + 4));
            int nameId = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec + 6));
            int length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec + 8));
            int offset = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(rec + 10));

            if (nameId is not (1 or 2 or 16 or 17)) continue;
            // Sólo plataforma Windows (3) con codificación Unicode (0, 1, 10): UTF-16 BE.
            if (platformId != 3 || encodingId is not (0 or 1 or 10)) continue;

            // US English (1033) records win over other languages; among records of the same
            // priority the first one read is kept.
            var priority = languageId == 1033 ? 2 : 1;
            if (!priorities.TryGetValue(nameId, out var current) || current < priority)
            {
                // Windows Unicode name strings are UTF-16 big-endian, stored at the storage offset
                // plus the record's own offset.
                names[nameId] = Encoding.BigEndianUnicode.GetString(data, storage + offset, length);
                priorities[nameId] = priority;
            }
        }
        return names;
    }

    /// <summary>Reconstruye la cara pedida de una colección como sfnt independiente:
    /// cabecera de 12 bytes, directorio de tablas y cada tabla alineada a 4 bytes, con los
    /// desplazamientos del directorio recolocados.</summary>
    private static byte[] ExtractFaceFromCollection(byte[] ttc, int faceIndex)
    {
        // "ttcf" @ +0, versión @ +4, num_faces (u32 BE) @ +8, offsets de cara a partir de +12.
        var faceOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(ttc.AsSpan(12 + 4 * faceIndex));
        // numTables is the u16 at +4 of this face's offset table, the same layout that
        // ReadTableDirectory reads.
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(ttc.AsSpan(faceOffset + 4));
        var dirBytes = 12 + 16 * numTables;

        // Primera pasada: registro de cada tabla, desplazamiento/longitud original y tamaño total.
        var records = new List<(byte[] Record, int OriginalOffset, int Length)>();
        var totalFileBytes = dirBytes;

        for (int i = 0; i < numTables; i++)
        {
            var loc = faceOffset + 12 + 16 * i;
            var originalOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(ttc.AsSpan(loc + 8));
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(ttc.AsSpan(loc + 12));
            records.Add((ttc.AsSpan(loc, 16).ToArray(), originalOffset, length));
            // Rounds each length up to a multiple of 4, e.g. 13 becomes 16 and 16 stays 16, so
            // every table starts 4-aligned in the new file.
            totalFileBytes += (length + 3) & ~3; // cada tabla alineada a 4 bytes.
        }

        var extractedFile = new byte[totalFileBytes];
        // Copies the 12-byte offset table (sfnt version, numTables and search fields) unchanged;
        // only the table records after it are rewritten.
        Array.Copy(ttc, faceOffset, extractedFile, 0, 12);

        // Segunda pasada: copia las tablas y recoloca el offset de cada registro.
        var currentOffset = dirBytes;
        for (int i = 0; i < records.Count; i++)
        {
            var (record, originalOffset, tableLength) = records[i];
            // Only the offset field at +8 is rewritten; the tag, checksum and length are kept, and
            // since padding stays zero the checksums still hold.
            BinaryPrimitives.WriteUInt32BigEndian(record.AsSpan(8), (uint)currentOffset);
            Array.Copy(record, 0, extractedFile, 12 + 16 * i, 16);
            Array.Copy(ttc, originalOffset, extractedFile, currentOffset, tableLength);
            currentOffset += (tableLength + 3) & ~3;
        }
        return extractedFile;
    }

    /// <summary>Un sfnt single-face o una cara de una colección: path del .ttf/.ttc + índice dentro del archivo.</summary>
    private sealed record FaceRef(string Path, int Index);

    private sealed class FamilyFaces
    {
        public FaceRef? Regular, Bold, Italic, BoldItalic;
    }

    /// <summary>Entrada del directorio de tablas de un sfnt.</summary>
    private readonly record struct TableEntry(uint CheckSum, int Offset, int Length);
}
