/*
 * Reads the update window's labels and checks its cancel button, using Tool.Run callbacks that
 * find controls by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PatchExe.Tests
{
    public class WindowTests
    {
        [Fact]
        public void WindowShowsFileDateInstallFolderAndAppNameOfTheIni()
        {
            string work = Tool.NewFolder();
            string update = Path.Combine(work, "update.ttt");
            File.WriteAllText(update, "");
            var written = new DateTime(2026, 1, 2, 3, 4, 5);
            File.SetLastWriteTime(update, written);
            // The ini sits beside the assembly and is deleted afterwards, so later tests run
            // without one.
            string ini = Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "更新ツール.ini");
            var labels = new List<string>();
            Action<Form> read = form =>
            {
                labels.Add(form.Controls["dayLabel"].Text + "|" + form.Controls["installLabel"].Text + "|" + form.Controls["appLabel"].Text);
                form.Close();
            };
            try
            {
                // AppName is taken only from [DEFAULT], with its spaces trimmed; the second file's
                // [DEFAULT] has no AppName, so the label falls back to VAPWEBServer.
                File.WriteAllText(ini, "[Other]\nAppName=Wrong\n[DEFAULT]\n AppName = 分析サーバ \n");
                Tool.Run(work, read);
                File.WriteAllText(ini, "[DEFAULT]\nName=x\n[Other]\nAppName=Wrong\n");
                Tool.Run(work, read);
            }
            finally
            {
                File.Delete(ini);
            }
            // dayLabel shows the last-write time of update.ttt in long date and long time form;
            // installLabel shows Host/VAPWS.
            string fixedLabels = written.ToLongDateString() + " " + written.ToLongTimeString() + " 現在|" + Tool.Host + "/VAPWS|このツールでは、";
            Assert.Equal(new[] { fixedLabels + "分析サーバ を", fixedLabels + "VAPWEBServer を" }, labels);
        }

        [Fact]
        public void CancelClosesTheWindowAndUpdatesNothing()
        {
            string work = Tool.NewFolder();
            Tool.Package(work, "vap64/cancelled.txt", "x");
            // The log is deleted first, so its absence afterwards shows that cancelling started no
            // command.
            File.Delete(Tool.Host + "/calls.log");
            Assert.Empty(Tool.Run(work, form => ((Button)form.Controls["cancelButton"]).PerformClick()));
            Assert.False(File.Exists(Tool.Host + "/calls.log"));
            Assert.False(File.Exists(Tool.Host + "/VAP/cancelled.txt"));
        }
    }
}
