/*
 * Starts the installer form at most once across the machine: a named mutex turns a second launch
 * into an information message. A /uninstall or --uninstall argument is passed to the form as its
 * uninstall flag.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace Elrivia.GhTutor.Installer
{
    internal static class Program
    {
        /// <summary>
        /// The Global prefix puts the mutex in the namespace shared by all sessions, so a launch
        /// from another signed-in user is also rejected.
        /// </summary>
        private const string InstanceMutexName = @"Global\ElriviaGhTutor.Installer";
        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            using (var instanceMutex = new Mutex(true, InstanceMutexName, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(
                        "安装器已经在运行，请先完成或关闭现有窗口。",
                        "lannera 犀牛GH 双语教学助手",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                bool uninstall = false;
                // Matching is case-insensitive and the first match ends the scan; a null args
                // array counts as empty.
                foreach (string argument in args ?? Array.Empty<string>())
                {
                    if (string.Equals(argument, "/uninstall", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(argument, "--uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        uninstall = true;
                        break;
                    }
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallerForm(uninstall));
                GC.KeepAlive(instanceMutex);
            }
        }
    }
}
