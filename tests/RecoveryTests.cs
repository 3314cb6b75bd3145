/*
 * Exercises the recovery tool end to end, both through Wizard.Main with command-line arguments and
 * through Recovery.Snapshot directly. Each test builds sample exports (CSV, JSON, a workbook, a
 * zip) in its own temporary work folder. It then checks the snapshot layout, which entries are
 * preserved or excluded, which tables reach the transfer JSON, and which become gaps with reasons.
 * Restore is checked for verifying checksums before rebuilding the tree. Parallel runs are
 * disabled because Main swaps the process-wide Console.Error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeNia.Tests {
    public class RecoveryTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, named with 32
        /// hex digits from the "N" format; it is only created when Folder first runs.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "fenbenia-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The recursive delete also removes the snapshots and restores written under the work
        /// folder.
        /// </summary>
        public void Dispose() { Directory.Delete(work, true); }

        /// <summary>
        /// CreateDirectory also makes missing parents, so a nested name like "Jobs/Payroll" works
        /// in one call.
        /// </summary>
        string Folder(string name) { return Directory.CreateDirectory(Path.Combine(work, name)).FullName; }

        /// <summary>
        /// Returns the path so a call can be nested, as Site does when setting the file's write
        /// time.
        /// </summary>
        static string Put(string path, string text) { File.WriteAllText(path, text); return path; }

        /// <summary>Runs Main as the command line does and returns its exit code and standard error.</summary>
        static Tuple<int, string> Main(params string[] args) {
            // Main writes its refusal messages to standard error, so capturing it lets tests
            // compare the exact text after trimming the trailing newline.
            var error = new StringWriter(); var before = Console.Error;
            Console.SetError(error);
            // Main runs before the captured text is read, and finally puts the old writer back
            // even if Main throws.
            try { return Tuple.Create(Wizard.Main(args), error.ToString().Trim()); } finally { Console.SetError(before); }
        }

        /// <summary>
        /// Arguments alternate entry name and text, so ("in/rates.csv", "a\n1\n") makes one entry;
        /// an odd count throws on the last name.
        /// </summary>
        static void Zip(string path, params string[] namesAndTexts) {
            // Disposing the archive writes its directory, so the file is complete only after this
            // block ends.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open())) writer.Write(namesAndTexts[i + 1]);
        }

        /// <summary>A workbook whose sheets are given as name, state ("" for visible) and sheetData rows.</summary>
        static void Xlsx(string path, params string[] sheets) {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // parts alternates part path and XML content in the layout Zip expects; list and rels
            // gather the sheet and relationship elements.
            var parts = new List<string>(); var list = new StringBuilder(); var rels = new StringBuilder();
            for (int i = 0; i < sheets.Length; i += 3) {
                // Sheets come in threes, so i=0, 3, 6 gives n=1, 2, 3, which keeps sheetId, rId
                // and the part file name in step.
                int n = i / 3 + 1;
                // A state attribute is written only when given, for example "hidden".
                list.Append("<sheet name=\"" + sheets[i] + "\" sheetId=\"" + n + "\" r:id=\"rId" + n + "\"" + (sheets[i + 1] == "" ? "" : " state=\"" + sheets[i + 1] + "\"") + "/>");
                rels.Append("<Relationship Id=\"rId" + n + "\" Target=\"worksheets/sheet" + n + ".xml\"/>");
                parts.Add("xl/worksheets/sheet" + n + ".xml");
                // Rows are inserted raw, so a caller can pass malformed XML such as an unclosed
                // "<row>".
                parts.Add("<worksheet xmlns=\"" + main + "\"><sheetData>" + sheets[i + 2] + "</sheetData></worksheet>");
            }
            parts.Add("xl/workbook.xml"); parts.Add("<workbook xmlns=\"" + main + "\" xmlns:r=\"" + rel + "\"><sheets>" + list + "</sheets></workbook>");
            parts.Add("xl/_rels/workbook.xml.rels"); parts.Add("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rels + "</Relationships>");
            // Index 0 is a plain string, while index 1 is split across two runs that a reader must
            // join into one cell value.
            parts.Add("xl/sharedStrings.xml"); parts.Add("<sst xmlns=\"" + main + "\"><si><t>name</t></si><si><r><t>Ac</t></r><r><t>me</t></r></si></sst>");
            Zip(path, parts.ToArray());
        }

        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for objects and object[] for
        /// arrays, so callers cast nested values the same way.
        /// </summary>
        static Dictionary<string, object> Json(string path) {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
        }

        /// <summary>
        /// Paths are relative and keep the leading separator, e.g. "/sub/plan.csv", and include
        /// directories, so empty folders count. Ordinal sorting makes comparisons independent of
        /// enumeration order.
        /// </summary>
        static IEnumerable<string> Tree(string root) {
            return Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => p.Substring(root.Length)).OrderBy(p => p, StringComparer.Ordinal);
        }

        /// <summary>
        /// Single throws unless exactly one folder matches, and the name must end in 32 lowercase
        /// hex digits.
        /// </summary>
        static string One(string parent, string prefix) {
            var found = Directory.GetDirectories(parent, prefix + "*").Single();
            Assert.Matches("^" + prefix + "[0-9a-f]{32}$", Path.GetFileName(found));
            return found;
        }

        [Fact]
        public void SnapshotFromCommandLineVerifiesRestoresAndPackagesTables() {
            string jobs = Folder("Jobs"), parent = Folder("out");
            // The quoted field holds a comma and must stay one cell.
            Put(Path.Combine(jobs, "clients.csv"), "name,city\r\n\"Smith, J\",Oslo\r\n");
            // The two records have different keys, so the expected columns are their union, with
            // empty cells where a key is missing.
            Put(Path.Combine(jobs, "jobs.json"), "[{\"id\":1,\"cost\":1.5},{\"id\":2,\"done\":true}]");
            // Column B is absent and row 2 is empty; the expected table fills B with an empty cell
            // and drops the empty row, giving "name||n" and then the joined shared string with 7.
            Xlsx(Path.Combine(jobs, "book.xlsx"), "Clients", "", "<row><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>n</t></is></c></row><row/><row><c r=\"A3\" t=\"s\"><v>1</v></c><c r=\"C3\"><v>7</v></c></row>");
            Zip(Path.Combine(jobs, "export.zip"), "in/rates.csv", "a\n1\n");
            // The empty folder must survive in both copies because Tree lists directories.
            Directory.CreateDirectory(Path.Combine(jobs, "empty"));

            // A command-line snapshot exits 0 with no error text and also produces a restored copy
            // beside the backup.
            Assert.Equal(Tuple.Create(0, ""), Main("snapshot", jobs, parent));

            string backup = One(parent, "FenbeNia recovery "), restored = One(parent, "FenbeNia restored ");
            Assert.Equal(new[] { "/FenbeNia transfer.json", "/Originals", "/manifest.json", "/manifest.sha256", "/restore-receipt.json" },
                Directory.EnumerateFileSystemEntries(backup).Select(p => p.Substring(backup.Length)).OrderBy(p => p, StringComparer.Ordinal));
            // Each source folder is stored under a two-digit position prefix, here "01-".
            Assert.Equal(Tree(Path.Combine(backup, "Originals", "01-Jobs")), Tree(jobs));
            Assert.Equal(Tree(Path.Combine(restored, "01-Jobs")), Tree(jobs));
            foreach (string file in Directory.GetFiles(jobs))
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(restored, "01-Jobs", Path.GetFileName(file))));

            var transfer = Json(Path.Combine(backup, "FenbeNia transfer.json"));
            // Tables are keyed by path, and each row is joined with "|" so whole tables compare as
            // short strings.
            var tables = ((object[])transfer["tables"]).Cast<Dictionary<string, object>>()
                .ToDictionary(t => (string)t["path"], t => ((object[])t["rows"]).Select(r => string.Join("|", ((object[])r).Cast<string>())).ToArray());
            Assert.Equal(new[] { "name|city", "Smith, J|Oslo" }, tables["01-Jobs/clients.csv"]);
            Assert.Equal(new[] { "id|cost|done", "1|1.5|", "2||True" }, tables["01-Jobs/jobs.json"]);
            Assert.Equal(new[] { "name||n", "Acme||7" }, tables["01-Jobs/book.xlsx!/Clients"]);
            Assert.Equal(new[] { "a", "1" }, tables["01-Jobs/export.zip!/in/rates.csv"]);
            // Four tables: the CSV, the JSON, one sheet from the workbook and one CSV inside the
            // zip.
            Assert.Equal(4, tables.Count);
            Assert.Empty((object[])transfer["gaps"]);
            var receipt = Json(Path.Combine(backup, "restore-receipt.json"));
            // The receipt records the transfer file's hash as Recovery.HashFile computes it.
            Assert.Equal(Recovery.HashFile(Path.Combine(backup, "FenbeNia transfer.json")), receipt["transferSha256"]);
            // manifest.sha256 is compared raw, so it must hold the hash text and nothing else.
            Assert.Equal(File.ReadAllText(Path.Combine(backup, "manifest.sha256")), Recovery.HashFile(Path.Combine(backup, "manifest.json")));
        }

        [Fact]
        public void SnapshotRefusesParentInsideSourceMissingSourceAndNothingEligible() {
            string jobs = Folder("Jobs"), parent = Folder("out"), missing = Path.Combine(work, "Missing");
            // A dot-file is the only content, which is what makes the third call find nothing
            // eligible.
            Put(Path.Combine(jobs, ".hidden.csv"), "a\n1\n");
            // A recovery location inside a source is refused with exit code 1.
            Assert.Equal(Tuple.Create(1, "Choose distinct business export folders and a recovery location outside them."),
                Main("snapshot", jobs, Path.Combine(jobs, "out")));
            // The message names the full missing path exactly.
            Assert.Equal(Tuple.Create(1, "Could not find file '" + missing + "'."), Main("snapshot", missing, parent));
            Assert.Equal(Tuple.Create(1, "No eligible files found."), Main("snapshot", jobs, parent));
        }

        [Fact]
        public void SnapshotLeavesOutHiddenPrivateAndLinkedEntries() {
            string jobs = Folder("Jobs"), parent = Folder("out");
            Put(Path.Combine(jobs, "rates.txt"), "kept");
            Put(Path.Combine(jobs, ".env"), "x");
            Put(Path.Combine(jobs, "server.key"), "x");
            Put(Path.Combine(Folder("Jobs/Payroll"), "june.csv"), "a\n1\n");
            // Runs ln to create a relative symbolic link; WaitForExit ensures it exists before the
            // snapshot walks the folder.
            System.Diagnostics.Process.Start("ln", "-s rates.txt \"" + Path.Combine(jobs, "link.txt") + "\"").WaitForExit();

            // The progress callback is ignored; the return value is the backup folder path.
            string backup = Recovery.Snapshot(new[] { jobs }, parent, p => { });

            var manifest = Json(Path.Combine(backup, "manifest.json"));
            Assert.Equal(new[] { "01-Jobs/.env · excluded", "01-Jobs/link.txt · excluded", "01-Jobs/Payroll · excluded", "01-Jobs/server.key · excluded" },
                ((object[])manifest["gaps"]).Cast<string>());
            // Only the plain file is copied; every excluded entry is absent from Originals.
            Assert.Equal(new[] { "/rates.txt" }, Tree(Path.Combine(backup, "Originals", "01-Jobs")));
            // A file that is not a table is kept as an original but still reported, last among the
            // transfer gaps.
            Assert.Equal("01-Jobs/rates.txt · preserved file; requires separate import or review", ((object[])Json(Path.Combine(backup, "FenbeNia transfer.json"))["gaps"]).Last());
        }

        [Fact]
        public void TransferListsTablesItCannotMapAsGapsWithReasons() {
            string jobs = Folder("Jobs"), parent = Folder("out");
            // Respectively a ragged row, a header with no rows, a nested value, and an object
            // mixing an array with a non-array.
            Put(Path.Combine(jobs, "ragged.csv"), "a,b\n1\n");
            Put(Path.Combine(jobs, "header.csv"), "a,b\n");
            Put(Path.Combine(jobs, "nested.json"), "[{\"a\":{\"b\":1}}]");
            Put(Path.Combine(jobs, "groups.json"), "{\"clients\":[{\"n\":\"A\"}],\"meta\":{\"v\":1}}");
            // The sheets are hidden, malformed, and holding a styled number.
            Xlsx(Path.Combine(jobs, "book.xlsx"), "Old", "hidden", "<row><c r=\"A1\"><v>1</v></c></row>", "Bad", "", "<row>",
                "Dates", "", "<row><c r=\"A1\" t=\"inlineStr\"><is><t>d</t></is></c></row><row><c r=\"A2\" s=\"1\"><v>45000</v></c></row>");
            // Entries in the zip that are not tables stay archive-only, even a CSV.
            Zip(Path.Combine(jobs, "export.zip"), "readme.txt", "x", "passwords/list.csv", "a\n1\n");

            string backup = Recovery.Snapshot(new[] { jobs }, parent, p => { });

            var transfer = Json(Path.Combine(backup, "FenbeNia transfer.json"));
            // Only the clients array maps to a table.
            Assert.Equal(new[] { "01-Jobs/groups.json!/clients" }, ((object[])transfer["tables"]).Cast<Dictionary<string, object>>().Select(t => t["path"]));
            var gaps = ((object[])transfer["gaps"]).Cast<string>().ToArray();
            // The Bad sheet's reason text is checked only by prefix, then reused as-is in the full
            // comparison below.
            Assert.StartsWith("01-Jobs/book.xlsx!/Bad · ", gaps[1]);
            // Gaps follow file order, and within a workbook or archive the order of its sheets or
            // entries.
            Assert.Equal(new[] {
                "01-Jobs/book.xlsx!/Old · worksheet requires separate review", gaps[1],
                "01-Jobs/book.xlsx!/Dates · Formatted number or date; export displayed values as CSV.",
                "01-Jobs/export.zip!/readme.txt · archive only",
                "01-Jobs/export.zip!/passwords/list.csv · archive only",
                "01-Jobs/groups.json!/meta · expected a table of up to 2,000 rows",
                "01-Jobs/header.csv · empty table",
                "01-Jobs/nested.json · nested records require mapping",
                "01-Jobs/ragged.csv · unable to parse table" }, gaps);
        }

        /// <summary>A snapshot of a folder Site holding sub/plan.csv, dated 2021, and an empty folder Drafts.</summary>
        string Site() {
            string site = Folder("Site");
            Directory.CreateDirectory(Path.Combine(site, "Drafts"));
            // Put returns the path, so the write time is set on the new file and restore must
            // reproduce it.
            File.SetLastWriteTimeUtc(Put(Path.Combine(Folder("Site/sub"), "plan.csv"), "a\n1\n"), new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            return Recovery.Snapshot(new[] { site }, Folder("first"), p => { });
        }

        [Fact]
        public void RestoreFromCommandLineRebuildsTheTreeWithItsTimes() {
            string backup = Site(), parent = Folder("again");

            // Restore takes the backup folder and a parent, and creates a "FenbeNia restored "
            // folder with a hex suffix under that parent.
            Assert.Equal(Tuple.Create(0, ""), Main("restore", backup, parent));

            string restored = Path.Combine(One(parent, "FenbeNia restored "), "01-Site");
            // The empty Drafts folder is rebuilt along with the file.
            Assert.Equal(new[] { "/Drafts", "/sub", "/sub/plan.csv" }, Tree(restored));
            Assert.Equal("a\n1\n", File.ReadAllText(Path.Combine(restored, "sub", "plan.csv")));
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(restored, "sub", "plan.csv")));
        }

        [Fact]
        public void RestoreRefusesInnerDestinationChangedOriginalAndChangedManifest() {
            string backup = Site(), parent = Folder("again");
            // A destination inside the backup is refused.
            Assert.Equal(Tuple.Create(1, "Choose a separate restore destination."), Main("restore", backup, Path.Combine(backup, "Originals")));
            // Appending changes the stored original, so its hash no longer matches the manifest.
            File.AppendAllText(Path.Combine(backup, "Originals", "01-Site", "sub", "plan.csv"), "2\n");
            Assert.Equal(Tuple.Create(1, "Original failed verification: 01-Site/sub/plan.csv"), Main("restore", backup, parent));
            File.AppendAllText(Path.Combine(backup, "manifest.json"), " ");
            // The original is still altered, yet the manifest error is what gets reported, so the
            // manifest is checked before originals.
            Assert.Equal(Tuple.Create(1, "Manifest checksum mismatch."), Main("restore", backup, parent));
        }
    }
}
