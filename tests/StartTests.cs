/*
 * Checks the refusals Program.Main makes before its update window appears. Each test runs the tool
 * through Tool.Run in a fresh folder and compares the MessageBox texts it collects, in order.
 */
using System.IO;
using Xunit;

namespace PatchExe.Tests
{
    public class StartTests
    {
        [Fact]
        public void RefusedWhenVapIsNotInstalled()
        {
            string work = Tool.NewFolder();
            File.WriteAllText(Path.Combine(work, "update.ttt"), "");
            // Moving the registry folder hides it from MONO_REGISTRY_PATH, so the key cannot open;
            // finally moves it back because every test shares Host.
            Directory.Move(Tool.Host + "/registry", Tool.Host + "/registry.away");
            try
            {
                var messages = Tool.Run(work, null);
                Assert.Equal(new[] { "レジストリキーは開けませんでした", "Visual Analytics Platform が正しくインストールされていません。" }, messages);
            }
            finally
            {
                Directory.Move(Tool.Host + "/registry.away", Tool.Host + "/registry");
            }
            // After this refusal no lock file named after the tool is left in the working folder.
            Assert.False(File.Exists(Path.Combine(work, "更新ツール.exe.lock")));
        }

        [Fact]
        public void RefusedWhenUpdateFileIsMissing()
        {
            // A new folder has no update.ttt.
            Assert.Equal(new[] { "ファイルが見つかりませんでした。" }, Tool.Run(Tool.NewFolder()));
        }

        [Fact]
        public void VersionTxtMustHoldTheInstalledVersion()
        {
            string work = Tool.NewFolder();
            File.WriteAllText(Path.Combine(work, "update.ttt"), "");
            string version = Path.Combine(work, "version.txt");

            // With "4.0.0" on the first line the window must show, or Run throws, and no message
            // appears.
            File.WriteAllText(version, "4.0.0\nv5.0.0\n");
            Assert.Empty(Tool.Run(work, form => form.Close()));

            // An empty first line fails even though a version follows on the second.
            File.WriteAllText(version, "\nV5.0.0\n");
            Assert.Equal(new[] { "SetupのVersionが取得できませんでした." }, Tool.Run(work));

            File.WriteAllText(version, "4.0.0\n");
            var messages = Tool.Run(work);
            Assert.Single(messages);
            Assert.EndsWith("VAPWEBServer には適用することができません.", messages[0]);
        }
    }
}
