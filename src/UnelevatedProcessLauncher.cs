using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SysaNia;

/// <summary>
/// Starts the game through the shell. An elevated launcher on Windows hands the start to the
/// desktop's shell (Explorer's own process), so the game does not inherit the elevation.
/// </summary>
internal static class UnelevatedProcessLauncher
{
    /// <summary>
    /// Returns the local time taken just before the hand-off. The shell gives no process back, so
    /// the caller finds the game with WaitForProcessAsync. A declined UAC prompt throws a
    /// Win32Exception with code 1223.
    /// </summary>
    public static DateTime Start(ProcessStartInfo info)
    {
        var requestedAt = DateTime.Now;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            DesktopShellExecute(info.FileName, info.Arguments, info.WorkingDirectory);
        else
            Process.Start(new ProcessStartInfo(info.FileName, info.Arguments) { WorkingDirectory = info.WorkingDirectory, UseShellExecute = true })?.Dispose();
        return requestedAt;
    }

    /// <summary>
    /// Polls for a process of that file name whose main module is that path and that started at
    /// or after <paramref name="since"/>. Null when none appears within the timeout.
    /// </summary>
    public static async Task<Process?> WaitForProcessAsync(string path, DateTime since, TimeSpan timeout)
    {
        var fullPath = Path.GetFullPath(path);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
            foreach (var process in running)
            {
                try
                {
                    if (process.StartTime >= since && string.Equals(process.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The other processes of this name are released; the match is handed on.
                        foreach (var other in running) if (other != process) other.Dispose();
                        return process;
                    }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
                process.Dispose();
            }
            if (DateTime.UtcNow >= deadline) return null;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// ShellExecute on the desktop folder view's IShellDispatch2: the shell window's process runs
    /// the file with its own, unelevated token.
    /// </summary>
    private static void DesktopShellExecute(string file, string arguments, string directory)
    {
        dynamic windows = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"))!)!;
        object location = 0, root = 0;
        // SWC_DESKTOP (8) with SWFO_NEEDDISPATCH (1) gives the desktop's browser.
        var browser = (IServiceProvider)windows.FindWindowSW(ref location, ref root, 8, out int _, 1);
        var topLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
        var shellBrowserId = typeof(IShellBrowser).GUID;
        var shellBrowser = (IShellBrowser)browser.QueryService(ref topLevelBrowser, ref shellBrowserId);
        var dispatchId = new Guid("00020400-0000-0000-C000-000000000046");
        // SVGIO_BACKGROUND (0) gives the view's IShellFolderViewDual, whose Application is the shell.
        dynamic view = shellBrowser.QueryActiveShellView().GetItemObject(0, ref dispatchId);
        view.Application.ShellExecute(file, arguments, directory, "open", 1);
    }

    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        [return: MarshalAs(UnmanagedType.IUnknown)] object QueryService(ref Guid service, ref Guid riid);
    }

    /// <summary>Only QueryActiveShellView is called; the methods before it keep the table's order.</summary>
    [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        void GetWindow(); void ContextSensitiveHelp(); void InsertMenusSB(); void SetMenuSB(); void RemoveMenusSB();
        void SetStatusTextSB(); void EnableModelessSB(); void TranslateAcceleratorSB(); void BrowseObject();
        void GetViewStateStream(); void GetControlWindow(); void SendControlMsg();
        IShellView QueryActiveShellView();
    }

    /// <summary>Only GetItemObject is called; the methods before it keep the table's order.</summary>
    [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        void GetWindow(); void ContextSensitiveHelp(); void TranslateAccelerator(); void EnableModeless(); void UIActivate();
        void Refresh(); void CreateViewWindow(); void DestroyViewWindow(); void GetCurrentInfo(); void AddPropertySheetPages();
        void SaveViewState(); void SelectItem();
        [return: MarshalAs(UnmanagedType.IDispatch)] object GetItemObject(uint item, ref Guid riid);
    }
}

/// <summary>A borderless splash of the game's startup picture, centred and over other windows.</summary>
internal sealed class StartupSplashForm : Form
{
    public StartupSplashForm(string imagePath)
    {
        // The picture is copied, so the file is not held open while the game's mod may rewrite it.
        using (var file = Image.FromFile(imagePath)) BackgroundImage = new Bitmap(file);
        BackgroundImageLayout = ImageLayout.Stretch;
        ClientSize = BackgroundImage.Size;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) BackgroundImage?.Dispose();
        base.Dispose(disposing);
    }
}
