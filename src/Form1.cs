using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System;

namespace RyTuneXSetup
{
    public partial class Form1 : Form
    {
        private readonly ResourceManager resourceManager = new ResourceManager("RyTuneXSetup.Properties.Resources", typeof(Form1).Assembly);

        private const string CertificatePassword = "<certificate-password>";

        public string zipFilePath = Path.Combine(Path.GetTempPath(), "RyTuneX.Setup.zip");
        public string setupFilePath = Path.Combine(Path.Combine(Path.GetTempPath(), "RyTuneX"), "RyTuneXSetup.exe");
        public Form1()
        {
            string[] args = Environment.GetCommandLineArgs();
            InitializeComponent();
            InitializeTaskbarProgress();

            // This must follow InitializeComponent so the child controls exist when the tree is
            // walked.
            ApplyDarkTheme();
            HandleCreated += (s, e) =>
            {
                ApplyDarkTitleBar();
                // The taskbar progress state needs a window handle. currentTaskbarState is kept in
                // a field so it is re-applied whenever a handle is created or recreated.
                InitializeTaskbarProgress();
                ApplyTaskbarState();
            };
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            _versionText.Text = $"Version {version.Major}.{version.Minor}.{version.Build}";

            // args[0] is the executable path, so the mode flag is args[1]. In --packagemanager
            // mode dialogs and the relaunch are skipped, except in the catch block, which always
            // shows the error and relaunches.
            if (args.Length > 1 && args[1].Equals("--silent", StringComparison.OrdinalIgnoreCase))
            {
                // Application.Run shows the form and overrides this, so the Shown handler hides it
                // again.
                Visible = false;
                Shown += (sender, e) =>
                {
                    Hide();
                };
                // This is async void and runs synchronously on the UI thread until its first
                // await, while the constructor is still running.
                InitializeSilentMode(false);
            }
            else if (args.Length > 1 && args[1].Equals("--packagemanager", StringComparison.OrdinalIgnoreCase))
            {
                Visible = false;
                Shown += (sender, e) =>
                {
                    Hide();
                };
                InitializeSilentMode(true);
             }
            else
            {
                _statusLabel.Text = string.Empty;
            }


        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);

        private ITaskbarList3 taskbar;
        private TBPFLAG currentTaskbarState = TBPFLAG.TBPF_NOPROGRESS;
        // Set by InitializeSilentMode, which reports install failures itself, so the install
        // helpers then show no dialog of their own.
        private bool silentMode;

        private void InitializeTaskbarProgress()
        {
            try
            {
                // Any failure leaves taskbar null, and every taskbar helper then does nothing. A
                // second call is a no-op once creation has succeeded.
                if (Environment.OSVersion.Version.Major >= 6 && taskbar == null)
                {
                    taskbar = (ITaskbarList3)new CTaskbarList();
                    taskbar.HrInit();
                }
            }
            catch
            {
                taskbar = null;
            }
        }

        private void ApplyTaskbarState()
        {
            try
            {
                // Reading Handle creates the handle if it does not exist yet, and reading it on a
                // disposed form throws, so disposal is checked first.
                if (taskbar == null || IsDisposed) return;

                IntPtr h = Handle;
                if (h != IntPtr.Zero)
                    taskbar.SetProgressState(h, currentTaskbarState);
            }
            catch
            {
            }
        }

        private void SetTaskbarIndeterminate()
        {
            currentTaskbarState = TBPFLAG.TBPF_INDETERMINATE;
            ApplyTaskbarState();
        }

        private void SetTaskbarError()
        {
            currentTaskbarState = TBPFLAG.TBPF_ERROR;
            ApplyTaskbarState();
        }

        private void ClearTaskbarProgress()
        {
            currentTaskbarState = TBPFLAG.TBPF_NOPROGRESS;
            ApplyTaskbarState();
        }

        /// <summary>
        /// The window flashes on success and on failure alike, but only when taskbar interop is
        /// available.
        /// </summary>
        private void CompleteTaskbarProgress(bool success)
        {
            try
            {
                if (taskbar == null) return;
                if (success)
                    ClearTaskbarProgress();
                else
                    SetTaskbarError();
                FlashTaskbar();
            }
            catch
            {
            }
        }

        private void FlashTaskbar()
        {
            try
            {
                FLASHWINFO info = new FLASHWINFO();
                // cbSize must equal the marshalled struct size, or FlashWindowEx rejects the call.
                info.cbSize = (uint)Marshal.SizeOf(info);
                info.hwnd = Handle;
                // FLASHW_ALL flashes both the caption and the taskbar button. FLASHW_TIMERNOFG
                // keeps flashing until the window comes to the foreground.
                info.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
                info.uCount = 5;
                // A timeout of 0 uses the default cursor blink rate.
                info.dwTimeout = 0;
                FlashWindowEx(ref info);
            }
            catch
            {
            }
        }

        #region COM Interop
        [ComImport]
        [Guid("56FDF342-FD6D-11d0-958A-006097C9A090")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
        }

        [ComImport]
        [Guid("602D4995-B13A-429b-A66E-1935E44F4317")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList2 : ITaskbarList
        {
            new void HrInit();
            new void AddTab(IntPtr hwnd);
            new void DeleteTab(IntPtr hwnd);
            new void ActivateTab(IntPtr hwnd);
            new void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
        }

        [ComImport]
        [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3 : ITaskbarList2
        {
            /// <summary>
            /// .NET interop does not carry inherited COM methods into the vtable, so each derived
            /// interface redeclares every base method with new, in native order, before its own.
            /// Reordering or dropping one shifts the slots and calls the wrong native method.
            /// </summary>
            new void HrInit();
            new void AddTab(IntPtr hwnd);
            new void DeleteTab(IntPtr hwnd);
            new void ActivateTab(IntPtr hwnd);
            new void SetActiveAlt(IntPtr hwnd);
            new void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
            void SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);
            void SetProgressState(IntPtr hwnd, TBPFLAG tbpFlags);
        }

        [ComImport]
        [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        [ClassInterface(ClassInterfaceType.None)]
        private class CTaskbarList
        {
        }
        #endregion

        /// <summary>
        /// These values match the native TBPFLAG constants passed to SetProgressState.
        /// </summary>
        private enum TBPFLAG : int
        {
            TBPF_NOPROGRESS = 0,
            TBPF_INDETERMINATE = 0x1,
            TBPF_NORMAL = 0x2,
            TBPF_ERROR = 0x4,
            TBPF_PAUSED = 0x8
        }

        /// <summary>
        /// The field order matches the native FLASHWINFO layout and must not change.
        /// </summary>
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        private const uint FLASHW_ALL = 0x00000003;
        private const uint FLASHW_TIMERNOFG = 0x0000000C;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        #region Dark Mode
        private void ApplyDarkTitleBar()
        {
            try
            {
                int dark = 1;
                // Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE. When it is rejected, 19 is tried,
                // the value earlier Windows 10 builds used for the same setting.
                int result = DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
                if (result != 0)
                {
                    DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
                }
            }
            catch
            {
            }
        }

        // Enable dark theme for native controls
        private void ApplyDarkTheme()
        {
            TrySetWindowThemeDark(this);
        }

        private void TrySetWindowThemeDark(Control c)
        {
            try
            {
                if (c.IsHandleCreated)
                {
                    SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
                }
                // The theme is also applied on each later handle creation, because SetWindowTheme
                // is tied to a specific handle. Only controls present when this runs are visited.
                c.HandleCreated += (s, e) =>
                {
                    try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
                };
                foreach (Control child in c.Controls)
                {
                    TrySetWindowThemeDark(child);
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Null input and arrays of two bytes or fewer are never treated as GZip and pass through
        /// unchanged.
        /// </summary>
        private bool IsGZip(byte[] data)
        {
            // GZip magic bytes: 0x1F 0x8B
            return data != null && data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B;
        }

        private byte[] DecompressGZip(byte[] compressed)
        {
            using (var ms = new MemoryStream(compressed))
            using (var decompressStream = new GZipStream(ms, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                decompressStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }

        private byte[] GetResourcePayload(string name)
        {
            // This returns null when the resource is absent. A resource that is not a byte array
            // makes the cast throw.
            object raw = resourceManager.GetObject(name);
            if (raw == null)
                return null;
            byte[] bytes = (byte[])raw;

            return IsGZip(bytes) ? DecompressGZip(bytes) : bytes;
        }

        private async void InitializeSilentMode(bool packageManagerMode)
        {
            silentMode = true;
            // This is created before the try so every failure path, including the catch, can
            // relaunch the app. The command opens the packaged app through explorer's
            // shell:appsFolder.
            Process launchProcess = CreateHiddenCmdProcess("explorer.exe \"shell:appsFolder\\Elvetra.RyTuneX_h37fyha1qbnfe!App\"");
            try
            {
                SetTaskbarIndeterminate();
                // The running app is ended first so its files are not in use. The taskkill exit
                // code is ignored, so an app that is not running does not count as an error.
                await KillProcessAsync("rytunex.exe");

                byte[] setupBytes = GetResourcePayload("setup");
                byte[] certBytes = GetResourcePayload("cert");
                if (setupBytes == null || certBytes == null)
                {
                    SetTaskbarError();
                    if (!packageManagerMode){
                        ShowError("Required resources are missing.");
                        launchProcess.Start();
                    }
                    CompleteTaskbarProgress(success: false);
                    Application.Exit();
                    return;
                }

                if (!InstallCertToRoot(certBytes))
                {
                    SetTaskbarError();
                    if (!packageManagerMode){
                        ShowError("Validation error installing certificate.");
                        launchProcess.Start();
                    }
                    CompleteTaskbarProgress(success: false);
                    Application.Exit();
                    return;
                }

                SetTaskbarIndeterminate();
                // The taskbar is set back to indeterminate after certificate installation, which
                // leaves it unchanged on success.
                if (!await InstallSetupAsync(setupBytes))
                {
                    SetTaskbarError();
                    if (!packageManagerMode){
                        ShowError("Package install failed.");
                        launchProcess.Start();
                    }
                    CompleteTaskbarProgress(success: false);
                    Application.Exit();
                    return;
                }

                if (!await IsPackageInstalledAsync("Elvetra.RyTuneX"))
                {
                    SetTaskbarError();
                    if (!packageManagerMode)
                    {
                        ShowError("Installation reported success, but package was not found.");
                        launchProcess.Start();
                    }
                    CompleteTaskbarProgress(success: false);
                    Application.Exit();
                    return;
                }
                if (packageManagerMode == false) {
                    MessageBox.Show("Update succeeded", "RyTuneX Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    FlashTaskbar();
                    launchProcess.Start();
                }

                CompleteTaskbarProgress(success: true);
                Application.Exit();
            }
            catch (Exception ex)
            {
                SetTaskbarError();
                ShowError("Error while updating: " + ex.Message);
                launchProcess.Start();
                CompleteTaskbarProgress(success: false);
                Application.Exit();
            }
            finally
            {
                launchProcess.Dispose();
            }
        }

        /// <summary>
        /// Creates a hidden cmd.exe process. The caller is responsible for disposing it.
        /// </summary>
        private Process CreateHiddenCmdProcess(string arguments)
        {
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(
                        Environment.GetEnvironmentVariable("windir"),
                        Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                            ? @"SysNative\cmd.exe"
                            : @"System32\cmd.exe"),
                    Arguments = "/C " + arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
        }

        private async Task KillProcessAsync(string processName)
        {
            using (Process process = CreateHiddenCmdProcess("taskkill /F /IM " + processName))
            {
                process.Start();
                // The wait runs on a pool thread so the UI thread keeps pumping messages.
                await Task.Run(() => process.WaitForExit());
            }
        }

        private async Task<bool> InstallSetupAsync(byte[] setupBytes)
        {
            string setupPath;

            try
            {
                // Save the setup file
                setupPath = Path.Combine(Path.GetTempPath(), "setup.msix");
                await Task.Run(() => File.WriteAllBytes(setupPath, setupBytes));

                // PowerShell single-quoted strings escape a quote by doubling it, so a path a'b
                // becomes 'a''b'.
                string escaped = setupPath.Replace("'", "''");
                // -ForceApplicationShutdown closes running instances of the app, and
                // -ForceUpdateFromAnyVersion lets an equal or older version replace the installed
                // one.
                string psCommand = "Add-AppxPackage -Path '" + escaped + "' -ForceApplicationShutdown -ForceUpdateFromAnyVersion";

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? @"SysNative\cmd.exe" : @"System32\cmd.exe"),
                    Arguments = $"/c powershell -NoLogo -NoProfile -ExecutionPolicy Bypass -Command \"{psCommand}\"",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };

                using (Process p = new Process { StartInfo = psi })
                {
                    p.Start();
                    _statusLabel.Text = "Installing Package";
                    SetTaskbarIndeterminate();
                    // Standard error is read to the end before waiting for exit. Waiting first can
                    // hang once the child fills the pipe buffer.
                    string errorOutput = await p.StandardError.ReadToEndAsync();
                    await Task.Run(() => p.WaitForExit());

                    if (p.ExitCode != 0)
                    {
                        if (!silentMode)
                            ShowError("Installation failed: " + errorOutput);
                        SetTaskbarError();
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                _statusLabel.Text = string.Empty;
                if (!silentMode)
                    ShowError("Error Installing Package: " + ex.Message);
                SetTaskbarError();
                return false;
            }
        }

        private bool InstallCertToRoot(byte[] certBytes)
        {
            try
            {
                // Create a new certificate object from the byte array
                X509Certificate2 cert = new X509Certificate2(certBytes, CertificatePassword);
                _statusLabel.Text = "Validating";
                // Open the certificate store
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);

                    // Add the certificate to the "Trusted Root Certification Authorities" store
                    store.Add(cert);
                }
                return true;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = string.Empty;
                if (!silentMode)
                    ShowError("Certificate error: " + ex.Message);
                SetTaskbarError();
                return false;
            }
        }

        /// <summary>
        /// The taskbar follows the progress bar style: Marquee shows indeterminate, and any other
        /// style clears it.
        /// </summary>
        private void SyncTaskbarProgress()
        {
            try
            {
                if (taskbar == null) return;
                if (_progressBar.Style == ProgressBarStyle.Marquee)
                    SetTaskbarIndeterminate();
                else
                    ClearTaskbarProgress();
            }
            catch
            {
            }
        }

        private async void InstallButton_Click(object sender, EventArgs e)
        {
            _statusLabel.Text = "Initializing";
            _progressBar.Style = ProgressBarStyle.Marquee;
            _installButton.Enabled = false;
            SetTaskbarIndeterminate();
            SyncTaskbarProgress();
            await KillProcessAsync("rytunex.exe");

            byte[] setupBytes = GetResourcePayload("setup");
            byte[] certBytes = GetResourcePayload("cert");

            // Step 1: Install Cert
            if (!InstallCertToRoot(certBytes))
            {
                _progressBar.Style = ProgressBarStyle.Blocks;
                SyncTaskbarProgress();
                CompleteTaskbarProgress(success: false);
                Application.Exit();
                return;
            }

            // Step 2: Install setup
            SetTaskbarIndeterminate();
            SyncTaskbarProgress();
            if (!await InstallSetupAsync(setupBytes))
            {
                _progressBar.Style = ProgressBarStyle.Blocks;
                SyncTaskbarProgress();
                CompleteTaskbarProgress(success: false);
                Application.Exit();
                return;
            }

            // Step 3: Confirm installation
            if (!await IsPackageInstalledAsync("Elvetra.RyTuneX"))
            {
                _progressBar.Style = ProgressBarStyle.Blocks;
                _installButton.Enabled = true;
                ShowError("Installation reported success, but the package was not found.");
                SetTaskbarError();
                SyncTaskbarProgress();
                CompleteTaskbarProgress(success: false);
                Application.Exit();
                return;
            }

            _statusLabel.Text = "Installation Succeeded";
            _progressBar.Style = ProgressBarStyle.Blocks;
            SyncTaskbarProgress();        
            MessageBox.Show("Installation succeeded", "RyTuneX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            CompleteTaskbarProgress(success: true);
            Application.Exit();
        }

        private async Task<bool> IsPackageInstalledAsync(string packageName)
        {
            string escaped = packageName.Replace("'", "''");
            string psCommand = "Get-AppxPackage -Name '" + escaped + "'";

            using (Process p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetEnvironmentVariable("windir"), Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? @"SysNative\cmd.exe" : @"System32\cmd.exe"),
                    Arguments = "/c powershell -NoLogo -NoProfile -ExecutionPolicy Bypass -Command \"" + psCommand + "\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            })
            {
                p.Start();
                string output = await p.StandardOutput.ReadToEndAsync();
                await Task.Run(() => p.WaitForExit());
                // Get-AppxPackage writes nothing when no package matches, so empty output means
                // not installed. The exit code is not checked.
                return !string.IsNullOrEmpty(output);
            }
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://rytunex.example",
                UseShellExecute = true
            });
        }
    }
}
