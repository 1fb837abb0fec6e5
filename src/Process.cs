/*
 * Runs an external program to completion and returns its exit code, optionally from a given
 * working directory. The process-wide current directory is switched for the call and restored in a
 * finally block. With prompt false the program starts directly and without a window; with prompt
 * true it starts with default settings.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PatchExe
{
    class Process
    {
        public static int CommandExec(String file, String args, String workDir, bool prompt) {
            String oldDir = Directory.GetCurrentDirectory();
            int ret;
            if (workDir != null) {
                Directory.SetCurrentDirectory(workDir);
            }
            try {
                // The global:: prefix is needed because this class hides
                // System.Diagnostics.Process.
                using (global::System.Diagnostics.Process cmd = new global::System.Diagnostics.Process()) {
                    ProcessStartInfo cmdInfo = cmd.StartInfo;
                    cmdInfo.FileName = file;
                    cmdInfo.Arguments = args;
                    if (!prompt) {
                        cmdInfo.UseShellExecute = false;
                        cmdInfo.CreateNoWindow = true;
                    }
                    cmd.Start();
                    // Blocks the caller until the program exits.
                    cmd.WaitForExit();
                    ret = cmd.ExitCode;
                }
            } finally {
                Directory.SetCurrentDirectory(oldDir);
            }
            return ret;
        }
        public static int CommandExec(String file, String args, String workDir) {
            return CommandExec(file, args, workDir, false);
        }
        public static int CommandExec(String file, String args) {
            return CommandExec(file, args, null);
        }
    }
}
