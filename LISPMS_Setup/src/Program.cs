/*
 * Runs a single-instance setup program that replaces any installed product sharing the upgrade
 * code with the MSI embedded in this executable. Main takes a machine-wide named mutex, then shows
 * the progress form, and the form's Shown event drives the rest. RunSetupAsync calls the static
 * helpers in a fixed order: stop the named processes, extract the MSI to a fresh temp folder,
 * enumerate related products, uninstall each one, stop the processes again, then install. Each
 * blocking step runs on a worker thread through Task.Run. The form updates its labels and progress
 * bar between steps and refuses to close until the sequence succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace LISPMS_Setup
{
    internal static class Program
    {
        /// <summary>
        /// Upgrade code passed to MsiEnumRelatedProducts, so every installed product registered
        /// under it is treated as a previous version to remove.
        /// </summary>
        private const string UpgradeCode = "{EFC6FDBE-0A1F-4FE5-815A-1BD3466F1EA3}";
        private const string MsiResourceName = "LISPMS_Setup.LISPMS.msi";
        /// <summary>
        /// The "Global\" prefix places the mutex in the machine-wide namespace, so a second copy
        /// started from another user session also sees it.
        /// </summary>
        private const string MutexName = "Global\\MIMENIX_LISPMS_SETUP";

        /// <summary>
        /// Windows and Windows Installer result codes, compared against the status from
        /// MsiEnumRelatedProducts and the exit code of msiexec.
        /// </summary>
        private const int ErrorSuccess = 0;
        private const int ErrorNoMoreItems = 259;
        private const int ErrorUnknownProduct = 1605;
        private const int ErrorProductUninstalled = 1614;
        private const int ErrorSuccessRebootInitiated = 1641;
        private const int ErrorSuccessRebootRequired = 3010;

        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // The using block wraps Application.Run, so the mutex stays held until the form
            // closes. Passing true asks for initial ownership, and createdNew is false when
            // another process already created the mutex.
            using (new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(
                        "LISPMS 설치가 이미 진행 중입니다.",
                        "LISPMS",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupProgressForm());
            }
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiEnumRelatedProducts(
            string lpUpgradeCode,
            uint dwReserved,
            uint iProductIndex,
            StringBuilder lpProductBuf);

        /// <summary>
        /// Copies the embedded MSI resource to destinationPath. FileMode.Create overwrites any
        /// existing file there. A missing resource throws, and the progress form shows that
        /// message.
        /// </summary>
        private static void ExtractMsi(string destinationPath)
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(MsiResourceName))
            {
                if (resource == null)
                {
                    throw new InvalidOperationException(
                        "설치 프로그램에 LISPMS.msi가 포함되어 있지 않습니다. LISPMS를 먼저 Release 빌드한 후 LISPMS_Setup을 다시 빌드해주세요.");
                }

                using (FileStream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    resource.CopyTo(output);
                }
            }
        }

        /// <summary>
        /// Kills every process with the given name. Exceptions from Kill, for example for a process
        /// that has already exited, are swallowed so the remaining processes are still handled.
        /// Each Process object is disposed in the finally block.
        /// </summary>
        private static void KillProcess(string processName)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Collects the product codes of all installed products registered under UpgradeCode by
        /// stepping the index from 0 until ERROR_NO_MORE_ITEMS. When nothing is installed, the
        /// first call returns 259 and the list is empty. Any other non-zero status throws.
        /// </summary>
        private static List<string> GetRelatedProducts()
        {
            List<string> result = new List<string>();
            uint index = 0;

            while (true)
            {
                // 39 characters fit a braced product code (38) plus the terminating null. A new
                // buffer is used on each pass.
                StringBuilder productCode = new StringBuilder(39);
                uint status = MsiEnumRelatedProducts(UpgradeCode, 0, index, productCode);

                if (status == ErrorNoMoreItems)
                {
                    break;
                }

                if (status != ErrorSuccess)
                {
                    throw new InvalidOperationException("기존 LISPMS 확인 중 오류가 발생했습니다. 오류 코드: " + status);
                }

                result.Add(productCode.ToString());
                index++;
            }

            return result;
        }

        /// <summary>
        /// Starts msiexec from the system folder with no window and blocks until it exits, then
        /// returns the exit code. Callers run it inside Task.Run so the UI thread is not blocked.
        /// </summary>
        private static int RunMsiExec(string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Uninstall also counts "unknown product" and "product uninstalled" as success, so a
        /// product that was already removed between enumeration and removal does not abort setup.
        /// Reboot-required codes are accepted because /norestart defers the reboot.
        /// </summary>
        private static bool IsUninstallSuccess(int exitCode)
        {
            return exitCode == ErrorSuccess
                || exitCode == ErrorUnknownProduct
                || exitCode == ErrorProductUninstalled
                || exitCode == ErrorSuccessRebootInitiated
                || exitCode == ErrorSuccessRebootRequired;
        }

        /// <summary>
        /// Install accepts only plain success and the two reboot codes. Unknown-product codes are
        /// failures here.
        /// </summary>
        private static bool IsInstallSuccess(int exitCode)
        {
            return exitCode == ErrorSuccess
                || exitCode == ErrorSuccessRebootInitiated
                || exitCode == ErrorSuccessRebootRequired;
        }

        private sealed class SetupProgressForm : Form
        {
            private readonly Label statusLabel;
            private readonly Label elapsedLabel;
            private readonly Label noticeLabel;
            private readonly ProgressBar progressBar;
            private readonly Button closeButton;
            private readonly System.Windows.Forms.Timer elapsedTimer;
            private readonly Stopwatch elapsedWatch;
            /// <summary>
            /// Set on both the success path and the failure path. Until then, FormClosing cancels
            /// every close attempt, including the title-bar close button.
            /// </summary>
            private bool completed;

            public SetupProgressForm()
            {
                this.Text = "LISPMS 설치";
                this.StartPosition = FormStartPosition.CenterScreen;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.ShowInTaskbar = true;
                this.ClientSize = new Size(460, 205);

                Label titleLabel = new Label
                {
                    AutoSize = true,
                    Font = new Font(this.Font.FontFamily, 11, FontStyle.Bold),
                    Location = new Point(24, 20),
                    Text = "LISPrintManager 설치/업데이트"
                };

                statusLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(24, 54),
                    Size = new Size(410, 34),
                    Text = "설치를 준비하고 있습니다..."
                };

                elapsedLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(24, 91),
                    Size = new Size(410, 22),
                    Text = "경과시간 00:00"
                };

                noticeLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(24, 115),
                    Size = new Size(410, 34),
                    Text = "설치에는 약 1~2분 정도 걸릴 수 있습니다. 창을 닫지 마세요."
                };

                progressBar = new ProgressBar
                {
                    Location = new Point(24, 151),
                    Size = new Size(410, 18),
                    Minimum = 0,
                    Maximum = 100,
                    Value = 0,
                    Style = ProgressBarStyle.Continuous
                };

                closeButton = new Button
                {
                    Text = "닫기",
                    Location = new Point(354, 174),
                    Size = new Size(80, 27),
                    Enabled = false
                };
                // The button stays disabled until setup finishes, and Close only succeeds once
                // completed is true.
                closeButton.Click += delegate { this.Close(); };

                elapsedWatch = new Stopwatch();
                elapsedTimer = new System.Windows.Forms.Timer();
                elapsedTimer.Interval = 1000;
                elapsedTimer.Tick += delegate
                {
                    TimeSpan elapsed = elapsedWatch.Elapsed;
                    // Minutes come from TotalMinutes, so they keep counting past an hour. For
                    // example, 125 s gives TotalMinutes 2.08 and Seconds 5, which shows "02:05",
                    // and 65 minutes shows "65:00".
                    elapsedLabel.Text = "경과시간 " + ((int)elapsed.TotalMinutes).ToString("00") + ":" + elapsed.Seconds.ToString("00");
                };

                this.Controls.Add(titleLabel);
                this.Controls.Add(statusLabel);
                this.Controls.Add(elapsedLabel);
                this.Controls.Add(noticeLabel);
                this.Controls.Add(progressBar);
                this.Controls.Add(closeButton);

                // The handler is async, so the form is already visible before setup starts.
                // RunSetupAsync catches its own exceptions, so none escape this handler.
                this.Shown += async delegate
                {
                    elapsedWatch.Start();
                    elapsedTimer.Start();
                    await RunSetupAsync();
                };

                this.FormClosing += SetupProgressForm_FormClosing;
            }

            private void SetupProgressForm_FormClosing(object sender, FormClosingEventArgs e)
            {
                if (!completed)
                {
                    e.Cancel = true;
                }
            }

            /// <summary>
            /// After each await, execution resumes on the UI thread through the WinForms
            /// synchronization context, so SetStatus and the control updates here do not need
            /// Invoke. Any exception at any step jumps to the catch block, which leaves the
            /// remaining steps undone.
            /// </summary>
            private async Task RunSetupAsync()
            {
                string tempDir = null;

                try
                {
                    SetStatus("실행 중인 LISPrintManager를 종료하고 있습니다...", 10);
                    await Task.Run(delegate
                    {
                        Program.KillProcess("LISPrintManager");
                        Program.KillProcess("LISPrintManagerUpdate");
                    });

                    SetStatus("설치 파일을 준비하고 있습니다...", 25);
                    // The "N" format gives 32 hex digits without hyphens, so each run gets its own
                    // folder and cannot collide with leftovers from an earlier run.
                    tempDir = Path.Combine(Path.GetTempPath(), "LISPMS_Setup_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDir);

                    string msiPath = Path.Combine(tempDir, "LISPMS.msi");

                    await Task.Run(delegate
                    {
                        Program.ExtractMsi(msiPath);
                    });

                    SetStatus("기존 설치 버전을 확인하고 있습니다...", 35);
                    List<string> relatedProducts = await Task.Run<List<string>>(delegate
                    {
                        return Program.GetRelatedProducts();
                    });

                    // Products are removed one at a time. The first uninstall code outside
                    // IsUninstallSuccess throws, and any products later in the list are left in
                    // place.
                    if (relatedProducts.Count > 0)
                    {
                        SetStatus("기존 LISPrintManager를 제거하고 있습니다...", 50);

                        foreach (string productCode in relatedProducts)
                        {
                            int uninstallResult = await Task.Run<int>(delegate
                            {
                                return Program.RunMsiExec("/x " + productCode + " /qn /norestart");
                            });

                            if (!Program.IsUninstallSuccess(uninstallResult))
                            {
                                throw new InvalidOperationException("기존 LISPMS 제거 중 오류가 발생했습니다. 오류 코드: " + uninstallResult);
                            }
                        }
                    }

                    // The processes are stopped a second time because they may have been started
                    // again between the first kill and the end of the uninstall.
                    await Task.Run(delegate
                    {
                        Program.KillProcess("LISPrintManager");
                        Program.KillProcess("LISPrintManagerUpdate");
                    });

                    SetStatus("새 LISPrintManager를 설치하고 있습니다...", 70);
                    int installResult = await Task.Run<int>(delegate
                    {
                        // The MSI path is quoted because the temp path can contain spaces. Product
                        // codes in the /x call contain none.
                        return Program.RunMsiExec("/i \"" + msiPath + "\" /qn /norestart");
                    });

                    if (!Program.IsInstallSuccess(installResult))
                    {
                        throw new InvalidOperationException("LISPMS 설치 중 오류가 발생했습니다. 오류 코드: " + installResult);
                    }

                    SetStatus("설치가 완료되었습니다. LISPrintManager를 시작합니다.", 100);

                    elapsedTimer.Stop();
                    elapsedWatch.Stop();

                    // The success path keeps the progress bar at 100 and only swaps the notice
                    // text. Setting completed unlocks closing.
                    noticeLabel.Text = "설치가 완료되면 LIS 를 Log out 하고 다시 실행해주세요.";

                    completed = true;

                    closeButton.Enabled = true;
                }
                catch (Exception ex)
                {
                    elapsedTimer.Stop();
                    elapsedWatch.Stop();

                    completed = true;
                    // On failure, the bar resets to 0 and the exception message replaces the
                    // status line. The same message then appears in a modal box.
                    progressBar.Value = 0;
                    noticeLabel.Text = "설치가 완료되지 않았습니다.";
                    statusLabel.Text = ex.Message;

                    closeButton.Enabled = true;

                    MessageBox.Show(
                        ex.Message,
                        "LISPMS",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                finally
                {
                    // tempDir is still null if the failure came before the folder path was built,
                    // so cleanup is skipped. Delete errors are ignored so they cannot replace the
                    // result already shown.
                    if (!string.IsNullOrEmpty(tempDir))
                    {
                        try
                        {
                            if (Directory.Exists(tempDir))
                            {
                                Directory.Delete(tempDir, true);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Clamps the value to the bar's range, for example 150 becomes 100 and -5 becomes 0.
            /// Refresh repaints at once so the new text appears before the next blocking step.
            /// </summary>
            private void SetStatus(string message, int progress)
            {
                statusLabel.Text = message;
                progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, progress));
                this.Refresh();
            }
        }
    }
}
