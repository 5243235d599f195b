/*
 * Code-behind for the main window. It applies a saved dark or light theme by replacing the first
 * merged resource dictionary and setting DWM attributes on the native frame. It keeps the app
 * running in the system tray, so closing the window hides it unless the tray's exit item was used.
 * While the view model is recording, it turns key presses into hotkey strings. On deck buttons, a
 * six-second hold starts move mode, dragging past the system threshold swaps two buttons, and
 * dropping a file sets up a launch action. The press, move and release handlers share the hold
 * token, the drag start point, the dragged button and the move flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using StreamDockWinUI.ViewModels;

namespace StreamDockWinUI
{
    public partial class MainWindow : Window
    {
        // --- macOS Traffic lights + dark/light appearances ---
        private static readonly string ThemePrefPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StreamDockPro", "ui_theme.txt");

        // Native DWM attributes so the titlebar and frame follow the light/dark theme.
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute; DWMWCP_ROUND is the value sent with the
        /// corner-preference attribute.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        /// <summary>
        /// With PreserveSig the HRESULT comes back as the int return value instead of being thrown,
        /// and the callers ignore it.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Cancels the pending six-second hold timer; each press replaces it, and it is cancelled
        /// when a drag starts or the button is released.
        /// </summary>
        private System.Threading.CancellationTokenSource _holdCts;
        /// <summary>
        /// Set only when the hold timer fires, so the release handler knows to swallow the click
        /// that would follow.
        /// </summary>
        private bool _moveTriggeredOnCurrentHold;

        /// <summary>
        /// The press position and button form the drag candidate; both are cleared when a drag
        /// starts or the button is released.
        /// </summary>
        private System.Windows.Point? _dragStartPoint;
        private ButtonModel _draggedButton;

        // --- SYSTEM TRAY ---
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Set only by the tray's exit item; OnClosing checks it to decide between closing and
        /// hiding to the tray.
        /// </summary>
        private bool _isExplicitExit;

        // Dark theme is the primary appearance by default.
        private bool _isDarkTheme = true;

        public MainWindow()
        {
            // Must run first so that ThemeToggleButton and RootWindowBorder exist for the theme
            // and state code below.
            InitializeComponent();
            InitializeSystemTray();
            // Runs before the window has a handle, so the DWM part of the theme is skipped here
            // and applied later in SourceInitialized.
            LoadSavedTheme();
            
            // Interceptar todas las teclas presionadas en tiempo real a nivel de ventana
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;
            // SourceInitialized is the first point at which the native handle exists, so the frame
            // attributes can only be set from here on.
            this.SourceInitialized += MainWindow_SourceInitialized;
            this.StateChanged += MainWindow_StateChanged;
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            ApplyNativeWindowChromeAttributes();
        }

        private void ApplyNativeWindowChromeAttributes()
        {
            try
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                // The handle is zero when this is called from the constructor, before
                // SourceInitialized; returning leaves the frame to be set later.
                if (handle == IntPtr.Zero) return;

                // Apply rounded corner preference dynamically to native frame
                int cornerPreference = DWMWCP_ROUND;
                DwmSetWindowAttribute(handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));

                // Apply dark mode attribute for native titlebar elements (sizes, frame tinting)
                int useDark = _isDarkTheme ? 1 : 0;
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int));
            }
            catch
            {
                // Ignore failures on systems without DWM support
            }
        }

        /// <summary>
        /// Maximized windows get a 7-unit inset, square corners and no border; any other state
        /// restores the 14-unit radius and the 1-unit border.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Guards against the event arriving before the named border is available.
            if (RootWindowBorder == null) return;
            
            if (this.WindowState == WindowState.Maximized)
            {
                RootWindowBorder.Margin = new Thickness(7);
                RootWindowBorder.CornerRadius = new CornerRadius(0);
                RootWindowBorder.BorderThickness = new Thickness(0);
            }
            else
            {
                RootWindowBorder.Margin = new Thickness(0);
                RootWindowBorder.CornerRadius = new CornerRadius(14);
                RootWindowBorder.BorderThickness = new Thickness(1);
            }
        }

        // ---------- theme persistence & toggle ------------------------

        private void LoadSavedTheme()
        {
            try
            {
                if (File.Exists(ThemePrefPath))
                {
                    var content = File.ReadAllText(ThemePrefPath).Trim();
                    // Any trimmed content other than "light", in any case, counts as dark:
                    // "Light\n" gives light, while an empty file or "blue" gives dark.
                    bool isDark = !string.Equals(content, "light", StringComparison.OrdinalIgnoreCase);
                    // persist is false so the file that was just read is not written back.
                    ApplyTheme(isDark, persist: false);
                    return;
                }
            }
            catch { /* keep default theme */ }

            // Reached when no file exists or reading failed; the default dark theme stays and only
            // the toggle button is synced.
            UpdateThemeToggleVisual();
        }

        private void ApplyTheme(bool isDark, bool persist)
        {
            _isDarkTheme = isDark;

            // Slot 0 of the application's merged dictionaries holds the theme; replacing it in
            // place keeps the other merged dictionaries, and the theme is added if the list is
            // empty.
            var appResources = Application.Current.Resources.MergedDictionaries;
            var newTheme = new ResourceDictionary
            {
                Source = new Uri(isDark ? "Themes/MacDark.xaml" : "Themes/MacLight.xaml", UriKind.Relative)
            };

            if (appResources.Count > 0)
                appResources[0] = newTheme;
            else
                appResources.Add(newTheme);

            UpdateThemeToggleVisual();
            // Re-sends the dark-mode attribute so the native frame matches the new theme; before a
            // handle exists this does nothing.
            ApplyNativeWindowChromeAttributes();

            if (persist)
            {
                try
                {
                    // Creates the StreamDockPro folder under local app data on first save; a
                    // failed write is ignored and the theme still changes for this session.
                    var dir = Path.GetDirectoryName(ThemePrefPath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(ThemePrefPath, isDark ? "dark" : "light");
                }
                catch { /* ignore */ }
            }
        }

        private void UpdateThemeToggleVisual()
        {
            if (ThemeToggleButton == null) return;
            // Show the *opposite* of current: ☀ when in dark, 🌙 when in light.
            ThemeToggleButton.Content = _isDarkTheme ? "☀\uFE0F" : "🌙";
            ThemeToggleButton.ToolTip = _isDarkTheme
                ? "Cambiar a modo claro (macOS Light)"
                : "Cambiar a modo oscuro (macOS Dark)";
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            // Only a user toggle persists the choice; loading at startup never writes.
            ApplyTheme(!_isDarkTheme, persist: true);
        }

        // ---------- native macOS traffic-light handlers ---------------

        private void TrafficClose_Click(object sender, RoutedEventArgs e)
        {
            // Goes through OnClosing, which hides the window to the tray while the tray icon
            // exists.
            this.Close();
        }

        private void TrafficMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void TrafficMaximize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void InitializeSystemTray()
        {
            try
            {
                // Icon lookup order: app_icon.ico next to the binaries, then the icon associated
                // with the process executable, then SystemIcons.Application.
                System.Drawing.Icon iconSrc = null;
                string localIco = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_icon.ico");
                
                if (System.IO.File.Exists(localIco))
                {
                    iconSrc = new System.Drawing.Icon(localIco);
                }
                else
                {
                    // Fallback al ejecutable propio o icono genérico
                    string execPath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(execPath) && System.IO.File.Exists(execPath))
                    {
                        iconSrc = System.Drawing.Icon.ExtractAssociatedIcon(execPath);
                    }
                }

                var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                
                var menuItemOpen = new System.Windows.Forms.ToolStripMenuItem("Abrir Stream Dock Pro");
                menuItemOpen.Font = new System.Drawing.Font(menuItemOpen.Font, System.Drawing.FontStyle.Bold);
                menuItemOpen.Click += (_, _) => RestoreFromTray();

                var menuItemExit = new System.Windows.Forms.ToolStripMenuItem("Salir completamente (Cerrar Servidor)");
                // The flag is set first so that OnClosing, which checks it, lets the window close
                // during shutdown instead of hiding it.
                menuItemExit.Click += (_, _) =>
                {
                    _isExplicitExit = true;
                    _notifyIcon?.Dispose();
                    if (this.DataContext is MainViewModel vm) vm.Dispose();
                    App.StopRustServer();
                    System.Windows.Application.Current.Shutdown();
                };

                contextMenu.Items.Add(menuItemOpen);
                contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                contextMenu.Items.Add(menuItemExit);

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = iconSrc ?? System.Drawing.SystemIcons.Application,
                    Text = "Stream Dock Pro (Servidor Activo)",
                    Visible = true,
                    ContextMenuStrip = contextMenu
                };

                // A double-click restores the window, the same as the bold Open item.
                _notifyIcon.DoubleClick += (_, _) => RestoreFromTray();
            }
            catch { /* ignore */ }
        }

        private void RestoreFromTray()
        {
            // Show undoes Hide, Normal undoes minimize, and Activate brings the window to the
            // front.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            // Hiding also removes the window from the taskbar, so the tray icon is the way back;
            // the balloon tip is skipped if tray setup failed.
            this.Hide();
            if (_notifyIcon != null)
            {
                _notifyIcon.ShowBalloonTip(
                    2000,
                    "Stream Dock Pro sigue activo",
                    "El servidor sigue conectado a tu teléfono en la bandeja del sistema.",
                    System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // If tray setup failed the close goes ahead normally, so the app is never left hidden
            // with no icon to restore it.
            if (!_isExplicitExit && _notifyIcon != null)
            {
                e.Cancel = true;
                this.Hide();
                _notifyIcon.ShowBalloonTip(
                    2000,
                    "Stream Dock Pro en segundo plano",
                    "Minimizado a la bandeja del reloj para mantener activo tu teléfono. Clic derecho en el icono para salir.",
                    System.Windows.Forms.ToolTipIcon.Info);
                return;
            }

            if (this.DataContext is MainViewModel vm)
            {
                vm.Dispose();
            }
            _notifyIcon?.Dispose();
            base.OnClosing(e);
        }

        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Returns unless the view model is recording; otherwise the key is marked handled so
            // it never reaches the focused control.
            if (this.DataContext is not MainViewModel vm || !vm.IsRecordingHotkey)
                return;

            e.Handled = true;

            // Alt combinations arrive as Key.System, with the real key in SystemKey.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;

            // Omitir la tecla modificadora pura
            if (k == Key.LeftCtrl || k == Key.RightCtrl || k == Key.LeftAlt || k == Key.RightAlt || 
                k == Key.LeftShift || k == Key.RightShift || k == Key.LWin || k == Key.RWin)
                return;

            // Escape is never recorded; it only calls ToggleHotkeyRecording.
            if (k == Key.Escape)
            {
                // Cancelar la grabación al presionar Escape
                vm.ToggleHotkeyRecording();
                return;
            }

            // The order is fixed as CTRL, ALT, SHIFT, WIN, then the key: Ctrl+Shift+D5 becomes
            // "CTRL+SHIFT+5".
            var parts = new List<string>();
            var mods = System.Windows.Input.Keyboard.Modifiers;
            if (mods.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
            if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
            if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
            if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("WIN");

            // Top-row and numpad digits map to the same character, so D7 and NumPad7 both give
            // "7"; unlisted keys use the uppercased enum name, so F5 gives "F5" and OemPlus gives
            // "OEMPLUS".
            string keyName = k switch
            {
                Key k2 when (k2 >= Key.D0 && k2 <= Key.D9) => ((char)('0' + (k2 - Key.D0))).ToString(),
                Key k3 when (k3 >= Key.NumPad0 && k3 <= Key.NumPad9) => ((char)('0' + (k3 - Key.NumPad0))).ToString(),
                Key.Return => "ENTER",
                Key.Back => "BACKSPACE",
                Key.Space => "SPACE",
                Key.Prior => "PAGEUP",
                Key.Next => "PAGEDOWN",
                _ => k.ToString().ToUpperInvariant()
            };

            parts.Add(keyName);
            vm.ApplyRecordedHotkey(string.Join("+", parts));
        }

        /// <summary>
        /// Each press cancels any earlier hold timer and resets the move flag before starting a new
        /// one; only presses on an element whose DataContext is a ButtonModel start the timer.
        /// </summary>
        private async void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _holdCts?.Cancel();
            _holdCts = new System.Threading.CancellationTokenSource();
            _moveTriggeredOnCurrentHold = false;

            var token = _holdCts.Token;

            if (sender is FrameworkElement fe && fe.DataContext is ButtonModel btn)
            {
                _draggedButton = btn;

                try
                {
                    // If release or drag cancels the token, Delay throws TaskCanceledException,
                    // which is caught below, so move mode never starts.
                    await System.Threading.Tasks.Task.Delay(6000, token);
                    if (!token.IsCancellationRequested && this.DataContext is MainViewModel vm)
                    {
                        _moveTriggeredOnCurrentHold = true;
                        vm.StartMoveButton(btn);
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException) { }
            }
        }

        private void Button_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Acts only while the left button is held after a press recorded on a deck button.
            if (e.LeftButton == MouseButtonState.Pressed && _dragStartPoint.HasValue && _draggedButton != null)
            {
                var currentPoint = e.GetPosition(null);
                var diff = _dragStartPoint.Value - currentPoint;

                // The drag starts once the pointer moves farther than the system minimum drag
                // distance on either axis.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Cancelling stops the hold timer from starting move mode mid-drag; the state
                    // is cleared before DoDragDrop, which blocks until the drop ends, so later
                    // move events cannot start a second drag.
                    _holdCts?.Cancel();
                    var draggedBtn = _draggedButton;
                    _dragStartPoint = null;
                    _draggedButton = null;

                    // Iniciar operación Drag and Drop nativa WPF arrastrando este botón específico
                    if (sender is System.Windows.DependencyObject source)
                    {
                        // The "StreamDockButton" format name must match the one checked in
                        // Button_PreviewDragOver and Button_Drop.
                        var dragData = new System.Windows.DataObject("StreamDockButton", draggedBtn);
                        System.Windows.DragDrop.DoDragDrop(source, dragData, System.Windows.DragDropEffects.Move);
                    }
                }
            }
        }

        private void Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every release clears the drag candidate and cancels the hold timer, whether or not
            // it fired.
            _dragStartPoint = null;
            _draggedButton = null;
            _holdCts?.Cancel();
            _holdCts = null;

            // Only a hold that reached move mode swallows the release, so the button does not also
            // run its click action.
            if (_moveTriggeredOnCurrentHold)
            {
                _moveTriggeredOnCurrentHold = false;
                e.Handled = true; // Evita que se procese el clic tras activar el modo mover
                // A handled release also skips the button's own release of the mouse capture it
                // took on the press, which would send the next click to this button.
                (sender as UIElement)?.ReleaseMouseCapture();
            }
        }

        private async void DeckButton_Click(object sender, RoutedEventArgs e)
        {
            // The click reaches the view model only when both the clicked element and the window
            // have the expected data contexts.
            if (sender is FrameworkElement fe && fe.DataContext is ButtonModel btn && this.DataContext is MainViewModel vm)
            {
                await vm.ClickButtonAsync(btn);
            }
        }

        private void Button_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("StreamDockButton"))
            {
                // Button data is offered as a move and files as a copy; anything else is refused,
                // and the event is marked handled so nothing else changes the effect.
                e.Effects = System.Windows.DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        private async void Button_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("StreamDockButton"))
            {
                // The source button comes from the drag data and the target from the drop
                // element's DataContext; dropping a button on itself passes the same button as
                // both.
                if (e.Data.GetData("StreamDockButton") is ButtonModel srcBtn &&
                    sender is FrameworkElement targetFe && targetFe.DataContext is ButtonModel tgtBtn)
                {
                    if (this.DataContext is MainViewModel vm)
                    {
                        await vm.SwapButtonsDirectAsync(srcBtn, tgtBtn);
                    }
                }
                // Returns even when no swap happened, so a button drag never falls through to the
                // file handling.
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first file is used: dropping "C:\Tools\app.exe" with other files sets
                // the label to "app" and the action value to that full path.
                var filepaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (filepaths != null && filepaths.Length > 0)
                {
                    var firstFile = filepaths[0];
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(firstFile);
                    if (sender is FrameworkElement fe && fe.DataContext is ButtonModel btn)
                    {
                        btn.Label = fileName;
                        btn.ActionType = "LAUNCH_APP";
                        btn.ActionValue = firstFile;
                        btn.BackgroundColor = "#2A2A3C";
                        
                        // EXTRACCIÓN AUTOMÁTICA DEL ICONO NATIVO DE WINDOWS.
                        btn.TryExtractIcon(firstFile);

                        if (this.DataContext is MainViewModel vm)
                        {
                            // The button is selected before SaveButtonConfiguration, which takes
                            // no button argument; Position + 1 shows a 1-based number in the
                            // status text.
                            vm.SelectButton(btn);
                            await vm.SaveButtonConfiguration();
                            vm.StatusMessage = $"✓ Botón #{btn.Position + 1} configurado con icono e imagen: '{fileName}'";
                        }
                    }
                }
            }
        }
    }
}
