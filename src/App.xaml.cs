/*
 * Starts the companion server beside the app before building the main window with a new
 * MainViewModel. The process handle is kept in a static field so StopRustServer can kill it later.
 * A missing executable or a failed start leaves the deck running without the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using StreamDockWinUI.ViewModels;

namespace StreamDockWinUI
{
    public partial class App : Application
    {
        /// <summary>
        /// The phone companion server, a separate program that ships beside this app.
        /// </summary>
        private const string ServerExecutableName = "streamdock_server.exe";

        /// <summary>
        /// Set only by StartRustServer and cleared by StopRustServer; null means no server was
        /// started or it was already stopped.
        /// </summary>
        private static Process? _serverProcess;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // StartRustServer swallows its own errors, so a server problem never keeps the window
            // from opening.
            StartRustServer();

            var window = new MainWindow { DataContext = new MainViewModel() };
            window.Show();
        }

        private static void StartRustServer()
        {
            // The path is resolved against the app's base directory rather than the current
            // directory, so it is found wherever the app is launched from; the same folder is the
            // server's working directory.
            var serverPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServerExecutableName);
            // Without the server the deck still opens, but the phone can't reach it.
            if (!File.Exists(serverPath)) return;

            try
            {
                // UseShellExecute false with CreateNoWindow runs the server with no console window
                // of its own.
                _serverProcess = Process.Start(new ProcessStartInfo(serverPath)
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch { /* the deck opens without the server */ }
        }

        /// <summary>
        /// Kills the whole process tree, so processes the server spawned end too. It can be called
        /// more than once, because a null field skips every step.
        /// </summary>
        public static void StopRustServer()
        {
            try
            {
                if (_serverProcess != null && !_serverProcess.HasExited)
                    _serverProcess.Kill(entireProcessTree: true);
            }
            catch { /* already gone */ }
            // Dispose runs even when Kill threw, and clearing the field makes a later call do
            // nothing.
            _serverProcess?.Dispose();
            _serverProcess = null;
        }
    }
}
