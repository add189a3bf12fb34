/*
 * During installation commit, after the base commit runs, starts the installed assembly unless a
 * process named LISPrintManager is already running; any error is swallowed so it cannot fail the
 * install.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace LISPrintManager
{
    [System.ComponentModel.RunInstaller(true)]
    public class SetupInstaller : System.Configuration.Install.Installer
    {
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            try
            {
                // The process name is matched without the ".exe" extension.
                Process[] pros = Process.GetProcessesByName("LISPrintManager");
                if (pros != null && pros.Length > 0) 
                {
                    return;
                }

                var path = typeof(SetupInstaller).Assembly.Location;
                if (File.Exists(path))
                {
                    System.Diagnostics.Process.Start(path);
                }
            }
            catch 
            {
            }
        }
    }
}
