/*
 * Picks the startup path from command-line flags: applying a launcher update and exiting,
 * rendering an off-screen preview to a PNG, opening the books verification view, or just showing
 * the main window.
 */
using System;
using System.Windows;
using NorraNor.Services;

namespace NorraNor;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && e.Args[0] == "--apply-launcher-update")
        {
            // Keeps the application running until Shutdown is called below, whatever windows open
            // or close during the update.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { await LauncherUpdateService.ApplyAsync(e.Args); }
            catch (Exception ex) { MessageBox.Show($"Launcher update could not finish: {ex.Message}\nYour previous launcher is retained unless replacement completed.", "RALDEZA launcher update"); }
            Shutdown();
            return;
        }
        var previewIndex = Array.IndexOf(e.Args, "--render-preview");
        // The flag needs a following path; args of just "--render-preview" give index 0, which
        // equals Length - 1, so startup stops.
        if (previewIndex >= 0 && previewIndex == e.Args.Length - 1) { MessageBox.Show("--render-preview needs the PNG file to write.", "RALDEZA launcher"); Shutdown(); return; }
        var booksQa = Array.IndexOf(e.Args, "--books-qa") >= 0;
        var window = new CataclysmWindow(previewIndex >= 0);
        MainWindow = window;
        // Puts the preview window off screen and out of the taskbar so rendering stays hidden.
        if (previewIndex >= 0) { window.ShowActivated = false; window.ShowInTaskbar = false; window.Left = -10000; window.Top = -10000; }
        if (booksQa)
        {
            window.Title = "RALDEZA Cataclysm - Books verification";
            window.ShowActivated = false;
            // Waits for Loaded so the window is laid out before the books open.
            window.Loaded += async (_, _) => await window.OpenBooksForVerification();
        }
        window.Show();
        // Runs after Show, so the preview is rendered from a window that is already shown.
        if (previewIndex >= 0) window.RenderPreview(e.Args[previewIndex + 1]);
    }
}
