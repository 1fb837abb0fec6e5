/*
 * Runs the tool inside the test process against one shared host folder. The static constructor
 * builds that host once with stubs/host.sh and points the process's VAP_HOST, MONO_REGISTRY_PATH
 * and PATH at it, so every test sees the same host, one test at a time. A test writes update.ttt
 * with Package or by hand, then calls Run, which invokes Program.Main on its own thread and
 * returns the texts of the message boxes it closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PatchExe;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatchExe.Tests
{
    // Runs 更新ツール as the program runs it: Program.Main on an STA thread, in a working folder of
    // the test's own, under a stand-in host laid out by stubs/host.sh; a Timer answers each MessageBox.
    static class Tool
    {
        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a path, and the repository is taken as
        /// four folders above the test assembly's folder.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(new Uri(typeof(Tool).Assembly.CodeBase).LocalPath), "../../../.."));
        public static readonly string Host = Path.Combine(NewFolder(), "host");

        static Tool()
        {
            Sh("bash " + Repo + "/stubs/host.sh", Repo, Host);
            // These are set only after host.sh has finished; host.sh gets the host through Sh's
            // vapHost argument instead.
            Environment.SetEnvironmentVariable("VAP_HOST", Host);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Host + "/registry");
            // Host/bin comes first, so commands the tool starts by name are found there before
            // anywhere else on PATH.
            Environment.SetEnvironmentVariable("PATH", Host + "/bin:" + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string NewFolder()
        {
            // Format "N" gives 32 hex digits with no hyphens, so each call yields a new folder
            // name.
            string dir = Path.Combine(Path.GetTempPath(), "patchexe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Sh(string command, string dir, string vapHost = null)
        {
            // The command is placed inside double quotes for bash -c, so it must contain no double
            // quotes of its own.
            var info = new ProcessStartInfo("bash", "-c \"" + command + "\"") { WorkingDirectory = dir, UseShellExecute = false };
            if (vapHost != null) info.EnvironmentVariables["VAP_HOST"] = vapHost;
            var p = Process.Start(info);
            p.WaitForExit();
            // A nonzero exit fails the test, and the message quotes the command.
            Assert.True(p.ExitCode == 0, command + " exited " + p.ExitCode);
        }

        // update.ttt in work: a tar.gz of VAPWEBServer/<path> for each file; a .bat is a shell script
        public static void Package(string work, params string[] pathsAndTexts)
        {
            // Arguments come in pairs: a path under VAPWEBServer, then its text; with an odd count
            // the last path has no text and indexing throws.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string file = Path.Combine(work, "VAPWEBServer", pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndTexts[i + 1]);
            }
            // The staging folder is removed, so only update.ttt is added to the working folder.
            Sh("chmod -R +x VAPWEBServer && tar czf update.ttt VAPWEBServer && rm -r VAPWEBServer", work);
        }

        // Program.Main in work; onWindow gets the update window once it shows (default: it is closed).
        // Returns the texts of the MessageBoxes shown, each answered with its default.
        public static List<string> Run(string work, Action<Form> onWindow = null)
        {
            var messages = new List<string>();
            Exception error = null;
            var main = new Thread(() =>
            {
                // The current directory is process-wide, which is one reason test parallelization
                // is disabled.
                Directory.SetCurrentDirectory(work);
                // A WinForms timer ticks on this thread's message loop, including while a modal
                // MessageBox waits, so it can close boxes that Main is blocked on.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                Form window = null;
                timer.Tick += (s, e) =>
                {
                    // OpenForms is copied first because closing a form changes that collection
                    // during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // A form counts as a message box only if it has a private instance field
                        // named msgbox_text; closing it lets Main continue.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null)
                        {
                            messages.Add((string)text.GetValue(form));
                            form.Close();
                        }
                        else if (form is Form1 && window == null && form.Visible)
                        {
                            window = form;
                            // Only the first visible Form1 reaches the callback. BeginInvoke runs
                            // it after this tick returns, so boxes the callback opens are still
                            // answered by later ticks.
                            form.BeginInvoke(onWindow ?? (f => f.Close()), form);
                        }
                    }
                };
                timer.Start();
                try
                {
                    // Main is private and static, so it is found by reflection; Invoke wraps what
                    // it throws, and the inner exception is kept.
                    typeof(Form1).Assembly.GetType("PatchExe.Program")
                        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                }
                catch (TargetInvocationException e) { error = e.InnerException; }
                timer.Dispose();
                // If a callback was given but no window appeared, the error lists the messages
                // collected so far to show what stopped the tool.
                if (onWindow != null && window == null && error == null) error = new Exception("no window: " + string.Join(" / ", messages));
            });
            // WinForms expects its UI thread to be single-threaded apartment.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Waiting at most 60 seconds makes a tool stuck on an unanswered window fail the test
            // instead of hanging it.
            Assert.True(main.Join(60000), "the tool did not end");
            // An exception on the tool's thread would not fail the test by itself, so it is thrown
            // again here.
            if (error != null) throw error;
            return messages;
        }
    }
}
