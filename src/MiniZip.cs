using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace DBBackupManager
{
    // Ecriture ZIP standard (System.IO.Compression) : l'archive s'ouvre dans tout outil ZIP.
    internal sealed class MiniZipWriter : IDisposable
    {
        readonly ZipArchive zip;
        public MiniZipWriter(string path) { zip = ZipFile.Open(path, ZipArchiveMode.Create); }

        // entryName : chemin relatif, sous-dossiers compris (separateur '/').
        public void CreateEntryFromFile(string file, string entryName)
        {
            zip.CreateEntryFromFile(file, entryName.Replace('\\', '/'), CompressionLevel.Optimal);
        }

        public void Dispose() { zip.Dispose(); }
    }

    internal sealed class MiniZipReader : IDisposable
    {
        // Name = chemin relatif complet dans l'archive ("" pour une entree de dossier).
        public sealed class Entry { public string Name; internal ZipArchiveEntry Item; }

        readonly ZipArchive zip;
        public readonly List<Entry> Entries = new List<Entry>();

        public MiniZipReader(string path)
        {
            zip = ZipFile.OpenRead(path);
            foreach (var e in zip.Entries) Entries.Add(new Entry { Name = e.Name.Length == 0 ? "" : e.FullName, Item = e });
        }

        public void ExtractToFile(Entry entry, string dst) { entry.Item.ExtractToFile(dst, true); }

        public void Dispose() { zip.Dispose(); }
    }
}
