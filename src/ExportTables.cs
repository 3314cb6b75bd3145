/*
 * Turns spreadsheet (.xlsx) and JSON table exports into header-first string tables, or records why
 * a sheet or group was left for review. ReadWorkbook opens the workbook package and reads the
 * workbook, its relationships and the shared strings. It then parses each visible worksheet with
 * Rows, which uses Column to place each cell. Every XML part is charged against a byte allowance
 * passed by reference, and whatever was spent is taken from the caller's budget even when parsing
 * throws. ReadJson takes either one array of flat records or an object whose properties are such
 * arrays. Both methods append to the caller's shared tables and gaps lists and stop adding tables
 * at 80.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace FenbeNia {
    public static class ExportTables {
        static readonly XNamespace Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Charges the entry's uncompressed length against the allowance before loading, so a
        /// missing part or one that would overdraw it fails first. The reader refuses DTDs and
        /// external resolution, and it caps documents at 2 million characters.
        /// </summary>
        static XDocument Xml(ZipArchive zip, string path, ref long remaining) {
            var entry = zip.GetEntry(path);
            if (entry == null || entry.Length > remaining) throw new InvalidDataException("Incomplete or oversized workbook.");
            remaining -= entry.Length;
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024 }))
                return XDocument.Load(reader);
        }

        /// <summary>
        /// Joins every text run under the element, so rich text split across several runs comes
        /// back as one string.
        /// </summary>
        static string Text(XElement cell) {
            return string.Concat(cell.Descendants(Sheet + "t").Select(t => t.Value));
        }

        /// <summary>
        /// Reads only the leading capital letters of a reference as a base-26 number, so "B7" gives
        /// 2 and returns index 1. It also rejects any column past 100 (CV) and any reference with
        /// no letters.
        /// </summary>
        static int Column(string reference) {
            int value = 0;
            foreach (char c in reference.TakeWhile(c => c >= 'A' && c <= 'Z')) {
                value = value * 26 + (c - 'A' + 1);
                if (value > 100) throw new InvalidDataException("Too many columns.");
            }
            if (value < 1) throw new InvalidDataException("Missing cell address.");
            return value - 1;
        }

        /// <summary>
        /// The first kept row becomes the header. Later rows must fit within its width and are
        /// padded with "" to match it, so every returned row has the header's length.
        /// </summary>
        static List<string[]> Rows(XDocument document, string[] shared) {
            var result = new List<string[]>();
            long cells = 0;
            foreach (var row in document.Descendants(Sheet + "sheetData").Elements(Sheet + "row")) {
                var current = new List<string>();
                foreach (var cell in row.Elements(Sheet + "c")) {
                    // A missing "r" attribute becomes "", so Column throws and the whole sheet is
                    // reported instead of the cell being placed by position.
                    int column = Column((string)cell.Attribute("r") ?? "");
                    string raw = (string)cell.Element(Sheet + "v") ?? "";
                    string type = (string)cell.Attribute("t") ?? "n";
                    if (cell.Element(Sheet + "f") != null || type == "e") throw new InvalidDataException("Formula or error cell; export values as CSV.");
                    string value;
                    if (type == "s") {
                        if (!int.TryParse(raw, out int i) || i < 0 || i >= shared.Length) throw new InvalidDataException("Invalid shared string.");
                        value = shared[i];
                    } else if (type == "inlineStr") {
                        value = Text(cell);
                    } else if (type == "b") {
                        value = raw == "1" ? "true" : "false";
                    } else {
                        // A number with a non-zero style index may be a date or a formatted value,
                        // so the raw stored figure is refused rather than passed on as if it were
                        // what the sheet displays.
                        if (type == "n" && raw != "" && ((string)cell.Attribute("s") ?? "0") != "0")
                            throw new InvalidDataException("Formatted number or date; export displayed values as CSV.");
                        value = raw;
                    }
                    // Counts characters across the whole sheet, not per row, and stops at about
                    // one million.
                    cells += value.Length;
                    if (cells > 1024 * 1024) throw new InvalidDataException("Split the worksheet into smaller exports.");
                    while (current.Count <= column) current.Add("");
                    current[column] = value;
                }
                // Rows that are empty or whitespace only are skipped and do not count toward the
                // row limit.
                if (current.All(string.IsNullOrWhiteSpace)) continue;
                // Allows one header plus 2,000 data rows and throws on the next non-blank row.
                if (result.Count >= 2001) throw new InvalidDataException("Split this sheet at 2,000 data rows.");
                if (result.Count > 0) {
                    if (current.Count > result[0].Length) throw new InvalidDataException("Extra columns outside the header.");
                    while (current.Count < result[0].Length) current.Add("");
                }
                result.Add(current.ToArray());
            }
            return result;
        }

        // Workbook data bytes are bounded across a snapshot. Zip directory overhead is capped
        // separately to avoid malicious central directories exhausting memory.
        public static void ReadWorkbook(Stream stream, string path, string digest, List<Table> tables, List<string> gaps,
            ref long dataBudget) {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true)) {
                if (zip.Entries.Count > 2000) throw new InvalidDataException("Workbook too large.");
                // The XML allowance for one workbook is its share of the data budget, never more
                // than 4 MiB. Before is kept so the finally block can subtract exactly what was
                // used.
                long overhead = Math.Min(dataBudget, 4 * 1024 * 1024);
                long before = overhead;
                try {
                    var wbDoc = Xml(zip, "xl/workbook.xml", ref overhead);
                    var rels = Xml(zip, "xl/_rels/workbook.xml.rels", ref overhead);
                    var shared = zip.GetEntry("xl/sharedStrings.xml") == null ? new string[0] :
                        Xml(zip, "xl/sharedStrings.xml", ref overhead).Descendants(Sheet + "si").Select(Text).ToArray();
                    foreach (var sheet in wbDoc.Descendants(Sheet + "sheet")) {
                        string sheetPath = path + "!/" + (string)sheet.Attribute("name");
                        string id = (string)sheet.Attribute(Rel + "id");
                        var rel = rels.Descendants().FirstOrDefault(r => (string)r.Attribute("Id") == id);
                        string target = rel == null ? "" : (string)rel.Attribute("Target") ?? "";
                        // Relationship targets may be absolute ("/xl/worksheets/sheet1.xml") or
                        // relative. Stripping the prefix puts both in the "worksheets/..." form
                        // checked below.
                        if (target.StartsWith("/xl/")) target = target.Substring(4);
                        // Hidden sheets, targets outside worksheets/, and any target containing
                        // ".." or a backslash are reported as gaps rather than read.
                        if (tables.Count >= 80 || (string)sheet.Attribute("state") == "veryHidden" || (string)sheet.Attribute("state") == "hidden" ||
                            !target.StartsWith("worksheets/") || target.Contains("..") || target.Contains("\\")) {
                            gaps.Add(sheetPath + " · worksheet requires separate review"); continue;
                        }
                        // A bad sheet becomes a gap, so the other sheets in the workbook are still
                        // read. Each sheet keeps the digest of the whole workbook file.
                        try {
                            var rows = Rows(Xml(zip, "xl/" + target, ref overhead), shared);
                            // A sheet needs a header plus at least one data row to become a table.
                            if (rows.Count >= 2) tables.Add(new Table { path = sheetPath, sha256 = digest, rows = rows });
                            else gaps.Add(sheetPath + " · empty worksheet");
                        } catch (Exception ex) when (ex is InvalidDataException || ex is XmlException) { gaps.Add(sheetPath + " · " + ex.Message); }
                    }
                } finally { dataBudget -= (before - overhead); }
            }
        }

        /// <summary>
        /// Record values are written with Convert.ToString in the invariant culture, so 1.5 gives
        /// "1.5" on every machine. Missing keys become "".
        /// </summary>
        public static void ReadJson(string text, string path, string digest, List<Table> tables, List<string> gaps) {
            var js = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 16 };
            object value;
            try { value = js.DeserializeObject(text); }
            catch (ArgumentException) { throw new InvalidDataException("Invalid JSON export."); }
            // A top-level value that is not an object is wrapped as one group keyed by the file
            // path, so that group's table keeps the bare path.
            var groups = value as Dictionary<string, object> ??
                new Dictionary<string, object> { { path, value } };
            foreach (var pair in groups) {
                string tablePath = pair.Key == path ? path : path + "!/" + pair.Key;
                if (!(pair.Value is object[] list) || list.Length == 0 || list.Length > 2000 || tables.Count >= 80) {
                    gaps.Add(tablePath + " · expected a table of up to 2,000 rows"); continue;
                }
                var objects = list.OfType<Dictionary<string, object>>().ToList();
                // Each element must be a record whose values are null, strings or scalar value
                // types. Any nested object or array sends the whole group to review.
                if (objects.Count != list.Length || objects.Any(o => o.Values.Any(v => v != null && !(v is string) && !(v is ValueType))))
                    { gaps.Add(tablePath + " · nested records require mapping"); continue; }
                // The header is the union of keys in first-seen order. For example, records {a,b}
                // and {b,c} give columns a, b, c.
                var columns = objects.SelectMany(o => o.Keys).Distinct().ToArray();
                if (columns.Length < 1 || columns.Length > 100) { gaps.Add(tablePath + " · review columns"); continue; }
                var result = new List<string[]> { columns };
                foreach (var obj in objects)
                    result.Add(columns.Select(h => obj.ContainsKey(h) ? Convert.ToString(obj[h], CultureInfo.InvariantCulture) ?? "" : "").ToArray());
                tables.Add(new Table { path = tablePath, sha256 = digest, rows = result });
            }
        }
    }
}
