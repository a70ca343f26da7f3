using System;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace DbMigrate
{
    static class Program
    {
        public static Semaphore _sem;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // run once only, stop and quit when instance already run.
            bool alreadyExists;
            // The semaphore name is global, so every copy of the tool started on the machine sees
            // the same object.
            _sem = PublicUtil.GlobalLock.CreateSemaphore("ecoMigrateTool{99408ED3-BAC1-4C30-93C3-158552CF8138}", out alreadyExists);
            if (alreadyExists == true)
            {
                // close this instance immediately
                if (_sem != null)
                {
                    _sem.Close();
                    _sem.Dispose();
                    _sem = null;
                }

                // bring previous instance to front
                NativeMethods.PostMessage((IntPtr)NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);

                MessageBox.Show("DbMigrate is already running");

                // This gives the posted message time to be delivered before the process ends.
                Thread.Sleep(100);
                Application.Exit();
                return;
            }

            // determine whether to run as an Administrator
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // close this instance immediately
                if (_sem != null)
                {
                    _sem.Close();
                    _sem.Dispose();
                    _sem = null;
                }

                // Restart program and run as admin
                String exeName = Process.GetCurrentProcess().MainModule.FileName;
                ProcessStartInfo startInfo = new ProcessStartInfo(exeName);
                // "runas" asks Windows for elevation. The semaphore was already released above, so
                // the elevated copy can take it.
                startInfo.Verb = "runas";
                try
                {
                    System.Diagnostics.Process.Start(startInfo);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // The user declined the elevation prompt.
                }
                Application.Exit();
                return;
            }


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new DbMigrate());

            // for release at the very end
            if (_sem != null)
            {
                _sem.Close();
                _sem.Dispose();
                _sem = null;
            }
        }
    }
}
