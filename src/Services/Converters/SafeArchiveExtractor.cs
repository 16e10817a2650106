using System;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace TaldeBex.Services.Converters;

/// <summary>
/// Extração de .zip / .tar / .tar.gz com duas salvaguardas contra arquivos hostis:
/// (1) TRAVESSIA DE CAMINHO ("zip slip") — recusa caminho absoluto, letra de drive e qualquer entrada que
/// saia da pasta de destino, de modo que uma entrada chamada `..\..\Windows\win.ini` não consegue escrever
/// fora do destino; (2) "ZIP BOMB" — orçamento de BYTES descompactados (<see cref="MaxTotalUncompressedBytes"/>)
/// e de QUANTIDADE de entradas (<see cref="MaxEntries"/>); ao passar do limite o extrator para e lança
/// <see cref="InvalidDataException"/>.
/// </summary>
internal static class SafeArchiveExtractor
{
    /// <summary>Limite de bytes descompactados por extração: 4 GB.</summary>
    internal const long MaxTotalUncompressedBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Limite de ENTRADAS num .zip/.tar/.tar.gz por extração.</summary>
    internal const int MaxEntries = 100_000;

    private static long EffectiveMaxBytes
        => MaxTotalUncompressedBytes;

    /// <summary>.zip → <paramref name="destFolder"/> (cria a pasta se preciso).<br/>
    /// Zip Slip + Zip Bomb via BYTES + ENTRADAS (paridade .tar).</summary>
    public static void ExtractZip(string archivePath, string destFolder)
    {
        string root = PrepareRoot(destFolder);
        // Each call gets a fresh budget, so the 4 GB and 100,000-entry limits apply per
        // extraction, not across calls.
        var budget = new Budget(); // bytes restantes | entradas restantes

        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            budget.TakeEntry();
            string target = ResolveInside(root, entry.FullName); // zip slip → excepção

            // A trailing '/' or '\' marks a directory entry in the zip, so it has no data to copy.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target); // entrada de pasta vazia
                continue;
            }

            // antes de extrair: a entrada sozinha não pode estourar o que sobra do orçamento
            if (entry.Length > budget.BytesLeft) throw BombException();

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using Stream src = entry.Open();
            using var dst = File.Create(target);
            CopyWithBudget(src, dst, budget);
        }
    }

    /// <summary>.tar (stream) → destFolder, com as mesmas salvaguardas.</summary>
    public static void ExtractTar(Stream tarStream, string destFolder)
    {
        string root = PrepareRoot(destFolder);
        var budget = new Budget();

        // leaveOpen keeps the caller's stream alive after the reader is disposed. ExtractTarFile
        // and ExtractTarGz dispose their own streams.
        using var reader = new TarReader(tarStream, leaveOpen: true);
        TarEntry? entry;
        while ((entry = reader.GetNextEntry()) is not null)
        {
            budget.TakeEntry();
            switch (entry.EntryType)
            {
                case TarEntryType.Directory:
                    Directory.CreateDirectory(ResolveInside(root, entry.Name));
                    break;
                // Entries of any other type write nothing, but they have already consumed one slot
                // of the entry budget.
                case TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile:
                    {
                        string target = ResolveInside(root, entry.Name);
                        // The tar header size is checked up front for the same reason as in the
                        // zip path, and the copy below is metered independently.
                        if (entry.Length > budget.BytesLeft) throw BombException();
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        using var dst = File.Create(target);
                        if (entry.DataStream is not null) CopyWithBudget(entry.DataStream, dst, budget);
                        break;
                    }
                    // symlinks / hard links / devices (Block/Character) / fifo: ignorados, nada é gravado.
            }
        }
    }

    /// <summary>`.tar` em disco → destFolder.</summary>
    public static void ExtractTarFile(string archivePath, string destFolder)
    {
        using FileStream fs = File.OpenRead(archivePath);
        ExtractTar(fs, destFolder);
    }

    /// <summary>.tar.gz → destFolder num passo único (descompressão GZip em streaming + <see cref="ExtractTar"/>).</summary>
    public static void ExtractTarGz(string archivePath, string destFolder)
    {
        using FileStream fs = File.OpenRead(archivePath);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        ExtractTar(gz, destFolder);
    }

    /// <summary>.tar.gz → .tar em disco, com orçamento de BYTES (defesa contra zip bomb na camada GZip).
    /// A etapa seguinte (<see cref="ExtractTarFile"/>) ainda aplica o orçamento de ENTRADAS e o de bytes por
    /// entrada — duas camadas independentes.</summary>
    public static void DecompressGzipFile(string archivePath, string outFile)
    {
        // This step has its own byte budget, and ExtractTarFile applies a second, fresh one to the
        // resulting .tar.
        var budget = new Budget();
        using FileStream src = File.OpenRead(archivePath);
        using var gz = new GZipStream(src, CompressionMode.Decompress);
        using var dst = File.Create(outFile);
        try
        {
            CopyWithBudget(gz, dst, budget); // relação de compressão pode ser imensurável — bomba recusada
        }
        catch
        {
            // The handle is closed before File.Delete, because an open handle can make the delete
            // fail on Windows. A failed delete is swallowed so the original exception still
            // propagates.
            dst.Dispose();
            try { File.Delete(outFile); } catch { } // não deixa saída parcial no disco
            throw;
        }
    }

    // ----- internos -----

    /// <summary>Cria (se preciso) a pasta-raiz de destino e devolve-a sempre <b>terminada em separador</b> —
    /// assim o check `StartsWith(root+sep)` não aceita `...\root2` como se estivesse dentro de `...\root`.</summary>
    private static string PrepareRoot(string destFolder)
    {
        string full = Path.GetFullPath(destFolder);
        Directory.CreateDirectory(full);
        // A root that already ends in a separator, such as a drive root "C:\", is returned
        // unchanged so it does not end up with two separators.
        return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
    }

    /// <summary>Resolve o nome da entrada dentro de <paramref name="rootWithSep"/>; caminho vazio, absoluto,
    /// com letra de drive ou que saia da raiz resulta em <see cref="System.IO.InvalidDataException"/>.</summary>
    private static string ResolveInside(string rootWithSep, string entryName)
    {
        // Backslashes are turned into '/' and leading slashes are stripped, so "/etc/x" becomes
        // relative. Any ':' is refused, which covers drive letters such as "C:".
        string clean = entryName.Replace('\\', '/').TrimStart('/');
        if (clean.Length == 0 || clean.Contains(':') || Path.IsPathRooted(clean))
            throw new InvalidDataException(
                "Item com caminho inválido no arquivo compactado: '" + entryName + "'.");

        string full = Path.GetFullPath(Path.Combine(rootWithSep, clean));
        // rootWithSep ends in a separator, so a sibling such as "C:\out2\x" fails the prefix test
        // against "C:\out\". The comparison ignores case.
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            // entrada que aponta para a própria raiz (`.`): full == raiz sem separador, aceita
            if (!string.Equals(full + Path.DirectorySeparatorChar, rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Item tenta sair da pasta de destino: '" + entryName + "'.");
        }
        return full;
    }

    /// <summary>Copia o stream respeitando o orçamento de bytes (desconta cada bloco lido antes de gravá-lo).</summary>
    private static void CopyWithBudget(Stream src, Stream dst, Budget budget)
    {
        byte[] buf = new byte[81920];
        int read;
        while ((read = src.Read(buf, 0, buf.Length)) > 0)
        {
            // The bytes are charged before they are written, so a block that crosses the limit is
            // never written. With 10 bytes left and a block of 81,920, the balance drops to
            // -81,910 and nothing reaches dst.
            budget.BytesLeft -= read;
            if (budget.BytesLeft < 0) throw BombException();
            dst.Write(buf, 0, read);
        }
    }

    private static InvalidDataException BombException()
        => new InvalidDataException(
            $"O conteúdo descompactado passa de {MaxTotalUncompressedBytes / (1024L * 1024 * 1024)} GB e foi recusado por segurança " +
            "(possível \"zip bomb\").");

    private sealed class Budget
    {
        public long BytesLeft = EffectiveMaxBytes;
        public int EntriesLeft = MaxEntries;

        public void TakeEntry()
        {
            // The pre-decrement lets exactly MaxEntries entries through: with 100,000, the
            // 100,000th entry leaves 0 and passes, and the 100,001st drives it to -1 and throws.
            if (--EntriesLeft < 0)
                throw new InvalidDataException(
                    $"O arquivo compactado tem mais de {MaxEntries:N0} itens e foi recusado por segurança.");
        }
    }
}
