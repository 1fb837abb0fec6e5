/*
 * Entry point that checks preconditions, hands paths to Form1 and runs the update either silently
 * or through the window. It holds a lock file for the whole run and confirms that both install
 * directories are registered. It refuses to proceed while the install root's own executables are
 * running. It requires update.ttt in the current directory and, when version.txt is present, a
 * matching version. Afterwards it deletes the extraction directory and the lock file.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace PatchExe
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The writer stays open for the whole run, so the lock file is held until the finally
            // block.
            StreamWriter sw = null;
            String exeDir = Directory.GetCurrentDirectory();
            try
            {
                try
                {
                    // Writes the lock in Shift-JIS (code page 932) into the current directory. If
                    // that fails, the temp folder is used and exeDir switches to it, which also
                    // moves the extraction directory built from exeDir below.
                    sw = new StreamWriter("./更新ツール.exe.lock", false, Encoding.GetEncoding(932));
                    sw.WriteLine("now updating");
                    sw.Flush();
                }
                catch (Exception)
                {
                    exeDir = Path.GetTempPath();
                    sw = new StreamWriter(Path.Combine(exeDir, "更新ツール.exe.lock"), false, Encoding.GetEncoding(932));
                    sw.WriteLine("now updating");
                    sw.Flush();
                }

                String vapRootDir;
                String wsDir;
                try {
                    //VAPのルートディレクトリを取得
                    vapRootDir = vmsTool.GetVapRootDir();
                    //VAPWEBサーバのルートディレクトリを取得
                    wsDir = vmsTool.GetVapwsDir();
                }
                catch (Exception)
                {
                    // A failure of either directory lookup aborts before anything is changed.
                    MessageBox.Show(
                        "Visual Analytics Platform が正しくインストールされていません。",
                        "VAPWEBServer 更新ツール",
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Hand);
                    return;
                }

                // ルートディレクトリ下のprocessが起動しているかチェクする
                System.Diagnostics.Process[] ps = System.Diagnostics.Process.GetProcesses();
                // Compares each process's main module path with the install root; processes whose
                // module cannot be read throw, and the empty catch skips them.
                foreach(System.Diagnostics.Process p in ps){
                    try
                    {
                        if (p.ProcessName == "VAP" && p.MainModule.FileName == vapRootDir + @"\VAP.exe")
                        {
                            MessageBox.Show(
                                "Visual Analytics Platform(VAP.exe)を終了してください。",
                                "VAPWEBServer 更新ツール",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Hand);
                            return;
                        }

                        if (p.ProcessName == "VAPForBatch" && p.MainModule.FileName == vapRootDir + @"\VAPForBatch.exe")
                        {
                            MessageBox.Show(
                                "VAPのバッチプロセス(VAPInterfaceClient.exe,VAPConsoleBatch.exe)を終了してください。",
                                "VAPWEBServer 更新ツール",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Hand);
                            return;
                        }
                    }
                    catch (Exception) {
                    }
                }

                String updateFile = null;
                try
                {
                    // Resolved against the current directory, not the executable's location.
                    updateFile = Path.GetFullPath("update.ttt");
                    if (!File.Exists(updateFile))
                    {
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        "ファイルが見つかりませんでした。",
                        "VAPWEBServer 更新ツール",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                    return;
                }

                DateTime wt;
                try
                {
                    // ファイルの日付を取得
                    wt = System.IO.File.GetLastWriteTime(updateFile);
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        String.Format("更新用ファイル {0} が見つかりません。", updateFile),
                        "VAPWEBServer 更新ツール",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                    return;
                }
                // strWt is the text shown on the form, while patchDate holds the same time in
                // yyyy.MM.dd form.
                String strWt = wt.ToLongDateString() + " " + wt.ToLongTimeString();
                String patchDate = wt.ToString("yyyy.MM.dd");

                //バージョンチェック
                if (File.Exists(@"./version.txt"))
                {
                    //パッチファイルのバージョンが, インストールされているプログラムのバージョンが異なる場合
                    if (!vmsTool.versionCheck())
                        return;
                }

                // Extraction directory under exeDir, together with its patch subfolder, which
                // copyFile skips.
                var tmpDir = Path.GetFullPath(Path.Combine(exeDir, "VAPWEBServer"));
                var excludeDir = Path.GetFullPath(Path.Combine(tmpDir, "patch"));
                //処理開始
                Form1 f = new Form1();
                f.SetRootDir(vapRootDir);
                f.SetVapwsDir(wsDir);
                f.SetTmpDir(tmpDir);
                f.SetUpdateFile(updateFile);
                f.SetFileDate(strWt);
                f.SetPatchDate(patchDate);
                f.SetExcludeDir(excludeDir);
                // A quiet.txt file in the current directory selects the windowless run.
                if (File.Exists("./quiet.txt")) {
                    f.quietUpdate();
                }else{
                    Application.Run(f);
                }
                // Removes the extracted files whatever the result; a failed delete is ignored.
                if (Directory.Exists(tmpDir)) {
                    try {
                        Directory.Delete(tmpDir, true);
                    } catch (Exception) {
                    }
                }
            }
            finally
            {
                // The writer is closed before the lock file is deleted from whichever directory it
                // was created in.
                if(sw != null)
                    sw.Close();
                File.Delete(Path.Combine(exeDir, "更新ツール.exe.lock"));
            }
        }
    }
}
