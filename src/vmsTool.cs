/*
 * Static registry and version helpers that Program uses before the window opens. GetRegValue backs
 * both directory lookups and the installed-version read, and versionCheck compares that version
 * with the lines of version.txt. Failures show a message box as well as throwing or returning
 * false, so callers only need to abort.
 */
using System;
using Microsoft;
using System.IO;
using System.Windows.Forms;

namespace PatchExe
{
    class vmsTool
    {
        #region レジストリ取得
        /// <summary>
        /// レジストリから値を取得する
        /// </summary>
        /// <param name="key">レジストリキー</param>
        /// <param name="key2">値の名前</param>
        /// <returns>キーから取得した値</returns>
        public static string GetRegValue(string key, string key2)
        {
            // Tries the WOW6432Node form of a SOFTWARE\ key first and then the key as given, e.g.
            // SOFTWARE\A\B is tried as SOFTWARE\WOW6432Node\A\B, then unchanged. This does not
            // depend on bitness and never returns empty: a missing key or value shows a message
            // box and throws. key must be at least nine characters long for Substring(0, 9).
            string value = null;

            String subkey = "";
            if (key.Substring(0, 9).ToUpper() == @"SOFTWARE\")
            {
                subkey = @"SOFTWARE\WOW6432Node\" + key.Substring(9);
            }

            Microsoft.Win32.RegistryKey regkey = null;
            // まずWOW6432Nodeキー配下から探す
            if (subkey != "")
            {
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, false);
            }
            if (regkey == null)
            {
                // 見つからない場合は次に見るべきレジストリキー配下から探す
                regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key, false);
            }

            if (regkey == null)
            {
                MessageBox.Show("レジストリキーは開けませんでした");
                throw new Exception(String.Format("ライセンス異常：レジストリに次のキーが見つかりません：{0}", key));
            }

            // The cast needs a string-typed value.
            value = (string)regkey.GetValue(key2);

            if (value == null)
            {
                MessageBox.Show("レジストリの値を取得できませんでした");
                throw new Exception(String.Format("ライセンス異常：レジストリに次のキーが見つかりません：{0} [{1}]", key2, key));
            }

            regkey.Close();

            return value;
        }

        /// <summary>
        /// VAPのディレクトリを取得する
        /// </summary>
        /// <returns>ROOTDIRの値</returns>
        public static string GetVapRootDir()
        {
            // Throws, after a message box, when the entry is missing.
            string rootdir = GetRegValue(@"SOFTWARE\MivaRen.\Visual Analytics Platform\RUNTIME", "ROOTDIR");
            return rootdir;
        }

        /// <summary>
        /// VAPWSライトのディレクトリを取得する
        /// </summary>
        /// <returns>ROOTDIRの値</returns>
        public static string GetVapwsDir()
        {
            string rootdir = GetRegValue(@"SOFTWARE\MivaRen.\Visual Analytics Platform WEB Server\INFO", "ROOTDIR");
            return rootdir;
        }

        /// <summary>
        /// パッチファイルのバージョン, インストールされているプログラムのバージョンが異なる場合
        /// </summary>
        /// <returns>true:バージョンが一致 false:不一致</returns>
        public static bool versionCheck()
        { 
            // Reads the installed version from the registry, then scans version.txt in the current
            // directory line by line. The first line equal to that version, ignoring case, returns
            // true. An empty line stops the scan with false, and reaching the end without a match
            // reports a mismatch and returns false. The reader is closed in finally on every path.
            String readbuf = "";
            StreamReader sr = null;
            String nowVer = "";

            try
            {
                // インストーラと同じバージョンのチェック 
                nowVer = vmsTool.GetRegValue(@"SOFTWARE\MivaRen.\Visual Analytics Platform WEB Server\INFO\", "VERSION");
            }
            catch
            {
                // Shown after GetRegValue's own message box when the version cannot be read.
                MessageBox.Show("申し訳ありません\nこのパッチはセットアップでインストールした\n" +
                    "VAPWEBServer 以外には適用することができません.", "エラー",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return false;
            }

            try
            {
                // バージョン取得
                sr = new StreamReader(@"version.txt");
                while (!sr.EndOfStream)
                {
                    readbuf = sr.ReadLine();

                    // An empty line, even one after non-matching lines, ends the check as a
                    // failure.
                    if (readbuf == "")
                    {
                        MessageBox.Show("SetupのVersionが取得できませんでした.", "エラー",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }

                    // Both sides are lowered, so e.g. 1.0A matches 1.0a.
                    if (readbuf.ToLower() == nowVer.ToLower())
                    {
                        // 一致したら終了
                        return true;
                    }

                }

                // バージョンがそぐわない場合
                MessageBox.Show("申し訳ありません\nこのパッチはこのマシンにインストールされている\n" +
                  "VAPWEBServer には適用することができません.", "エラー",
                  MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return false;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }

         }

        #endregion


    }
} 
