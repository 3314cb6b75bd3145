/*
 * Makes a verified backup of chosen export folders or files, proves it can be restored, and
 * packages their tables for transfer. Snapshot checks the sources and creates a new backup folder.
 * Walk and SnapshotFile copy each eligible file into Originals and record it in a Manifest with
 * its size, time and SHA-256. The manifest and its checksum are written next, and Restore rebuilds
 * the whole tree elsewhere from the backup alone. Only then are the backup copies parsed into
 * tables with a running byte total shared by reference. The transfer file and a receipt that
 * hashes it are written last, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Linq;

namespace FenbeNia {
    /// <summary>
    /// The path uses "/" separators and starts with the numbered source prefix. sha256 is the
    /// lowercase hex hash of the copied file, and modifiedUtc holds the source's last-write time in
    /// UTC ticks.
    /// </summary>
    public class Entry { public string path; public long bytes; public string sha256; public long modifiedUtc; }
    /// <summary>
    /// Directories are recorded in walk order, so Restore can recreate empty folders before copying
    /// files. Gaps lists the entries that were excluded.
    /// </summary>
    public class Manifest {
        public string snapshot;
        public List<Entry> files = new List<Entry>();
        public Dictionary<string, string> sourceLocations = new Dictionary<string, string>();
        public List<string> directories = new List<string>();
        public List<string> gaps = new List<string>();
    }
    /// <summary>
    /// The first row is the header, and all later rows have the same width.
    /// </summary>
    public class Table { public string path; public string sha256; public List<string[]> rows; }

    public static class Recovery {
        /// <summary>
        /// Tested against single path segments. It matches names starting with ".", whole names of
        /// the listed folders, and files with the listed key or mailbox extensions.
        /// </summary>
        static readonly Regex Private = new Regex(@"(^\.|^(windows|appdata|program files( \(x86\))?|programdata|node_modules|payroll|medical|passwords?|" +
            @"credentials?|tax returns?|browser profiles?)$|\.(pem|key|pfx|pst|ost|kdbx)$)", RegexOptions.IgnoreCase);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Writes no byte-order mark and throws on invalid bytes, so a badly encoded export fails
        /// parsing instead of being silently altered.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        const int MaxTableBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Drops a trailing separator except on a bare root, so "C:\Exports\" becomes "C:\Exports"
        /// but "C:\" stays as it is.
        /// </summary>
        static string Full(string path) {
            string full = Path.GetFullPath(path);
            return full.Length == Path.GetPathRoot(full).Length ? full : full.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Adds the directory separator before the prefix test, so "C:\Exports2" is not treated as
        /// inside "C:\Exports". The match ignores case.
        /// </summary>
        static bool Within(string path, string root) {
            return path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        // Regular local files and directories selected by the operator are coherent. Unexpected or
        // system files are reported instead of silently recovering a credential store.
        static bool Excluded(string path) {
            // Reads the attributes of the path itself, so a link, hidden or system entry is
            // excluded before its contents are looked at.
            return ((File.GetAttributes(path) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0 ||
                Private.IsMatch(Path.GetFileName(path)));
        }

        /// <summary>
        /// Checks the folder and every ancestor up to the root and throws at the first reparse
        /// point.
        /// </summary>
        static void Plain(string path) {
            for (var info = new DirectoryInfo(path); info != null; info = info.Parent)
                if ((File.GetAttributes(info.FullName) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Choose a local folder without links or junctions.");
        }

        /// <summary>
        /// Each "/" segment must be a plain Windows name: no empty or dot segments, no backslash,
        /// no trailing space or dot, and no reserved device name. For example, "01-Jobs/a.csv" maps
        /// to root\01-Jobs\a.csv, and the containment check then guards the combined result.
        /// </summary>
        static string Safe(string root, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || relative.Split('/').Any(s => s == "" || s == "." || s == ".." || s.Contains("\\") ||
                s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || s.TrimEnd(' ', '.') != s ||
                Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)))
                throw new IOException("Invalid recovery path.");
            string full = Full(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!Within(full, Full(root))) throw new IOException("Recovery path outside destination.");
            return full;
        }

        static string Hash(Stream stream) {
            // Hashes from the stream's current position to its end, which is why callers reset
            // Position before calling it.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static string HashFile(string path) {
            using (var stream = File.OpenRead(path)) return Hash(stream);
        }

        /// <summary>
        /// CreateNew makes the write fail if the file already exists, so an existing manifest or
        /// receipt is never overwritten.
        /// </summary>
        static void Write(string path, object value) {
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(file, Utf8)) writer.Write(Json.Serialize(value));
        }

        static string NewFolder(string parent, string prefix) {
            Plain(parent);
            // The GUID "N" format adds 32 hex digits, so each backup or restore gets a fresh
            // folder.
            string path = Path.Combine(parent, prefix + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(path) || File.Exists(path)) throw new IOException("Choose a new destination.");
            Directory.CreateDirectory(path);
            return path;
        }

        static void Copy(string source, string destination) {
            // The parent folder is created first and then checked for links. CreateNew makes a
            // duplicate destination throw instead of overwriting a copied file.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            Plain(Path.GetDirectoryName(destination));
            using (var input = File.OpenRead(source)) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                input.CopyTo(output);
        }

        static void Walk(string dir, string prefix, string originals, Manifest m, Action<string> progress) {
            // The folder is recorded before its contents, so empty folders still appear in the
            // manifest.
            m.directories.Add(prefix);
            Directory.CreateDirectory(Safe(originals, prefix));
            // Entries are sorted case-insensitively so the manifest lists them in a fixed order.
            // An excluded folder is reported once and not descended into.
            foreach (string item in Directory.EnumerateFileSystemEntries(dir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileName(item), rel = prefix + "/" + name;
                var attr = File.GetAttributes(item);
                if (Excluded(item)) { m.gaps.Add(rel + " · excluded"); continue; }
                if ((attr & FileAttributes.Directory) != 0) { Walk(item, rel, originals, m, progress); continue; }
                SnapshotFile(item, rel, originals, m, progress);
            }
        }

        /// <summary>
        /// Length and write time are captured before copying. After the copy they are checked again
        /// along with a fresh hash of the source, so a file that changes mid-copy stops the whole
        /// snapshot.
        /// </summary>
        static void SnapshotFile(string item, string relative, string originals, Manifest m, Action<string> progress) {
            string original = Safe(originals, relative);
            var info = new FileInfo(item); long modified = info.LastWriteTimeUtc.Ticks, length = info.Length;
            progress(relative); Copy(item, original);
            string copyHash = HashFile(original);
            // Refresh beyond the FileInfo cache and verify the source too, so the copy is proven stable.
            info.Refresh();
            if (info.Length != length || info.LastWriteTimeUtc.Ticks != modified || HashFile(item) != copyHash)
                throw new IOException("Source changed while copying " + relative + ". Close the exporting program and retry.");
            m.files.Add(new Entry { path = relative, bytes = length, modifiedUtc = modified, sha256 = copyHash });
        }

        /// <summary>
        /// Refuses a destination inside the backup. It then checks the manifest against its stored
        /// hash, checks each original's size and hash before copying, and hashes each restored copy
        /// again.
        /// </summary>
        public static string Restore(string backup, string parent, Action<string> progress) {
            Plain(backup); Plain(parent);
            if (Within(Full(parent), Full(backup))) throw new IOException("Choose a separate restore destination.");
            string manifestPath = Path.Combine(backup, "manifest.json");
            // Trim removes surrounding whitespace from the stored hash before comparing it with
            // the freshly computed one.
            if (HashFile(manifestPath) != File.ReadAllText(Path.Combine(backup, "manifest.sha256")).Trim())
                throw new IOException("Manifest checksum mismatch.");
            var m = Json.Deserialize<Manifest>(File.ReadAllText(manifestPath, Utf8));
            var restored = NewFolder(parent, "FenbeNia restored ");
            foreach (string d in m.directories) Directory.CreateDirectory(Safe(restored, d));
            foreach (var e in m.files) {
                string original = Safe(Path.Combine(backup, "Originals"), e.path); Plain(original);
                if (new FileInfo(original).Length != e.bytes || HashFile(original) != e.sha256)
                    throw new IOException("Original failed verification: " + e.path);
                string dest = Safe(restored, e.path); progress(e.path); Copy(original, dest);
                if (HashFile(dest) != e.sha256) throw new IOException("Restored copy failed verification: " + e.path);
                // The timestamp is set after the copy has been verified, so each restored file
                // carries its source's last-write time.
                File.SetLastWriteTimeUtc(dest, new DateTime(e.modifiedUtc, DateTimeKind.Utc));
            }
            return restored;
        }

        // Tables arrive as standard exports. Every byte is hashed before parsing.
        static void Csv(Stream input, string path, long bytes, List<Table> tables, List<string> gaps, ref long total) {
            if (bytes > MaxTableBytes || total + bytes > 8L * 1024 * 1024 || tables.Count >= 80) {
                gaps.Add(path + " · split this export into smaller tables"); return;
            }
            using (var memory = new MemoryStream()) {
                byte[] buffer = new byte[32 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (memory.Length + read > MaxTableBytes) throw new IOException("CSV exceeds the review limit.");
                    memory.Write(buffer, 0, read);
                }
                // The declared size must match what was read, whether it came from the manifest or
                // from a zip entry's length.
                if (memory.Length != bytes) throw new IOException("Incomplete CSV.");
                total += memory.Length; memory.Position = 0;
                // The digest covers the exact bytes that were read, and Position is rewound both
                // before and after hashing.
                string digest = Hash(memory); memory.Position = 0;
                using (var reader = new Microsoft.VisualBasic.FileIO.TextFieldParser(memory, Utf8, true)) {
                    reader.SetDelimiters(","); reader.HasFieldsEnclosedInQuotes = true; reader.TrimWhiteSpace = false;
                    var rows = new List<string[]>();
                    while (!reader.EndOfData) {
                        var row = reader.ReadFields();
                        // Allows a header plus 2,000 rows. Every row must be as wide as the
                        // header, and no row may exceed 100 fields.
                        if (row.Length > 100 || rows.Count >= 2001 || (rows.Count > 0 && row.Length != rows[0].Length))
                            throw new InvalidDataException("Inconsistent columns or table exceeds 2,000 rows.");
                        rows.Add(row);
                    }
                    // A file with only a header, or with nothing at all, becomes a gap rather than
                    // a table.
                    if (rows.Count < 2) { gaps.Add(path + " · empty table"); return; }
                    tables.Add(new Table { path = path, sha256 = digest, rows = rows });
                }
            }
        }

        static bool TableExport(string path) { return new[] { ".csv", ".json", ".xlsx" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// CSV goes to its own reader. JSON and workbooks share the same limits, are buffered and
        /// hashed the same way, and are charged to the same running total.
        /// </summary>
        static void ReadTable(Stream input, string path, long bytes, List<Table> tables, List<string> gaps, ref long total) {
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) { Csv(input, path, bytes, tables, gaps, ref total); return; }
            if (bytes > MaxTableBytes || total + bytes > 8L * 1024 * 1024 || tables.Count >= 80) {
                gaps.Add(path + " · split this export into smaller tables"); return;
            }
            using (var memory = new MemoryStream()) {
                byte[] buffer = new byte[32 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (memory.Length + read > MaxTableBytes) throw new InvalidDataException("Export exceeds the review limit.");
                    memory.Write(buffer, 0, read);
                }
                if (memory.Length != bytes) throw new InvalidDataException("Incomplete export.");
                total += bytes; memory.Position = 0; string digest = Hash(memory);
                memory.Position = 0;
                if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) {
                    // The workbook gets whatever is left of the 8 MiB after its own bytes. For
                    // example, 3 MiB read leaves a 5 MiB allowance, and ReadWorkbook caps its XML
                    // at 4 MiB of that. If the XML used 1 MiB, the total becomes 4 MiB.
                    long xlsxAllowance = 8L * 1024 * 1024 - total;
                    long remaining = xlsxAllowance;
                    ExportTables.ReadWorkbook(memory, path, digest, tables, gaps, ref remaining);
                    total += xlsxAllowance - remaining;
                }
                else ExportTables.ReadJson(Utf8.GetString(memory.ToArray()).TrimStart('\uFEFF'), path, digest, tables, gaps);
            }
        }

        public static string Snapshot(string[] sources, string parent, Action<string> progress) {
            // The selected folders must be distinct business paths, not one inside the other,
            // and never a credential container.
            if (sources.Length == 0) throw new IOException("Select an export folder.");
            // Each source and the parent are normalized first, so the containment checks compare
            // paths in the same form.
            var normalized = sources.Select(Full).ToArray();
            parent = Full(parent);
            foreach (string root in normalized) {
                Plain(root);
                // Each source must exist and must not be a drive root, excluded, or under a
                // private-named segment. The recovery parent must not be inside it. Count includes
                // the source itself, so a duplicate or a selection nested in another gives more
                // than 1.
                if ((!Directory.Exists(root) && !File.Exists(root)) || root.Equals(Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase) ||
                    Excluded(root) || root.Split(Path.DirectorySeparatorChar).Any(Private.IsMatch) ||
                    Within(parent, root) || normalized.Count(r => Within(root, r)) > 1)
                    throw new IOException("Choose distinct business export folders and a recovery location outside them.");
            }
            string backup = NewFolder(parent, "FenbeNia recovery ");
            string originals = Path.Combine(backup, "Originals"); Directory.CreateDirectory(originals);
            var m = new Manifest { snapshot = Guid.NewGuid().ToString() };
            // Prefix selected roots so two folders with the same name cannot collide.
            for (int i = 0; i < normalized.Length; i++) {
                string root = normalized[i];
                // For example, a second source "D:\Jobs" gets the prefix "02-Jobs".
                string prefix = (i + 1).ToString("00") + "-" + Path.GetFileName(root);
                m.sourceLocations.Add(prefix, root);
                // A selected file is copied directly under its prefix, with no folder level of its
                // own.
                if (Directory.Exists(root)) Walk(root, prefix, originals, m, progress);
                else SnapshotFile(root, prefix, originals, m, progress);
            }
            if (m.files.Count == 0) throw new IOException("No eligible files found.");
            string manifestPath = Path.Combine(backup, "manifest.json"); Write(manifestPath, m);
            // The hash of the manifest's bytes on disk is what Restore later checks against
            // manifest.sha256.
            string manifestHash = HashFile(manifestPath);
            File.WriteAllText(Path.Combine(backup, "manifest.sha256"), manifestHash, Utf8);
            // The independent verified copy is restored before a transfer package is produced. This
            // proves the backup, not merely the original folder, can recreate the exact file tree.
            string restored = Restore(backup, parent, progress);

            // Gaps start from the manifest's exclusions. parseBytes carries the 8 MiB total across
            // every file and zip entry.
            var tables = new List<Table>(); var gaps = new List<string>(m.gaps); long parseBytes = 0;
            foreach (var e in m.files) {
                // Tables are read from the verified backup copies, not from the source folders.
                string original = Safe(originals, e.path);
                try {
                    if (TableExport(e.path)) {
                        using (var input = File.OpenRead(original)) ReadTable(input, e.path, e.bytes, tables, gaps, ref parseBytes);
                    } else if (e.path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
                        using (var zip = ZipFile.OpenRead(original)) {
                            // This continue moves on to the next manifest file and skips this
                            // archive entirely.
                            if (zip.Entries.Count > 10000) { gaps.Add(e.path + " · archive index exceeds limit"); continue; }
                            foreach (var item in zip.Entries.Where(z => z.Name.Length > 0)) {
                                string path = e.path + "!/" + item.FullName;
                                // Entries with a ".." or private-named segment, and anything that
                                // is not a CSV, JSON or workbook, are kept only inside the
                                // archive.
                                if (item.FullName.Replace('\\', '/').Split('/').Any(p => p == ".." || Private.IsMatch(p)) || !TableExport(item.Name))
                                    { gaps.Add(path + " · archive only"); continue; }
                                using (var input = item.Open()) ReadTable(input, path, item.Length, tables, gaps, ref parseBytes);
                            }
                        }
                    } else gaps.Add(e.path + " · preserved file; requires separate import or review");
                } catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
                    ex is Microsoft.VisualBasic.FileIO.MalformedLineException || ex is DecoderFallbackException || ex is XmlException)
                    { gaps.Add(e.path + " · unable to parse table"); }
            }
            Write(Path.Combine(backup, "FenbeNia transfer.json"), new {
                format = "fenbenia-transfer-v1", snapshot = m.snapshot, manifestSha256 = manifestHash,
                verifiedFiles = m.files.Count, tables = tables, gaps = gaps });
            // The receipt hashes the transfer file, so it has to be written after it.
            Write(Path.Combine(backup, "restore-receipt.json"), new {
                snapshot = m.snapshot, verifiedFiles = m.files.Count, manifestSha256 = manifestHash,
                transferSha256 = HashFile(Path.Combine(backup, "FenbeNia transfer.json")),
                restoredFolder = restored, createdUtc = DateTime.UtcNow.ToString("o") });
            return backup;
        }
    }
}
