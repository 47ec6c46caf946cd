/*
 * Runs the plug-in's remote file tasks through the in-process terminal service. Each task is
 * created from a fixed name prefix plus the task name, with an optional JSON payload, and the test
 * blocks until the task completes. A result carries a status, a JSON payload and, for file tasks,
 * attachment bytes whose temporary file in the temp folder must be deleted afterwards. Config
 * tasks work on the harness's plug-ins root and log tasks on its logs folder; a failure returns
 * the error as JSON in the payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using Xunit;

namespace Plugin.Tests
{
    /// <summary>Jobs 24-27: the remote plug-in file tasks, created on the terminal service stand-in.</summary>
    public class PluginFilesTaskTests
    {
        /// <summary>
        /// The payload object is serialized with JObject.FromObject, and a null payload sends none;
        /// .Result blocks on a wait of at most 10 s.
        /// </summary>
        private static TerminalTaskCompletion Run(PluginHarness harness, string task, object payload = null)
        {
            var terminal = (InProcessTerminalService)harness.Resolve<ITerminalService>();
            var id = terminal.CreateTask("iiko_plugin_files_" + task, payload == null ? null : JObject.FromObject(payload).ToString());
            return terminal.WaitForCompletionAsync(id, TimeSpan.FromSeconds(10)).Result;
        }

        /// <summary>
        /// The attachment is produced as a file named AttachmentName in the temp folder, and the
        /// task must remove it.
        /// </summary>
        private static void WaitTempGone(TerminalTaskCompletion completion) =>
            PluginHarness.WaitUntil(() => !File.Exists(Path.Combine(Path.GetTempPath(), completion.AttachmentName)), what: "temporary file deleted");

        /// <summary>
        /// Maps each entry's full name to its text; directory entries such as "E/" map to empty
        /// text.
        /// </summary>
        private static Dictionary<string, string> ZipEntries(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var reader = new StreamReader(e.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        private static void Write(string root, string relative, string text)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Creates two top-level folders with files, one of them with a nested folder, a root-level
        /// file and the empty folder E, which together cover each case the zip has to keep.
        /// </summary>
        private static void CreateConfigFolders(PluginHarness harness)
        {
            Write(harness.PluginsRoot, "A/a.json", "{\"a\":1}");
            Write(harness.PluginsRoot, "B/sub/b.txt", "bee");
            Write(harness.PluginsRoot, "C/c.txt", "sea");
            Write(harness.PluginsRoot, "root.txt", "top");
            Directory.CreateDirectory(Path.Combine(harness.PluginsRoot, "E"));
        }

        [Fact]
        public void GetConfigsZipsWholeRootOrOnlyChosenFoldersAndDeletesTheZip()
        {
            using (var harness = new PluginHarness())
            {
                CreateConfigFolders(harness);

                var all = Run(harness, "get_configs");
                Assert.Equal(TerminalTaskStatus.Success, all.Status);
                var entries = ZipEntries(all.AttachmentBytes);
                var files = Directory.GetFiles(harness.PluginsRoot, "*", SearchOption.AllDirectories)
                    .Select(f => f.Substring(harness.PluginsRoot.Length + 1).Replace('\\', '/'));
                // Every file appears under its relative path with forward slashes, and the empty
                // folder E appears as the directory entry "E/"; non-empty folders get no entry of
                // their own.
                Assert.Equal(files.Concat(new[] { "E/" }).OrderBy(n => n), entries.Keys.OrderBy(n => n));
                Assert.Equal("bee", entries["B/sub/b.txt"]);
                Assert.Equal("top", entries["root.txt"]);
                WaitTempGone(all);

                // Names are trimmed, the duplicate " A " and "A" give a single folder and the
                // empty name is dropped, so only A and C are zipped.
                var chosen = Run(harness, "get_configs", new { Directories = new[] { "C", " A ", "A", "" } });
                Assert.Equal(TerminalTaskStatus.Success, chosen.Status);
                entries = ZipEntries(chosen.AttachmentBytes);
                Assert.Equal(new[] { "A/a.json", "C/c.txt" }, entries.Keys.OrderBy(n => n));
                Assert.Equal("{\"a\":1}", entries["A/a.json"]);
                WaitTempGone(chosen);
            }
        }

        [Fact]
        public void GetConfigsWithUnknownOrParentFolderFailsWithTheError()
        {
            using (var harness = new PluginHarness())
            {
                CreateConfigFolders(harness);

                // One bad name fails the whole task even though A exists; the message lists the
                // rejected names in request order, ".." included.
                var failed = Run(harness, "get_configs", new { Directories = new[] { "A", "Nope", ".." } });

                Assert.Equal(TerminalTaskStatus.Failed, failed.Status);
                // No zip is sent when the task fails.
                Assert.Null(failed.AttachmentBytes);
                var error = JObject.Parse(failed.PayloadJson);
                Assert.StartsWith("Неизвестные или недопустимые папки: Nope, ..", (string)error["Message"]);
            }
        }

        [Fact]
        public void ListConfigDirectoriesGivesSubfolderNamesAndRootPath()
        {
            using (var harness = new PluginHarness())
            {
                CreateConfigFolders(harness);

                var list = Run(harness, "list_config_directories");

                Assert.Equal(TerminalTaskStatus.Success, list.Status);
                var result = JObject.Parse(list.PayloadJson);
                // SourcePath is the plug-ins root itself.
                Assert.Equal(harness.PluginsRoot, (string)result["SourcePath"]);
                // Only subfolder names are listed, with root files left out, sorted without regard
                // to case; E is listed even though it is empty.
                var expected = Directory.GetDirectories(harness.PluginsRoot).Select(Path.GetFileName)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
                Assert.Equal(expected, result["Directories"].Select(d => (string)d));
            }
        }

        [Fact]
        public void IikoLogFileNamesListsFilesNewestFirstAndMissingUpdaterFolderGivesEmptyList()
        {
            using (var harness = new PluginHarness())
            {
                // The times are set so that creation order differs from name order, which lets the
                // newest-first sort be checked.
                var times = new Dictionary<string, DateTime>
                {
                    ["front-old.log"] = DateTime.Now.AddDays(-3),
                    ["front-new.log"] = DateTime.Now.AddHours(-1),
                    ["front-mid.log"] = DateTime.Now.AddDays(-1)
                };
                foreach (var pair in times)
                {
                    var path = Path.Combine(harness.LogsFolder, pair.Key);
                    // Each file's length is its name length × 10, so "front-mid.log" (13
                    // characters) is 130 bytes.
                    File.WriteAllText(path, new string('x', pair.Key.Length * 10));
                    File.SetCreationTime(path, pair.Value);
                    File.SetLastWriteTime(path, pair.Value);
                }

                var names = Run(harness, "iiko_log_file_names");

                Assert.Equal(TerminalTaskStatus.Success, names.Status);
                var files = JArray.Parse(names.PayloadJson);
                // The logs folder may hold other files; all of them are listed, and the three
                // known ones come out newest first.
                Assert.Equal(Directory.GetFiles(harness.LogsFolder).Select(Path.GetFileName).OrderBy(n => n),
                    files.Select(f => (string)f["FileName"]).OrderBy(n => n));
                Assert.Equal(new[] { "front-new.log", "front-mid.log", "front-old.log" },
                    files.Select(f => (string)f["FileName"]).Where(times.ContainsKey));
                var creation = files.Select(f => (DateTime)f["CreationTime"]).ToList();
                Assert.Equal(creation.OrderByDescending(t => t), creation);
                var mid = files.Single(f => (string)f["FileName"] == "front-mid.log");
                Assert.Equal(130, (long)mid["Length"]);
                // LastWriteTime is compared in local time, with one second of slack.
                Assert.Equal(times["front-mid.log"], ((DateTime)mid["LastWriteTime"]).ToLocalTime(), TimeSpan.FromSeconds(1));
                Assert.NotNull(mid["LastAccessTime"]);

                // The updater log folder does not exist here, and that yields an empty JSON array
                // rather than a failure.
                var updater = Run(harness, "updater_log_file_names");
                Assert.Equal(TerminalTaskStatus.Success, updater.Status);
                Assert.Equal("[]", updater.PayloadJson);
            }
        }

        [Fact]
        public void LoadIikoLogSendsTheOpenFilesBytesAndDeletesTheCopy()
        {
            using (var harness = new PluginHarness())
            {
                var bytes = new byte[] { 1, 2, 3, 250, 0, 42 };
                // The file stays open for writing with shared read/write access while the task
                // runs, and the task must still read it.
                using (var writer = new FileStream(Path.Combine(harness.LogsFolder, "front.log"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Flush();

                    var load = Run(harness, "load_iiko_log", new { FileName = "front.log" });

                    Assert.Equal(TerminalTaskStatus.Success, load.Status);
                    Assert.Equal(bytes, load.AttachmentBytes);
                    // The attachment is a copy under another name, and that copy is deleted after
                    // sending.
                    Assert.NotEqual("front.log", load.AttachmentName);
                    WaitTempGone(load);
                }
            }
        }

        [Fact]
        public void LoadIikoLogWithPathOrMissingFileFails()
        {
            using (var harness = new PluginHarness())
            {
                // A real file sits one level above the logs folder, so the rejection of
                // "../secret.log" comes from the path, not from a missing file.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(harness.LogsFolder), "secret.log"), "secret");

                var outside = Run(harness, "load_iiko_log", new { FileName = "../secret.log" });
                Assert.Equal(TerminalTaskStatus.Failed, outside.Status);
                Assert.Null(outside.AttachmentBytes);
                Assert.StartsWith("Недопустимое имя файла лога: ../secret.log", (string)JObject.Parse(outside.PayloadJson)["Message"]);

                var missing = Run(harness, "load_iiko_log", new { FileName = "missing.log" });
                Assert.Equal(TerminalTaskStatus.Failed, missing.Status);
                // A missing file fails the task with the exception serialized into the payload,
                // including its class name.
                Assert.Equal("System.IO.FileNotFoundException", (string)JObject.Parse(missing.PayloadJson)["ClassName"]);
            }
        }
    }
}
