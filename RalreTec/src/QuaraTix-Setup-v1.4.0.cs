/*
 * Installs and uninstalls a per-user application without elevation: files go under the user's
 * local application data folder, shortcuts go in the current user's Desktop and Start Menu, and
 * settings go under HKEY_CURRENT_USER. OnStartup reads the command line and then runs an
 * uninstall, runs a headless install, or falls through to normal startup. The headless path and
 * the window's Install button repeat the same sequence. They stop running copies, decompress the
 * embedded gzip resource into the executable, copy the icon, copy this setup program as the
 * uninstaller, create shortcuts and write the Add/Remove Programs entry. That entry's command runs
 * this same program with --uninstall, so install and uninstall must agree on the folder, file
 * names and registry key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO.Compression;

namespace RalreTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Every argument is checked against both flag lists case-insensitively, so order and
        /// repetition don't matter; for example "--uninstall /S" sets both flags. Uninstall takes
        /// precedence over install when both are present. Either headless path calls Shutdown and
        /// returns before base.OnStartup runs.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            bool isSilent = false;
            bool isUninstall = false;
            
            foreach (string arg in e.Args)
            {
                if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    isUninstall = true;
                }
                
                if (arg.Equals("/S", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/qn", StringComparison.OrdinalIgnoreCase))
                {
                    isSilent = true;
                }
            }
            
            if (isUninstall)
            {
                // Exit code 0 means the uninstall finished or the user declined the confirmation;
                // 1 means an exception stopped it part way.
                Shutdown(RunUninstall(isSilent) ? 0 : 1);
                return;
            }
            
            if (isSilent)
            {
                Shutdown(RunSilentInstall() ? 0 : 1);
                return;
            }
            
            base.OnStartup(e);
        }

        /// <summary>
        /// Headless install path. Every step's exception is caught by the outer catch, so a
        /// failure part way leaves whatever was already written and returns false (exit code 1).
        /// </summary>
        public static bool RunSilentInstall()
        {
            try
            {
                // RunUninstall and InstallBtn_Click build this same path, so changing the folder
                // here means changing it in all three places.
                string installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "QuaraTix");

                // CreateDirectory does nothing when the folder already exists, so installing over
                // an earlier install proceeds normally.
                Directory.CreateDirectory(installDir);

                string exePath    = Path.Combine(installDir, "QuaraTix.exe");
                string icoPath    = Path.Combine(installDir, "icon.ico");
                string uninstPath = Path.Combine(installDir, "Uninstall-QuaraTix.exe");

                // 1. Kill running QuaraTix process
                foreach (var p in Process.GetProcessesByName("QuaraTix"))
                {
                    // Failures to kill a process are ignored, and each wait is capped at two
                    // seconds. A copy that is still running can keep QuaraTix.exe locked, which
                    // makes File.Create below throw and the method return false.
                    try { p.Kill(); p.WaitForExit(2000); } catch { }
                }

                var asm = Assembly.GetExecutingAssembly();
                using (var src = asm.GetManifestResourceStream("RalreTec.payload.gz"))
                {
                    if (src != null)
                    {
                        // File.Create truncates any existing QuaraTix.exe, so a reinstall
                        // overwrites in place. If the resource is missing, nothing more is
                        // written and the install fails.
                        using (var gz = new GZipStream(src, CompressionMode.Decompress))
                        using (var dst = File.Create(exePath))
                            gz.CopyTo(dst);
                    }
                    else return false;
                }
                // The icon is optional: if the resource is absent, no icon file is written, but
                // the shortcuts and DisplayIcon still point at icoPath.
                using (var ico = asm.GetManifestResourceStream("RalreTec.icon.ico"))
                {
                    if (ico != null)
                        using (var dst = File.Create(icoPath))
                            ico.CopyTo(dst);
                }

                // Environment.ProcessPath is the running setup executable. Copying it to
                // uninstPath is what lets the registered uninstall command run this same program
                // with --uninstall. A failed copy is swallowed and the install continues.
                string currentExe = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(currentExe) && File.Exists(currentExe)) 
                {
                    try { File.Copy(currentExe, uninstPath, overwrite: true); } catch { }
                }
                
                // Create Shortcuts
                SetupWindow.CreateShortcut(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QuaraTix.lnk"),
                    exePath, installDir, icoPath, "QuaraTix — Fast & Private VPN");
                
                // Headless mode creates both shortcuts unconditionally, while the window lets the
                // user opt out of each one.
                SetupWindow.CreateShortcut(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuaraTix.lnk"),
                    exePath, installDir, icoPath, "QuaraTix — Fast & Private VPN");

                // Write registry
                using (var rk = Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuaraTix"))
                {
                    // CreateSubKey opens the key if it already exists, so a reinstall overwrites
                    // these values in place. The uninstall path is quoted because it may contain
                    // spaces. The quiet variant appends /S, which OnStartup reads as a silent
                    // flag.
                    if (rk != null)
                    {
                        rk.SetValue("DisplayName",           "QuaraTix");
                        rk.SetValue("DisplayVersion",        "1.4.0");
                        rk.SetValue("Publisher",             "Example Software LLC");
                        rk.SetValue("DisplayIcon",           icoPath);
                        rk.SetValue("InstallLocation",       installDir);
                        rk.SetValue("UninstallString",       $"\"{uninstPath}\" --uninstall");
                        rk.SetValue("QuietUninstallString",  $"\"{uninstPath}\" --uninstall /S");
                        // EstimatedSize is expressed in kilobytes in this list, so 145000 displays
                        // as about 141 MB.
                        rk.SetValue("EstimatedSize",         145000, RegistryValueKind.DWord);
                        rk.SetValue("URLInfoAbout",          "https://product-site.example");
                        rk.SetValue("HelpLink",              "https://product-site.example/support");
                        // Setting NoModify and NoRepair to 1 leaves uninstall as the only action
                        // offered for this entry in the system list.
                        rk.SetValue("NoModify",              1, RegistryValueKind.DWord);
                        rk.SetValue("NoRepair",              1, RegistryValueKind.DWord);
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Declining the confirmation returns true, so it exits with code 0 just like success. The
        /// steps run in a fixed order: stop the app, undo network settings, remove autostart and
        /// shortcuts, delete the executable, and only then drop the registry entry.
        /// </summary>
        private static bool RunUninstall(bool isSilent)
        {
            if (!isSilent)
            {
                var confirmResult = MessageBox.Show(
                    "Are you sure you want to uninstall QuaraTix from your computer?",
                    "Uninstall QuaraTix",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                
                if (confirmResult != MessageBoxResult.Yes) return true;
            }
            
            try
            {
                // 1. Kill running QuaraTix process
                foreach (var p in Process.GetProcessesByName("QuaraTix"))
                {
                    // Stopping the app first releases any lock it holds on QuaraTix.exe, so the
                    // delete in step 7 can succeed.
                    try { p.Kill(); p.WaitForExit(2000); } catch { }
                }

                // 2. Disable IE proxy
                using (RegistryKey proxyKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", writable: true))
                {
                    if (proxyKey != null)
                    {
                        // Only ProxyEnable is changed. Any proxy server address stored alongside
                        // it is left in place.
                        proxyKey.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    }
                }

                // 3. Reset WinHTTP Proxy
                try
                {
                    // netsh runs hidden. If it fails to start, the catch skips it. If it runs
                    // longer than two seconds, the uninstall carries on without waiting for it or
                    // checking its result.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "netsh.exe",
                        Arguments = "winhttp reset proxy",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (var p = Process.Start(psi))
                    {
                        p?.WaitForExit(2000);
                    }
                }
                catch { }

                // 4. Clear environment proxy variables
                string[] envVars = { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "http_proxy", "https_proxy", "all_proxy" };
                // Both upper-case and lower-case spellings are cleared. The User target removes
                // the stored value from the user's environment, while the Process target affects
                // only this running uninstaller and any child it starts.
                foreach (var v in envVars)
                {
                    try { Environment.SetEnvironmentVariable(v, null, EnvironmentVariableTarget.User); } catch { }
                    try { Environment.SetEnvironmentVariable(v, null, EnvironmentVariableTarget.Process); } catch { }
                }

                // 5. Remove startup configuration
                using (RegistryKey startupKey = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    // Passing throwOnMissingValue as false lets an install that never added an
                    // autostart value uninstall without error.
                    startupKey?.DeleteValue("QuaraTix", throwOnMissingValue: false);
                }

                // 6. Remove Shortcuts
                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QuaraTix.lnk");
                string startMenuShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuaraTix.lnk");
                
                // Shortcuts are removed only if present, so a user who opted out of one in the
                // window has nothing to delete and nothing fails.
                if (File.Exists(desktopShortcut)) File.Delete(desktopShortcut);
                if (File.Exists(startMenuShortcut)) File.Delete(startMenuShortcut);

                // 7. Delete application executable
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "QuaraTix");
                // Only QuaraTix.exe is deleted here; icon.ico, Uninstall-QuaraTix.exe and the
                // install folder are left on disk.
                string exePath = Path.Combine(installDir, "QuaraTix.exe");
                
                if (File.Exists(exePath)) File.Delete(exePath);

                // 8. Remove registry uninstall information, only once the executable is gone, so
                // a failed delete leaves the entry in the system list to uninstall again.
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuaraTix", throwOnMissingSubKey: false);
                
                if (!isSilent)
                {
                    MessageBox.Show(
                        "QuaraTix has been uninstalled successfully.",
                        "QuaraTix",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from steps 2 to 8 is shown only in interactive mode; silent mode
                // ends quietly with exit code 1.
                if (!isSilent)
                {
                    MessageBox.Show(
                        "Uninstall failed: " + ex.Message,
                        "QuaraTix",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return false;
            }
        }
    }

    public partial class SetupWindow : Window
    {
        /// <summary>
        /// This flag switches what the Install button does: false runs the install, and true
        /// finishes and optionally launches the app. It is set only after the whole background
        /// sequence succeeds, so a failed run leaves it false and the button retries.
        /// </summary>
        private bool _installed = false;

        /// <summary>
        /// Used only to request rounded corners from the desktop window manager. With PreserveSig
        /// the result comes back as a return value that the caller ignores, and a missing DLL is
        /// caught in the handler.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        public SetupWindow()
        {
            InitializeComponent();
            // The native window handle exists only once SourceInitialized fires, so the corner
            // preference is applied there rather than directly in the constructor.
            this.SourceInitialized += (_, _) =>
            {
                try
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    int rounded = DWMWCP_ROUND;
                    SetupWindow.DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref rounded, sizeof(int));
                }
                catch { }
            };
        }

        /// <summary>
        /// Assigned just before the background install starts, so it holds the target path even if
        /// that install later fails. The Finish branch checks File.Exists before launching.
        /// </summary>
        private string? _installedExePath = "";

        private void TopBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                this.DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// This handler is async void because it is an event handler. The file and registry work
        /// runs on a thread pool thread through Task.Run, and the code after the await resumes on
        /// the UI thread, so it can update controls directly.
        /// </summary>
        private async void InstallBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_installed)
            {
                string? exePath = _installedExePath;
                // IsChecked is a nullable bool, so comparing it with true treats unchecked and
                // indeterminate alike. UseShellExecute starts the installed program as its own
                // process before this window closes.
                if (this.ChkLaunchNow.IsChecked == true && File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                }
                this.Close();
                return;
            }

            // Disabling the button first keeps a second click from starting an overlapping install
            // while this one is awaited.
            InstallBtn.IsEnabled = false;
            InstallBtn.Content = "Installing...";
            InstallProgress.Visibility = Visibility.Visible;
            InstallProgress.Value = 10;
            StatusHeading.Text = "Installing QuaraTix...";
            StatusSub.Text = "Extracting application files and configuring shortcuts...";

            // Checkbox states are read here on the UI thread because the background task below
            // cannot touch controls directly.
            bool makeDesktop   = ChkDesktopShortcut.IsChecked == true;
            bool makeStartMenu = ChkStartMenu.IsChecked == true;

            try
            {
                string installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "QuaraTix");

                Directory.CreateDirectory(installDir);

                string exePath    = Path.Combine(installDir, "QuaraTix.exe");
                string icoPath    = Path.Combine(installDir, "icon.ico");
                string uninstPath = Path.Combine(installDir, "Uninstall-QuaraTix.exe");

                _installedExePath = exePath;

                await Task.Run(() =>
                {
                    // 1. Kill running QuaraTix process
                    foreach (var p in Process.GetProcessesByName("QuaraTix"))
                    {
                        try { p.Kill(); p.WaitForExit(2000); } catch { }
                    }

                    // 2 & 3. Extract embedded payload
                    var asm = Assembly.GetExecutingAssembly();
                    // Progress updates go through Dispatcher.Invoke because this code runs off the
                    // UI thread. The values 10, 30, 75 and 100 are fixed milestones, not measured
                    // progress.
                    Dispatcher.Invoke(() => InstallProgress.Value = 30);

                    using (var src = asm.GetManifestResourceStream("RalreTec.payload.gz"))
                    {
                        // As in silent mode, a missing payload is an error. Here it surfaces in
                        // the catch below as the status text with a Retry button.
                        if (src == null) throw new Exception("Embedded payload not found.");
                        using (var gz = new GZipStream(src, CompressionMode.Decompress))
                        using (var dst = File.Create(exePath))
                            gz.CopyTo(dst);
                    }

                    Dispatcher.Invoke(() => InstallProgress.Value = 75);

                    using (var ico = asm.GetManifestResourceStream("RalreTec.icon.ico"))
                    {
                        if (ico != null)
                            using (var dst = File.Create(icoPath))
                                ico.CopyTo(dst);
                    }
                    
                    // 4. Copy setup executable as Uninstaller
                    string currentExe = Environment.ProcessPath ?? "";
                    // As in the headless path, a failed uninstaller copy is swallowed, and the
                    // install still reports success.
                    if (!string.IsNullOrEmpty(currentExe) && File.Exists(currentExe)) 
                    {
                        try { File.Copy(currentExe, uninstPath, overwrite: true); } catch { }
                    }
                    
                    // 5. Create Shortcuts
                    if (makeDesktop)
                    {
                        SetupWindow.CreateShortcut(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "QuaraTix.lnk"),
                            exePath, installDir, icoPath, "QuaraTix — Fast & Private VPN");
                    }
                    
                    if (makeStartMenu)
                    {
                        SetupWindow.CreateShortcut(
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuaraTix.lnk"),
                            exePath, installDir, icoPath, "QuaraTix — Fast & Private VPN");
                    }

                    // 6. Write registry
                    using (var rk = Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuaraTix"))
                    {
                        if (rk != null)
                        {
                            rk.SetValue("DisplayName",           "QuaraTix");
                            rk.SetValue("DisplayVersion",        "1.4.0");
                            rk.SetValue("Publisher",             "Example Software LLC");
                            rk.SetValue("DisplayIcon",           icoPath);
                            rk.SetValue("InstallLocation",       installDir);
                            rk.SetValue("UninstallString",       $"\"{uninstPath}\" --uninstall");
                            rk.SetValue("QuietUninstallString",  $"\"{uninstPath}\" --uninstall /S");
                            rk.SetValue("EstimatedSize",         145000, RegistryValueKind.DWord);
                            rk.SetValue("URLInfoAbout",          "https://product-site.example");
                            rk.SetValue("HelpLink",              "https://product-site.example/support");
                            rk.SetValue("NoModify",              1, RegistryValueKind.DWord);
                            rk.SetValue("NoRepair",              1, RegistryValueKind.DWord);
                        }
                    }
                });

                // This runs after the await, back on the UI thread, and only if no step in the
                // task threw.
                InstallProgress.Value = 100;
                _installed = true;

                StatusHeading.Text = "QuaraTix Installed Successfully!";
                StatusSub.Text = "QuaraTix is ready to use. Click 'Finish & Launch' below to start.";
                // The shortcut options are hidden because they have already been applied and
                // changing them now would have no effect.
                ChkDesktopShortcut.Visibility = Visibility.Collapsed;
                ChkStartMenu.Visibility = Visibility.Collapsed;

                InstallBtn.Content = "Finish & Launch";
                InstallBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // An exception from the task is rethrown at the await and lands here. Files and
                // registry values already written stay in place, and the progress bar keeps its
                // last value. Retry reruns the whole sequence, which overwrites them.
                StatusHeading.Text = "Installation Error";
                StatusSub.Text = ex.Message;
                InstallBtn.Content = "Retry";
                InstallBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Creates a .lnk file through the Windows Script Host COM object. The object is looked up
        /// by ProgID at run time and driven through dynamic, so no interop assembly is referenced.
        /// If the object can't be created, or any property or Save call throws, the method returns
        /// quietly without a shortcut. Callers get no signal, so a missing shortcut never fails an
        /// install.
        /// </summary>
        public static void CreateShortcut(string shortcutPath, string targetPath, string workDir, string iconPath, string desc)
        {
            try
            {
                var t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                dynamic sh = Activator.CreateInstance(t)!;
                if (sh == null) return;
                var sc = sh.CreateShortcut(shortcutPath);
                sc.TargetPath       = targetPath;
                sc.WorkingDirectory = workDir;
                sc.IconLocation     = iconPath;
                sc.Description      = desc;
                sc.Save();
            }
            catch { }
        }
    }
}
