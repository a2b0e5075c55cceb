/*
 * Hosts the app's HTML interface in a WebView2 control inside a window and connects it to a
 * QuaraTixController through JSON messages, while also running a Windows Forms tray icon with its
 * own menu. Messages from the page arrive in CoreWebView2_WebMessageReceived, are dispatched on
 * their "action" field to controller calls, and each result string is parsed and posted back
 * through PostToUi under a matching action name. Tray menu items call the same controller methods
 * and post the same result messages, so the page stays in step whichever surface started the
 * action. After a state change, UpdateTrayState re-reads the controller to refresh the tray.
 * Closing the window only hides it unless QuitApplication has set _isQuitting first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace QuaraTixPc
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// ReleaseCapture and SendMessage together let the page start a native window drag, as used
        /// by the drag_window action.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HT_CAPTION makes Windows treat the press as a click on a
        /// title bar, so the window follows the mouse.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;
        /// <summary>
        /// Attribute id and value passed to DwmSetWindowAttribute to request rounded window corners
        /// from the desktop window manager.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;
        
        [DllImport("dwmapi.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
        
        /// <summary>
        /// CreateRoundRectRgn and SetWindowRgn serve the fallback path that clips the window to a
        /// rounded rectangle when the DWM attribute call fails.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);
        
        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        /// <summary>
        /// The tray icon and the menu items whose text, enabled state or check mark UpdateTrayState
        /// changes. They stay null if SetupTrayIcon throws, which is why each use checks for null.
        /// </summary>
        private System.Windows.Forms.NotifyIcon? _trayIcon;
        private System.Windows.Forms.ToolStripMenuItem? _trayStatusItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayConnectItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayDisconnectItem;
        private System.Windows.Forms.ToolStripMenuItem? _trayKillSwitchItem;
        /// <summary>
        /// Set only by QuitApplication. MainWindow_Closing reads it to tell a real quit from a
        /// close that should just hide the window to the tray.
        /// </summary>
        private bool _isQuitting;

        /// <summary>
        /// The single controller instance shared by the tray menu, the page message handler and the
        /// controller event handlers below.
        /// </summary>
        private readonly QuaraTixController _vpn = new QuaraTixController();

        /// <summary>
        /// Builds the tray first, then wires controller events and window lifecycle handlers. The
        /// WebView itself is set up later, in MainWindow_Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            SetupTrayIcon();

            // Dispatcher.InvokeAsync runs the body on the window's UI thread, which the tray and
            // WebView2 calls need if the controller raises this event from another thread.
            _vpn.OnStatusChanged += status =>
            {
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateTrayState();
                    // The page receives every status string under the watchdog action. Only the
                    // two kill switch statuses also raise a balloon.
                    PostToUi(new { action = "watchdog", status });
                    if (status == "killswitch_locked")
                    {
                        ShowTrayNotification("Kill Switch Locked", "VPN connection dropped. PC internet traffic is locked to prevent IP leaks.", System.Windows.Forms.ToolTipIcon.Warning);
                    }
                    else if (status == "killswitch_unlocked")
                    {
                        ShowTrayNotification("Tunnel Restored", "QuaraTix connection recovered and traffic is flowing normally.", System.Windows.Forms.ToolTipIcon.Info);
                    }
                });
            };

            // After a revoked Pro plan, the page is sent a disconnect result built from the
            // controller's current exit IP and country. Server and IP data are then fetched again
            // so the page's lists match the reduced plan.
            _vpn.OnProPlanRevoked += () =>
            {
                Dispatcher.InvokeAsync(async () =>
                {
                    UpdateTrayState();
                    PostToUi(new { action = "disconnect_result", data = new { ip = _vpn.CurrentExitIp, country = _vpn.CurrentExitCountry } });
                    await RefreshServersAndIpAsync();
                    ShowTrayNotification("Pro Key Ended", "Your Pro Access Key was removed or expired. Free locations are still available.", System.Windows.Forms.ToolTipIcon.Warning);
                });
            };

            // SourceInitialized is the first point where the window has an HWND. Before that,
            // WindowInteropHelper.Handle is zero and the corner call would return early. The size
            // is still zero then, so the call is repeated once layout has sized the window.
            SourceInitialized += (_, __) => ApplyWindowRoundedCorners();
            // On the fallback path the region is sized in device pixels, so it has to be rebuilt
            // after each resize or the window would stay clipped to its old size.
            SizeChanged += (_, __) => ApplyWindowRoundedCorners();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }
        
        /// <summary>
        /// Asks DWM for rounded corners first and uses the clipping region only when that call
        /// returns a nonzero HRESULT. Any exception is swallowed, so a corner failure never stops
        /// the window from showing.
        /// </summary>
        private void ApplyWindowRoundedCorners()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                
                int preference = DWMWCP_ROUND;
                int result = DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
                
                // Fallback for Windows 10 (if result is non-zero, DWM attribute failed or unsupported)
                if (result != 0)
                {
                    // 24 logical pixels radius, scaled by device pixel ratio
                    var source = PresentationSource.FromVisual(this);
                    // M11 and M22 of TransformToDevice are the horizontal and vertical DPI scale
                    // factors. At 150% scaling both are 1.5. With no presentation source they
                    // default to 1.0.
                    double dpiScaleX = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
                    double dpiScaleY = source?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
                    
                    // At SourceInitialized ActualWidth and ActualHeight may still be zero; each
                    // SizeChanged rebuilds the region at the window's current size.
                    int width = (int)Math.Round(this.ActualWidth * dpiScaleX);
                    int height = (int)Math.Round(this.ActualHeight * dpiScaleY);
                    // Only the X scale is used for the radius. At 1.5 scale it becomes
                    // Math.Round(24 * 1.5) = 36 device pixels, passed as both ellipse width and
                    // height.
                    int cornerRadius = (int)Math.Round(24.0 * dpiScaleX);
                    
                    // GDI regions leave out their right and bottom edge, so the extra 1 makes the
                    // region cover the last pixel column and row. An 800x600 window at scale 1.0
                    // gives a region from (0,0) to (801,601).
                    IntPtr region = CreateRoundRectRgn(0, 0, width + 1, height + 1, cornerRadius, cornerRadius);
                    // Passing true redraws the window at once with the new region. After a
                    // successful SetWindowRgn the system owns the region handle.
                    SetWindowRgn(hwnd, region, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the embedded logo PNG, scales it to 64x64 and turns it into an icon through an
        /// HICON. If the resource is missing or any step throws, the stock shield icon is used
        /// instead.
        /// </summary>
        private Icon LoadEmbeddedTrayIcon()
        {
            try
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaraTixPc.logo.png"))
                {
                    if (stream != null)
                    {
                        using (var original = new System.Drawing.Bitmap(stream))
                        using (var scaled = new System.Drawing.Bitmap(original, new System.Drawing.Size(64, 64)))
                        {
                            // The icon wraps the HICON created from the scaled bitmap, so both
                            // bitmaps can be disposed when the using blocks end.
                            return System.Drawing.Icon.FromHandle(scaled.GetHicon());
                        }
                    }
                }
            }
            catch { }
            return SystemIcons.Shield;
        }

        /// <summary>
        /// Creates the tray icon and its context menu. Each menu action calls the controller,
        /// updates the tray, informs the page and may show a balloon. Any exception leaves the
        /// remaining tray fields null.
        /// </summary>
        private void SetupTrayIcon()
        {
            try
            {
                var icon = LoadEmbeddedTrayIcon();
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = icon,
                    Text = "QuaraTix — Disconnected",
                    Visible = true
                };

                var trayMenu = new System.Windows.Forms.ContextMenuStrip();
                trayMenu.BackColor = System.Drawing.Color.FromArgb(255, 250, 243);
                trayMenu.ForeColor = System.Drawing.Color.FromArgb(59, 25, 8);
                trayMenu.Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold);
                trayMenu.ShowImageMargin = true;

                // A disabled item that serves only as a status label. UpdateTrayState rewrites its
                // text.
                _trayStatusItem = new System.Windows.Forms.ToolStripMenuItem("● Status: Not Connected") { Enabled = false };
                _trayStatusItem.ForeColor = System.Drawing.Color.FromArgb(138, 90, 60);
                trayMenu.Items.Add(_trayStatusItem);
                trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                var openItem = new System.Windows.Forms.ToolStripMenuItem("Open QuaraTix Dashboard");
                openItem.Click += (_, __) => ShowMainWindow();
                trayMenu.Items.Add(openItem);

                _trayConnectItem = new System.Windows.Forms.ToolStripMenuItem("⚡ Quick Connect");
                // Quick Connect uses the location saved in the controller's config. A balloon
                // appears only if the controller then reports itself connected.
                _trayConnectItem.Click += async (_, __) =>
                {
                    // Clone copies the root element so the posted data stays valid after the
                    // JsonDocument is disposed at the end of the handler. The same pattern is used
                    // for every result below.
                    using var json = JsonDocument.Parse(await _vpn.ConnectAsync(_vpn.Config.SelectedLocId));
                    UpdateTrayState();
                    PostToUi(new { action = "connect_result", data = json.RootElement.Clone() });
                    if (_vpn.IsConnected)
                    {
                        ShowTrayNotification("QuaraTix Connected", "Protected via " + _vpn.ActiveLocId.ToUpperInvariant() + " · Exit IP: " + _vpn.CurrentExitIp, System.Windows.Forms.ToolTipIcon.Info);
                    }
                };
                trayMenu.Items.Add(_trayConnectItem);

                // Starts disabled. UpdateTrayState keeps Connect and Disconnect enabled opposite
                // to each other.
                _trayDisconnectItem = new System.Windows.Forms.ToolStripMenuItem("⏹ Disconnect VPN") { Enabled = false };
                _trayDisconnectItem.Click += async (_, __) =>
                {
                    using var json = JsonDocument.Parse(await _vpn.DisconnectAsync());
                    UpdateTrayState();
                    PostToUi(new { action = "disconnect_result", data = json.RootElement.Clone() });
                    ShowTrayNotification("QuaraTix Disconnected", "Your PC is back on direct internet connection.", System.Windows.Forms.ToolTipIcon.Info);
                };
                trayMenu.Items.Add(_trayDisconnectItem);

                trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                var selectLocMenu = new System.Windows.Forms.ToolStripMenuItem("🌍 Switch Server Location");
                // A fixed list of location codes paired with menu labels. It is built here and is
                // not taken from the server list the page receives.
                var locations = new[] {
                    ("auto", "🇩🇪 Germany · Fastest (Free)"),
                    ("us-nyc", "🇺🇸 United States · New York (Free)"),
                    ("uk-lon", "🇬🇧 United Kingdom · London (Free)"),
                    ("np", "🇳🇵 Nepal (Free)"),
                    ("ph", "🇵🇭 Philippines (Free)"),
                    ("ae", "🇦🇪 United Arab Emirates (Free)")
                };
                // Each handler captures the code and label of its own iteration, so each item
                // connects to its own location.
                foreach (var (code, label) in locations)
                {
                    var item = new System.Windows.Forms.ToolStripMenuItem(label);
                    item.Click += async (_, __) =>
                    {
                        using var json = JsonDocument.Parse(await _vpn.ConnectAsync(code));
                        UpdateTrayState();
                        PostToUi(new { action = "connect_result", data = json.RootElement.Clone() });
                        if (_vpn.IsConnected)
                        {
                            ShowTrayNotification("Server Switched", $"Connected to {label} ({_vpn.CurrentExitIp})", System.Windows.Forms.ToolTipIcon.Info);
                        }
                    };
                    selectLocMenu.DropDownItems.Add(item);
                }
                trayMenu.Items.Add(selectLocMenu);

                // CheckOnClick flips the check mark before Click runs, so the handler reads the
                // new value from Checked.
                _trayKillSwitchItem = new System.Windows.Forms.ToolStripMenuItem("🛡 Kill Switch Protection")
                {
                    Checked = _vpn.Config.KillSwitch,
                    CheckOnClick = true
                };
                _trayKillSwitchItem.Click += (_, __) =>
                {
                    bool newVal = _trayKillSwitchItem.Checked;
                    // Only the kill switch value changes. The other four settings are passed back
                    // as currently stored, and the whole config is then re-sent under init so the
                    // page's toggles match.
                    _vpn.UpdateSettings(_vpn.Config.AutoConnect, _vpn.Config.AutoStartBoot, newVal, _vpn.Config.SmartFailover, _vpn.Config.SyncLocationTimezone);
                    PostToUi(new { action = "init", config = _vpn.Config });
                    ShowTrayNotification("Kill Switch " + (newVal ? "Enabled" : "Disabled"), newVal ? "Traffic will lock automatically if the VPN drops." : "Kill Switch protection turned off.", System.Windows.Forms.ToolTipIcon.Info);
                };
                trayMenu.Items.Add(_trayKillSwitchItem);

                trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                var exitItem = new System.Windows.Forms.ToolStripMenuItem("✖ Quit QuaraTix");
                exitItem.ForeColor = System.Drawing.Color.FromArgb(185, 28, 28);
                exitItem.Click += (_, __) => QuitApplication();
                trayMenu.Items.Add(exitItem);

                _trayIcon.ContextMenuStrip = trayMenu;
                // A left click opens the window. A right click is left to the context menu.
                _trayIcon.MouseClick += (_, e) =>
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        ShowMainWindow();
                    }
                };
                _trayIcon.DoubleClick += (_, __) => ShowMainWindow();

                UpdateTrayState();
            }
            catch { }
        }

        /// <summary>
        /// A kill switch lock takes priority over connected state in the tooltip and status line.
        /// The Connect and Disconnect items and the kill switch check mark then follow the
        /// controller's state.
        /// </summary>
        private void UpdateTrayState()
        {
            if (_trayIcon == null) return;
            try
            {
                if (_vpn.IsKillSwitchLocked)
                {
                    _trayIcon.Text = "QuaraTix — KILL SWITCH LOCKED";
                    if (_trayStatusItem != null) _trayStatusItem.Text = "🔴 Kill Switch Locked";
                }
                else if (_vpn.IsConnected)
                {
                    // With an empty exit IP, the tooltip is just "QuaraTix — Connected" with no
                    // parentheses.
                    string ipStr = string.IsNullOrEmpty(_vpn.CurrentExitIp) ? "" : " (" + _vpn.CurrentExitIp + ")";
                    string tooltip = "QuaraTix — Connected" + ipStr;
                    // NotifyIcon.Text is limited to 63 characters and throws if set longer. For
                    // example, "QuaraTix — Connected (" plus a long IPv6 address plus ")" can
                    // pass that limit, so it is cut at 63.
                    _trayIcon.Text = tooltip.Length > 63 ? tooltip.Substring(0, 63) : tooltip;
                    if (_trayStatusItem != null) _trayStatusItem.Text = "🟢 Connected · " + _vpn.CurrentExitIp;
                }
                else
                {
                    _trayIcon.Text = "QuaraTix — Disconnected";
                    if (_trayStatusItem != null) _trayStatusItem.Text = "⚪ Status: Not Connected";
                }

                if (_trayConnectItem != null) _trayConnectItem.Enabled = !_vpn.IsConnected;
                if (_trayDisconnectItem != null) _trayDisconnectItem.Enabled = _vpn.IsConnected;
                if (_trayKillSwitchItem != null) _trayKillSwitchItem.Checked = _vpn.Config.KillSwitch;
            }
            catch { }
        }

        /// <summary>
        /// Shows a balloon with a 2500 ms timeout. Errors are swallowed so a notification failure
        /// never interrupts the calling handler.
        /// </summary>
        private void ShowTrayNotification(string title, string message, System.Windows.Forms.ToolTipIcon icon)
        {
            try { _trayIcon?.ShowBalloonTip(2500, title, message, icon); } catch { }
        }

        /// <summary>
        /// Shows the window, restores it if minimized and activates it, so a window hidden to the
        /// tray or minimized comes back in front.
        /// </summary>
        private void ShowMainWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// The flag is set before Shutdown so MainWindow_Closing lets the window close instead of
        /// hiding it. The tray icon is hidden before disposal so it does not stay in the
        /// notification area.
        /// </summary>
        private void QuitApplication()
        {
            _isQuitting = true;
            _vpn.Dispose();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Creates a WebView2 environment whose user data folder is
        /// LocalApplicationData\QuaraTix\WebView2Data, then loads the page from an embedded HTML
        /// resource. If any step fails, for example when the WebView2 runtime is absent, a message
        /// box explains this and the page stays empty.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraTix", "WebView2Data");
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await WebView.EnsureCoreWebView2Async(env);

                WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                // The message handler is attached before navigation, so the page's first message
                // (ui_ready) is not missed.
                WebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // If the resource is missing, ReadEmbeddedText returns an empty string and a blank
                // page is loaded.
                WebView.NavigateToString(ReadEmbeddedText("QuaraTixPc.ui.html"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Microsoft Edge WebView2 Runtime is required to display the QuaraTix interface.\n\n" + ex.Message,
                    "QuaraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Each message is a JSON string with an action field. An unknown or missing action falls
        /// through the switch with no effect. The handler is async void, so every exception,
        /// including malformed JSON or a property of the wrong type, is caught here and no reply is
        /// posted.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string? json = e.TryGetWebMessageAsString();
                // TryGetWebMessageAsString returns null when the page posted a non-string message,
                // so such messages are dropped here.
                if (string.IsNullOrEmpty(json)) return;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or null action becomes an empty string, which matches no case.
                string? action = root.TryGetProperty("action", out var a) ? a.GetString() ?? "" : "";

                switch (action)
                {
                    case "get_devices":
                        {
                            using var docDevs = JsonDocument.Parse(await _vpn.GetCodeDevicesJsonAsync());
                            PostToUi(new { action = "devices_list", data = docDevs.RootElement.Clone() });
                            break;
                        }
                    case "remove_device":
                        {
                            string target = root.TryGetProperty("target", out var t) ? t.GetString() ?? "" : "";
                            using var docRes = JsonDocument.Parse(await _vpn.RemoveCodeDeviceAsync(target));
                            UpdateTrayState();
                            PostToUi(new { action = "remove_device_result", data = docRes.RootElement.Clone() });
                            // Server and IP data are refreshed only when the result reports that
                            // this device removed itself.
                            if (docRes.RootElement.TryGetProperty("removedSelf", out var rs) && rs.GetBoolean())
                            {
                                await RefreshServersAndIpAsync();
                            }
                            break;
                        }
                    case "refresh_ip":
                        {
                            using var ipDoc = JsonDocument.Parse(await _vpn.FetchVisitorIpJsonAsync());
                            UpdateTrayState();
                            PostToUi(new { action = "ip", data = ipDoc.RootElement.Clone() });
                            break;
                        }
                    case "refresh_servers":
                        {
                            using var srvDoc = JsonDocument.Parse(await _vpn.FetchServersJsonAsync());
                            PostToUi(new { action = "servers", data = srvDoc.RootElement.Clone() });
                            break;
                        }
                    case "connect":
                        {
                            // locId falls back to "auto" when it is absent or null.
                            string locId = root.TryGetProperty("locId", out var l) ? l.GetString() ?? "auto" : "auto";
                            using var connectDoc = JsonDocument.Parse(await _vpn.ConnectAsync(locId));
                            UpdateTrayState();
                            PostToUi(new { action = "connect_result", data = connectDoc.RootElement.Clone() });
                            if (_vpn.IsConnected)
                            {
                                ShowTrayNotification("QuaraTix Connected", "Active Exit IP: " + _vpn.CurrentExitIp, System.Windows.Forms.ToolTipIcon.Info);
                            }
                            break;
                        }
                    case "disconnect":
                        {
                            using var disconnectDoc = JsonDocument.Parse(await _vpn.DisconnectAsync());
                            UpdateTrayState();
                            PostToUi(new { action = "disconnect_result", data = disconnectDoc.RootElement.Clone() });
                            break;
                        }
                    case "save_settings":
                        {
                            // autoConnect, autoStartBoot and killSwitch default to false when
                            // absent, while smartFailover and syncLoc default to true. For example
                            // {"killSwitch":true} gives false, false, true, true, true. Unlike the
                            // tray toggle, no reply is posted to the page.
                            bool ac = root.TryGetProperty("autoConnect", out var autoConn) && autoConn.GetBoolean();
                            bool asb = root.TryGetProperty("autoStartBoot", out var bootVal) && bootVal.GetBoolean();
                            bool ks = root.TryGetProperty("killSwitch", out var ksVal) && ksVal.GetBoolean();
                            bool sf = !root.TryGetProperty("smartFailover", out var sfVal) || sfVal.GetBoolean();
                            bool sy = !root.TryGetProperty("syncLoc", out var syVal) || syVal.GetBoolean();
                            _vpn.UpdateSettings(ac, asb, ks, sf, sy);
                            UpdateTrayState();
                            break;
                        }
                    case "redeem_key":
                        {
                            string code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                            using var redeemDoc = JsonDocument.Parse(await _vpn.RedeemProKeyAsync(code));
                            PostToUi(new { action = "redeem_result", data = redeemDoc.RootElement.Clone() });
                            break;
                        }
                    case "add_custom_proxy":
                        {
                            string scheme = root.TryGetProperty("scheme", out var schVal) ? schVal.GetString() ?? "http" : "http";
                            string label = root.TryGetProperty("label", out var labVal) ? labVal.GetString() ?? "" : "";
                            string host = root.TryGetProperty("host", out var hostVal) ? hostVal.GetString() ?? "" : "";
                            // port defaults to 0 when absent. A non-numeric port makes GetInt32
                            // throw, which the outer catch absorbs.
                            int port = root.TryGetProperty("port", out var portVal) ? portVal.GetInt32() : 0;
                            string user = root.TryGetProperty("user", out var userVal) ? userVal.GetString() ?? "" : "";
                            string pass = root.TryGetProperty("pass", out var passVal) ? passVal.GetString() ?? "" : "";
                            using var docRes = JsonDocument.Parse(await _vpn.AddCustomProxyAsync(scheme, label, host, port, user, pass));
                            PostToUi(new { action = "custom_proxy_add_result", data = docRes.RootElement.Clone() });
                            // Only a result whose ok field is true triggers a refresh of servers
                            // and IP.
                            if (docRes.RootElement.TryGetProperty("ok", out var okVal) && okVal.GetBoolean())
                            {
                                await RefreshServersAndIpAsync();
                            }
                            break;
                        }
                    case "delete_custom_proxy":
                        {
                            string idStr = root.TryGetProperty("id", out var idVal) ? idVal.GetString() ?? "" : "";
                            using var docRes = JsonDocument.Parse(await _vpn.DeleteCustomProxyAsync(idStr));
                            PostToUi(new { action = "custom_proxy_delete_result", data = docRes.RootElement.Clone() });
                            if (docRes.RootElement.TryGetProperty("ok", out var okVal) && okVal.GetBoolean())
                            {
                                await RefreshServersAndIpAsync();
                            }
                            break;
                        }
                    case "open_url":
                        {
                            string url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                            {
                                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                            }
                            break;
                        }
                    case "ui_ready":
                        {
                            // Sends the logo as a data URI together with the config, then server
                            // and IP data. It auto-connects to the saved location only if
                            // AutoConnect is on and no tunnel is up.
                            string b64 = ReadEmbeddedBase64("QuaraTixPc.logo.png");
                            PostToUi(new { action = "init", logo = "data:image/png;base64," + b64, config = _vpn.Config });
                            await RefreshServersAndIpAsync();
                            if (_vpn.Config.AutoConnect && !_vpn.IsConnected)
                            {
                                using var connectDoc = JsonDocument.Parse(await _vpn.ConnectAsync(_vpn.Config.SelectedLocId));
                                UpdateTrayState();
                                PostToUi(new { action = "connect_result", data = connectDoc.RootElement.Clone() });
                            }
                            break;
                        }
                    case "drag_window":
                        {
                            // The window handle is taken at message time. Releasing capture first
                            // lets the title bar message start a normal move.
                            var hwnd = new WindowInteropHelper(this).Handle;
                            ReleaseCapture();
                            SendMessage(hwnd, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
                            break;
                        }
                    case "minimize_window":
                        {
                            this.WindowState = WindowState.Minimized;
                            break;
                        }
                    // Both actions hide the window and leave the controller running. The balloon
                    // text depends on whether a tunnel is active.
                    case "minimize_to_tray":
                    case "close_window":
                        {
                            this.Hide();
                            string message = _vpn.IsConnected
                                ? "VPN tunnel is still active (" + _vpn.CurrentExitIp + "). Click the tray icon to reopen."
                                : "QuaraTix is running in the background tray. Click the tray icon to open or connect.";
                            ShowTrayNotification("QuaraTix is in System Tray", message, System.Windows.Forms.ToolTipIcon.Info);
                            break;
                        }
                    case "quit_app":
                        {
                            QuitApplication();
                            break;
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// Both fetches are started before awaiting, so they run at the same time. If either one
        /// throws, WhenAll throws and neither result is posted. Otherwise servers are posted before
        /// IP, and awaiting the finished tasks again just returns their strings.
        /// </summary>
        private async Task RefreshServersAndIpAsync()
        {
            try
            {
                var tSrv = _vpn.FetchServersJsonAsync();
                var tIp = _vpn.FetchVisitorIpJsonAsync();
                await Task.WhenAll(tSrv, tIp);

                using var srvDoc = JsonDocument.Parse(await tSrv);
                PostToUi(new { action = "servers", data = srvDoc.RootElement.Clone() });

                using var ipDoc = JsonDocument.Parse(await tIp);
                UpdateTrayState();
                PostToUi(new { action = "ip", data = ipDoc.RootElement.Clone() });
            }
            catch { }
        }

        /// <summary>
        /// Messages are dropped silently until CoreWebView2 exists. Payloads are serialized with
        /// default System.Text.Json options, so property names keep their C# spelling, such as
        /// action and data.
        /// </summary>
        private void PostToUi(object? payload)
        {
            try
            {
                if (WebView?.CoreWebView2 != null)
                {
                    WebView.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
                }
            }
            catch { }
        }

        /// <summary>
        /// Unless QuitApplication set _isQuitting, the close is cancelled and the window hides to
        /// the tray. On a real quit the controller is disposed and the tray icon hidden.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isQuitting)
            {
                e.Cancel = true;
                this.Hide();
                ShowTrayNotification("QuaraTix Minimized to Tray", "QuaraTix is still running in the system tray. Right-click the tray icon to Quit.", System.Windows.Forms.ToolTipIcon.Info);
            }
            else
            {
                _vpn.Dispose();
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                }
            }
        }

        /// <summary>
        /// Returns the whole embedded resource as text, or an empty string when no resource has
        /// that name.
        /// </summary>
        private static string ReadEmbeddedText(string resourceName)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null) return "";
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns the embedded resource's bytes as Base64 text, or an empty string when it is
        /// missing. ui_ready uses it to build the logo data URI.
        /// </summary>
        private static string ReadEmbeddedBase64(string resourceName)
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null) return "";
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Convert.ToBase64String(ms.ToArray());
        }
    }
}
