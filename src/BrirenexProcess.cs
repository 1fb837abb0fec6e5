/*
 * Runs an external program, waits for it to exit and returns its exit code, switching the
 * process-wide current directory meanwhile if asked. The shorter overloads keep the current
 * directory and hide the window.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PatchExe
{
	/// <summary>
	/// シェルからコマンドライン実行
	/// </summary>
	internal class BrirenexProcess
	{
		/// <summary>
		/// コマンドライン実行
		/// </summary>
		public static int CommandExec(string file, string args, string workDir, bool prompt)
		{
			string oldCurrentDir = Directory.GetCurrentDirectory();
			// A null workDir leaves the current directory as it is.
			if (workDir != null)
				Directory.SetCurrentDirectory(workDir);
			try
			{
				using (System.Diagnostics.Process p = new System.Diagnostics.Process())
				{
					ProcessStartInfo info = p.StartInfo;
					info.FileName = file;
					info.Arguments = args;
				
					// With prompt false, the program starts directly rather than through the
					// shell, and no console window is shown.
					if (!prompt)
					{
						info.UseShellExecute = false;
						info.CreateNoWindow = true;
					}

					p.Start();
					p.WaitForExit();
					return p.ExitCode;
				}
			}
			finally
			{
				// Restores the saved directory even if Start throws.
				Directory.SetCurrentDirectory(oldCurrentDir);
			}
		}
		public static int CommandExec(string file, string args, string workDir)
		{
			return CommandExec(file, args, workDir, false);
		}
		public static int CommandExec(string file, string args)
		{
			return CommandExec(file, args, null);
		}
	}
}
