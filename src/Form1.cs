/*
 * Shows a small window describing the pending update and applies it, either when the user clicks
 * the update button or silently, to two install directories that come from the registry. A run
 * stops three services and extracts the update archive into a working directory. It then runs the
 * prepatch programs, copies the payload folders that match the process bitness into the two
 * install directories, and runs the postpatch programs. Finally it restarts the services, whether
 * or not the earlier steps succeeded. All paths arrive through the Set methods before the form
 * loads or quietUpdate runs, and every step reads them from the shared m_ fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PatchExe
{
    public class Form1 : System.Windows.Forms.Form
    {
        #region iniファイル読み込み

        /// <summary>
        /// Win32 call that reads one value from an INI file into lpReturnedstring, truncated to fit
        /// nSize characters.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(
            string lpApplicationName,
            string lpKeyName,
            string lpDefault,
            System.Text.StringBuilder lpReturnedstring,
            int nSize,
            string lpFileName);

        /// <summary>
        /// Reads key from section of the INI file beside this assembly and returns defaultValue
        /// when the file, section or key is missing. The 256-character buffer holds at most 255
        /// characters of value, so a longer value comes back cut short.
        /// </summary>
        public string GetIniValue(string section, string key, string defaultValue)
        {
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            path = System.IO.Path.GetDirectoryName(path);
            path = System.IO.Path.Combine(path, "更新ツール.ini");
            System.Text.StringBuilder val = new System.Text.StringBuilder(256);
            GetPrivateProfileString(section, key, defaultValue, val, val.Capacity, path);
            return val.ToString();
        }
        #endregion


        #region レジストリ取得
        /// <summary>
        /// 64bitOSであるか
        /// </summary>
        /// <returns></returns>
        private bool is_64bit_os()
        {
            // Tests the pointer size of this process, so the result is true only for a 64-bit
            // process; a 32-bit process on 64-bit Windows gets false.
            if (IntPtr.Size == 8)
            {
                // 64bit環境時の処理
                return true;
            }
            else
            {
                // 32bit環境時の処理
                return false; 
            }
        }

        /// <summary>
        /// レジストリから値を取得する
        /// </summary>
        /// <param name="key">レジストリキー</param>
        /// <param name="key2">値の名前</param>
        /// <returns>キーから取得した値</returns>
        private string GetRegValue(string key, string key2, bool throwIfFail, bool wow6432) {
            // Reads a string value under HKEY_LOCAL_MACHINE. When wow6432 is set, the process is
            // 64-bit and key starts with SOFTWARE\ in any letter case, the key is redirected, e.g.
            // SOFTWARE\A\B becomes SOFTWARE\WOW6432Node\A\B. A missing key or value throws when
            // throwIfFail is set and otherwise yields an empty string, so callers test for an
            // empty string rather than null. key must be at least nine characters long for
            // Substring(0, 9).
            string value = null;
            if ((key.Substring(0, 9).ToUpper() == @"SOFTWARE\" && is_64bit_os()) & wow6432)
            {
                key = @"SOFTWARE\WOW6432Node\" + key.Substring(9);
            }
            Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false);
            if (regkey == null)
            {
                if(throwIfFail) throw new System.Exception(String.Format("ライセンス異常：レジストリに次のキーが見つかりません：{0}", key));
                return "";
            }
            // The cast needs a string-typed value; an empty key2 reads the key's default value.
            value = (string)regkey.GetValue(key2);
            if (value == null)
            {
                if (throwIfFail) throw new System.Exception(String.Format("ライセンス異常：レジストリに次のキーが見つかりません：{0} [{1}]", key2, key));
                return "";
            }
            regkey.Close();
            return value;
        }

        /// <summary>
        /// Redirection into WOW6432Node is on by default.
        /// </summary>
        private string GetRegValue(string key, string key2, bool throwIfFail) { 
            return GetRegValue(key, key2, throwIfFail, true);
        }

        /// <summary>
        /// Throws on any missing key or value.
        /// </summary>
        private string GetRegValue(string key, string key2)
        {
            return GetRegValue(key, key2, true);
        }

        /// <summary>
        /// VAPWSライトのディレクトリを取得する
        /// </summary>
        /// <returns>ROOTDIRの値</returns>
        private string GetVapwsDir()
        {
            // Throws when the key or its ROOTDIR value is absent, because the two-argument
            // overload always throws on failure.
            string rootdir = GetRegValue(@"SOFTWARE\MivaRen.\Visual Analytics Platform WEB Server\INFO", "ROOTDIR");
            return rootdir;
        }


        /// <summary>
        /// python実行パスを取得する
        /// </summary>
        /// <returns>INSTALL_PATHの値</returns>
        private string GetPythonPath()
        {
            // Reads the default value of the 64-bit or 32-bit InstallPath key, chosen by process
            // bitness, and appends the executable name, e.g. C:\Py becomes C:\Py\python.exe.
            // Either lookup throws when its key is missing.
            string path;
            if(is_64bit_os())
                path = GetRegValue(@"SOFTWARE\MivaRen.\Python64\PythonCore\2.6\InstallPath", "");
            else
                path = GetRegValue(@"SOFTWARE\MivaRen.\Python\PythonCore\2.6\InstallPath", "");
            path += @"\python.exe";
            return path;
        }

        #endregion

        #region initフォーム イベント

        // 「キャンセル」ボタン押下
        private void cancelButton_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
        #endregion


        #region アプリケーション プロシジャー

        /// <summary>
        /// Install root that receives the vap payload and is passed as the first argument to the
        /// batch programs.
        /// </summary>
        private String m_rootDir;
        /// <summary>
        /// Second install directory, which receives the vapws payload and is the second batch
        /// argument.
        /// </summary>
        private String m_vapwsDir;
        /// <summary>
        /// Full path of the extraction directory; the payload folders, the prepatch and postpatch
        /// folders and the cipher pass all live under it.
        /// </summary>
        private String m_tmpDir;
        /// <summary>
        /// Archive handed to the extractor in do_setup.
        /// </summary>
        private String m_updateFile;
        /// <summary>
        /// Display text for the date label.
        /// </summary>
        private String m_fileDate;
        private String m_patchDate;
        /// <summary>
        /// Full directory path that copyFile skips when it is handed exactly this string.
        /// </summary>
        private String m_exclude;

        // インストールファイルコピー
        private bool do_update(bool quiet) {

            // The wait cursor is restored only on the success path; on failure the form is closed
            // instead.
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

            try {
                String vapdir, wsdir;
                // Payload folders are picked by process bitness, and a missing folder is skipped,
                // so an archive may carry only one of the two.
                if (is_64bit_os()) {
                    vapdir = this.m_tmpDir + @"\vap64\";
                    wsdir = this.m_tmpDir + @"\vapws64\";
                } else {
                    vapdir = this.m_tmpDir + @"\vap32\";
                    wsdir = this.m_tmpDir + @"\vapws32\";
                }
                if (Directory.Exists(vapdir)) {
                    this.copyFile(vapdir, this.m_rootDir);
                }
                if (Directory.Exists(wsdir)) {
                    this.copyFile(wsdir, this.m_vapwsDir);
                }
            } catch (Exception e) {
                // Any failure, including a third failed copy attempt, ends the run here; do_run's
                // finally block still restarts the services.
                MessageBox.Show("コピーに失敗しました。\n" + e.Message,
                        "VAPWEBServer 更新ツール",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                this.Close();
                return false;
            }
            this.Cursor = System.Windows.Forms.Cursors.Default;
            return true;
        }

        private void run_pre_batch(bool quiet) {
            // Runs before any file is copied; run_post_patch runs its folder after the copy.
            String batDir = Path.Combine(m_tmpDir, "prepatch");
            this.run_misc_batch(batDir, quiet);
        }

        private void run_post_patch(bool quiet) {
            String batDir = Path.Combine(m_tmpDir, "postpatch");
            this.run_misc_batch(batDir, quiet);
        }
        #endregion

        #region ユーティリティ
        private void run_misc_batch(String batchDir, bool quiet) {
            // A missing folder means there is nothing to run.
            if(!Directory.Exists(batchDir))return;
            String[] files = Directory.GetFiles(batchDir);
            // Each program gets the two install directories as quoted arguments, e.g. "C:\A"
            // "C:\B".
            String arg = "\"" + m_rootDir + "\" \"" + m_vapwsDir + "\"";
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            for (int i = 0; i < files.Length; i++) {
                // Only names ending in .bat or .exe, compared case-sensitively, are run, in the
                // order GetFiles returns them. Each runs with batchDir as its working directory,
                // is waited for, shows its window unless quiet, and has its exit code ignored.
                if (files[i].EndsWith(".bat") || files[i].EndsWith(".exe")) {
                    Process.CommandExec(files[i], arg, batchDir, !quiet);
                }
            }
            this.Cursor = System.Windows.Forms.Cursors.Default;
        }

        private void procApache(bool start) {
            String procfile;
            if (is_64bit_os()) {
                // Chooses the configuration tool by bitness and falls back to the System32 tool
                // when the SysWOW64 one is missing; if neither exists, the whole step is skipped.
                procfile = @"C:\WINDOWS\SysWOW64\msiapacheconf64.exe";
            } else {
                procfile = @"C:\WINDOWS\System32\msiapacheconf.exe";
            }
            if (!File.Exists(procfile)) {
                procfile = @"C:\WINDOWS\System32\msiapacheconf.exe";
            }

            if (File.Exists(procfile)) {
                String arg;
                // Starting the server is done with a restart.
                if (start) arg = "--restart"; else arg = "--stop";
                int ret = Process.CommandExec(procfile, arg);
                // A failing tool ends the step silently and skips the resync below.
                if (ret != 0) {
                    return ; // 無視する
                }
                { // 再同期
                    // The Python one-liner runs the tool with --url=/_preset, takes its standard
                    // output as a URL and opens it; the tool path is passed as sys.argv[1]. The
                    // resync follows both stop and restart, and GetPythonPath throws out of this
                    // method when its registry key is missing.
                    arg = "-c \"import sys; import subprocess; p = subprocess.Popen([sys.argv[1], \\\"--url=/_preset\\\"], stdout=subprocess.PIPE, stderr=subprocess.PIPE); url, _ = p.communicate(); import urllib; urllib.urlopen(url)\"" + " \"" + procfile + "\"";
                    Process.CommandExec(this.GetPythonPath(), arg);
                }
            }
        }

        private void procVAPAPServer(bool start) { 
            String ROOTDIR;
            String procfile, arg;
            // Reads the key without WOW6432Node redirection and without throwing, so a server that
            // is not installed gives an empty string and the step is skipped.
            ROOTDIR = GetRegValue(@"SOFTWARE\MivaRen.\Visual Analytics Platform APServer\INFO", "ROOTDIR", false, false);
            if (ROOTDIR != "") {
                procfile = ROOTDIR + @"\aps\bin\VAPAPTools.exe";
                if(File.Exists(procfile)) {
                    if (start)
                        arg = "config start";
                    else
                        arg = "config stop";
                    int ret = Process.CommandExec(procfile, arg);
                    if (ret != 0) {
                        return; // 無視する
                    }
                }
            }
        }

        private void procVSLauncherService(bool start) {
            String arg;
            if (start) {
                arg = "start \"MSI VsLauncherService\"";
            } else {
                arg = "stop \"MSI VsLauncherService\"";
            }
            // Starts or stops the service through sc.exe; a non-zero exit, such as for a service
            // that is not installed, is ignored.
            int ret = Process.CommandExec(@"C:\Windows\System32\sc.exe", arg);
            if (ret != 0) {
                return; // 無視する
            }

        }

        /// <summary>
        /// Stops the three services, then extracts m_updateFile with the tar tool in the install
        /// root's Cmd folder. The tool runs in the parent of m_tmpDir, so relative paths in the
        /// archive resolve there. A non-zero exit reports the failure, closes the form and returns
        /// false. On success, cipher /d /s decrypts everything under m_tmpDir, and its exit code is
        /// ignored.
        /// </summary>
        private bool do_setup() {
            // サービスをストップ
            this.procApache(false);
            this.procVAPAPServer(false);
            this.procVSLauncherService(false);
            // ダウンロードしたファイルを解凍
            String command = this.m_rootDir + @"\Cmd\tar11.exe";
            String args = "zxf \"" + this.m_updateFile + "\"";
            int ret = Process.CommandExec(command, args, Path.GetDirectoryName(this.m_tmpDir), false);
            if (ret != 0) {
                // 解凍失敗
                MessageBox.Show("更新ファイルを解凍できませんでした",
                    "VAPWEBServer 更新ツール",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                this.Close();
                return false;
            } else {
                args = "/d /s:\"" + m_tmpDir + "\"";
                Process.CommandExec("cipher.exe", args, Path.GetDirectoryName(m_tmpDir),false);
            }
            return true;
        }

        /// <summary>
        /// Restarts the services in the same order they were stopped.
        /// </summary>
        private void do_teardown() {
            this.procApache(true);
            this.procVAPAPServer(true);
            this.procVSLauncherService(true);
        }

        /// <summary>
        /// Order matters: the services must be down before extraction and copying, prepatch runs
        /// before the copy and postpatch after it. The finally block restarts the services after
        /// success, after a false return and after an exception alike.
        /// </summary>
        private bool do_run(bool quiet) {
            try {
                if (!do_setup()) return false;
                run_pre_batch(quiet);
                if (!do_update(quiet)) return false;
                run_post_patch(quiet);
            } finally {
                this.do_teardown();
            }
            return true;
        }

        private void updateButton_Click(object sender, System.EventArgs e)
        {
            // On failure the error dialog has already been shown and the form closed, so nothing
            // more is done.
            if (!this.do_run(false)) return;
            MessageBox.Show("更新が正常に終了しました。",
                            "VAPWEBServer 更新ツール",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
            this.Close();
        }

        /// <summary>
        /// Recursively copies src into dist, creating dist when it is missing. Read-only is cleared
        /// on the source and on any existing target so the overwrite can succeed. Each file gets
        /// three attempts: an IOException on the first or second attempt waits 500 ms, and the
        /// third rethrows, which ends do_update. Subfolders recurse with a trailing backslash on
        /// dist.
        /// </summary>
        private void copyFile(String src, String dist)
        {
            // The comparison is an exact, case-sensitive string match; subfolders arrive here as
            // full paths from GetFullPath.
            if (this.m_exclude != null && src == this.m_exclude) {
                return;
            }
            String[] files = Directory.GetFiles(src);
            String[] dirs = Directory.GetDirectories(src);
            if (!Directory.Exists(dist)) {
                Directory.CreateDirectory(dist);
            }
            for (int i = 0; i < files.Length; i++)
            {
                String fSrc = Path.GetFullPath(files[i]);
                String fDist = dist + @"\" + Path.GetFileName(files[i]);
                File.SetAttributes(fSrc, File.GetAttributes(fSrc) & ~(System.IO.FileAttributes.ReadOnly));
                if (File.Exists(fDist)) {
                    File.SetAttributes(fDist, File.GetAttributes(fDist) & ~(System.IO.FileAttributes.ReadOnly));
                }
                for (var j = 0; j < 3; j++) {
                    try {
                        File.Copy(fSrc, fDist, true);
                    }catch(IOException e){
                        if (j < 2) {
                            Thread.Sleep(500);
                        } else {
                            throw e;
                        }
                        continue;
                    }
                    break;
                }
            }
            for (int i = 0; i < dirs.Length; i++)
            {
                String dirSrc = Path.GetFullPath(dirs[i]);
                this.copyFile(dirSrc, dist + @"\" + Path.GetFileName(dirs[i]) + @"\");
            }
        }

        private void formLoad(object sender, System.EventArgs args)
        {
            // Fills the labels from the shared fields and from the INI AppName, which defaults to
            // VAPWEBServer; GetVapwsDir throws if its registry entry is missing.
            this.dayLabel.Text = String.Format("{0} 現在", this.m_fileDate);
            installLabel.Text = GetVapwsDir();
            this.appLabel.Text = String.Format("このツールでは、{0} を", GetIniValue("DEFAULT", "AppName", "VAPWEBServer"));

            // 最前面に持ってくる
            this.TopMost = true;
            // Switching TopMost off again leaves the window raised but not pinned above other
            // windows.
            this.TopMost = false;
        }

        /// <summary>
        /// All setters must be called before the form loads or quietUpdate runs, because every step
        /// reads these fields.
        /// </summary>
        public void SetRootDir(String rootDir)
        {
            this.m_rootDir = rootDir;
        }
        public void SetVapwsDir(String vapwsDir)
        {
            this.m_vapwsDir = vapwsDir;
        }
        public void SetTmpDir(String tmpDir)
        {
            this.m_tmpDir = tmpDir;
        }
        public void SetUpdateFile(String updateFile)
        {
            this.m_updateFile = updateFile;
        }
        public void SetFileDate(String fileDate)
        {
            this.m_fileDate = fileDate;
        }
        public void SetPatchDate(String patchDate)
        {
            this.m_patchDate = patchDate;
        }
        public void SetExcludeDir(String excludeDir)
        {
            this.m_exclude = excludeDir;
        }

        /// <summary>
        /// Runs the whole update without showing the form; error dialogs from the steps still
        /// appear, and the result is discarded.
        /// </summary>
        public void quietUpdate() {
            this.do_run(true);
        }

        #endregion

        #region 構築コード

        // 関連付けられたコンポーネントの最後を記録する
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button updateButton;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label installLabel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label dayLabel;
        private System.Windows.Forms.Label appLabel;

        /// <summary>
        /// Builds only the controls; the update paths arrive later through the setters.
        /// </summary>
        public Form1() {
            this.InitializeComponent();
        }

        // すべての使用されているリソースを解放する
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        //
        // 必要なメソッド - デザイナをサポートするために使用されます
        //
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.cancelButton = new System.Windows.Forms.Button();
            this.updateButton = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.installLabel = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.dayLabel = new System.Windows.Forms.Label();
            this.appLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(348, 124);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(72, 32);
            this.cancelButton.TabIndex = 17;
            this.cancelButton.Text = "キャンセル";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // updateButton
            // 
            this.updateButton.Location = new System.Drawing.Point(270, 124);
            this.updateButton.Name = "updateButton";
            this.updateButton.Size = new System.Drawing.Size(72, 32);
            this.updateButton.TabIndex = 16;
            this.updateButton.Text = "更新";
            this.updateButton.Click += new System.EventHandler(this.updateButton_Click);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 129);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(232, 16);
            this.label5.TabIndex = 15;
            this.label5.Text = "更新には右の更新ボタンをクリックしてください。";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 97);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(40, 16);
            this.label4.TabIndex = 14;
            this.label4.Text = "です。";
            // 
            // installLabel
            // 
            this.installLabel.Location = new System.Drawing.Point(28, 81);
            this.installLabel.Name = "installLabel";
            this.installLabel.Size = new System.Drawing.Size(400, 32);
            this.installLabel.TabIndex = 13;
            this.installLabel.Text = "インストールディレクトリ";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 65);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(184, 16);
            this.label3.TabIndex = 12;
            this.label3.Text = "インストールされているディレクトリは、";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(136, 16);
            this.label2.TabIndex = 11;
            this.label2.Text = "の 最新版へ更新します。";
            // 
            // dayLabel
            // 
            this.dayLabel.Location = new System.Drawing.Point(28, 25);
            this.dayLabel.Name = "dayLabel";
            this.dayLabel.Size = new System.Drawing.Size(224, 16);
            this.dayLabel.TabIndex = 10;
            this.dayLabel.Text = "年月日";
            // 
            // appLabel
            // 
            this.appLabel.Location = new System.Drawing.Point(12, 9);
            this.appLabel.Name = "appLabel";
            this.appLabel.Size = new System.Drawing.Size(408, 16);
            this.appLabel.TabIndex = 9;
            this.appLabel.Text = "このツールでは、Visual Analytics Platform を";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(429, 162);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.updateButton);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.installLabel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dayLabel);
            this.Controls.Add(this.appLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "更新ツール";
            this.Load += new System.EventHandler(this.formLoad);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
