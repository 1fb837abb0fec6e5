/*
 * Runs whole updates: Package builds update.ttt, then the tool runs either through stubs/start.sh
 * as a separate process or through Tool.Run with a callback that clicks updateButton. The tests
 * check the files copied into the host folders and the commands recorded in calls.log.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PatchExe.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The script writes its phase name {0}, both of its arguments and the a.txt found under
        /// the first argument; a.txt reads "old" for prepatch and "new" for postpatch, which shows
        /// the copy happens between them.
        /// </summary>
        const string Batch = "#!/bin/sh\necho {0} $1 $2 $(cat $1/a.txt) >> $VAP_HOST/calls.log\n";

        [Fact]
        public void QuietUpdateFromTheStartCommand()
        {
            string work = Tool.NewFolder();
            // This test gets its own host, because start.sh runs as a child process that receives
            // VAP_HOST through Sh and not from Tool.Host.
            string host = Path.Combine(Tool.NewFolder(), "host");
            Tool.Sh("bash " + Tool.Repo + "/stubs/host.sh", work, host);
            File.WriteAllText(host + "/VAP/a.txt", "old");
            // Files under vap64 land in VAP and those under vapws64 in VAPWS, with subfolders
            // kept, as the asserts below show.
            Tool.Package(work, "vap64/a.txt", "new", "vap64/sub/b.txt", "deep", "vapws64/w.txt", "ws",
                "prepatch/1.bat", string.Format(Batch, "prepatch"), "postpatch/1.bat", string.Format(Batch, "postpatch"));
            // Nothing can answer a window in start.sh's process, so with quiet.txt present the
            // update must finish without waiting for input.
            File.WriteAllText(work + "/quiet.txt", "");

            Tool.Sh(Tool.Repo + "/stubs/start.sh", work, host);

            Assert.Equal("new", File.ReadAllText(host + "/VAP/a.txt"));
            Assert.Equal("deep", File.ReadAllText(host + "/VAP/sub/b.txt"));
            Assert.Equal("ws", File.ReadAllText(host + "/VAPWS/w.txt"));
            // With python.exe lines dropped, the log must hold exactly this order: stop services,
            // unpack, cipher, prepatch, postpatch, restart.
            Assert.Equal(new[] {
                "msiapacheconf64.exe --stop", "VAPAPTools.exe config stop", "sc.exe stop MSI VsLauncherService",
                "tar11.exe zxf " + work + "/update.ttt", "cipher.exe /d /s:" + work + "/VAPWEBServer",
                "prepatch " + host + "/VAP " + host + "/VAPWS old", "postpatch " + host + "/VAP " + host + "/VAPWS new",
                "msiapacheconf64.exe --restart", "VAPAPTools.exe config start", "sc.exe start MSI VsLauncherService",
            }, File.ReadAllLines(host + "/calls.log").Where(line => !line.StartsWith("python.exe ")));
            // The unpacked VAPWEBServer folder must be gone afterwards, leaving only the inputs.
            Assert.Equal(new[] { "quiet.txt", "update.ttt" },
                Directory.GetFileSystemEntries(work).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void UpdateButtonCopiesThePackageAndReportsSuccess()
        {
            string work = Tool.NewFolder();
            Tool.Package(work, "vap64/window.txt", "vap", "vapws64/window.txt", "ws");
            // The click runs the update from the window, and the timer collects the result box.
            var messages = Tool.Run(work, form => ((Button)form.Controls["updateButton"]).PerformClick());
            Assert.Equal(new[] { "更新が正常に終了しました。" }, messages);
            Assert.Equal("vap", File.ReadAllText(Tool.Host + "/VAP/window.txt"));
            Assert.Equal("ws", File.ReadAllText(Tool.Host + "/VAPWS/window.txt"));
        }

        [Fact]
        public void FailedUnpackOrCopyIsReportedAndEndsTheUpdate()
        {
            string work = Tool.NewFolder();
            // Text that is not a tar archive fails at unpacking, and that message is the only one.
            File.WriteAllText(Path.Combine(work, "update.ttt"), "not a tar");
            var messages = Tool.Run(work, form => ((Button)form.Controls["updateButton"]).PerformClick());
            Assert.Equal(new[] { "更新ファイルを解凍できませんでした" }, messages);

            work = Tool.NewFolder();
            // A plain file named "file" in VAP blocks the folder that a.txt needs, so the copy
            // fails.
            File.WriteAllText(Tool.Host + "/VAP/file", "");
            Tool.Package(work, "vap64/file/a.txt", "new", "postpatch/1.bat", string.Format(Batch, "postpatch"));
            messages = Tool.Run(work, form => ((Button)form.Controls["updateButton"]).PerformClick());
            Assert.StartsWith("コピーに失敗しました。", Assert.Single(messages));
            // A failed copy must end the update before any postpatch script writes to calls.log.
            Assert.DoesNotContain(File.ReadAllLines(Tool.Host + "/calls.log"), line => line.StartsWith("postpatch"));
        }
    }
}
