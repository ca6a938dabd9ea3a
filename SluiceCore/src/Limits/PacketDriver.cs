/*
 * Chooses the packet driver at run time by whether SluiceFilter.dll sits in the application
 * folder, and sends this assembly's loads of WinDivert.dll to that driver's library. Active checks
 * the folder again on each read, so the import resolver and StopOnExit each see the folder as it
 * is when they run. StopOnExit asks the Windows service control manager to stop the SluiceFilter
 * service and does nothing in a WinDivert build.
 */
using System.Runtime.InteropServices;

namespace Sluice.Core.Limits;

/// <summary>
/// Which driver this copy of Sluice is built on.
/// </summary>
/// <remarks>
/// The choice is made from the files beside the build: SluiceFilter where its library is
/// present, WinDivert otherwise.
/// </remarks>
public static class PacketDriver
{
    public static readonly Driver SluiceFilter = new(
        Service: "SluiceFilter", Dll: "SluiceFilter.dll", Sys: "SluiceFilter64.sys");

    public static readonly Driver WinDivert = new(
        Service: "WinDivert", Dll: "WinDivert.dll", Sys: "WinDivert64.sys");

    static PacketDriver()
    {
        // Any P/Invoke in this assembly that names WinDivert.dll is loaded from the active
        // driver's file in the build folder, so a SluiceFilter build answers those calls with
        // SluiceFilter.dll; returning zero for other names leaves them to the default search.
        NativeLibrary.SetDllImportResolver(
            typeof(PacketDriver).Assembly,
            (name, _, _) => name == "WinDivert.dll"
                ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, Active.Dll))
                : nint.Zero);
    }

    /// <summary>
    /// The driver this build carries, chosen from the build's own folder on every read.
    /// </summary>
    public static Driver Active => Choose(AppContext.BaseDirectory);

    /// <summary>
    /// Pick from a folder, so the rule is testable without the host directory.
    /// </summary>
    internal static Driver Choose(string dir) =>
        File.Exists(Path.Combine(dir, SluiceFilter.Dll))
            ? SluiceFilter
            : WinDivert;

    /// <summary>
    /// Stop Sluice's own driver as this process exits. A WinDivert build stops nothing.
    /// </summary>
    public static void StopOnExit()
    {
        if (Active != SluiceFilter)
        {
            return;
        }

        // Connect access to the local manager is enough to open one service; a zero handle means
        // the manager could not be reached, and the stop is skipped.
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == nint.Zero)
        {
            return;
        }

        try
        {
            var service = OpenService(manager, SluiceFilter.Service, ServiceStop);
            if (service == nint.Zero)
            {
                return;
            }

            // The stop is sent without waiting for the service to reach the stopped state, and the
            // returned status is discarded.
            ControlService(service, ServiceControlStop, out _);
            CloseServiceHandle(service);
        }
        finally
        {
            // The manager handle is closed on every path, including the early return when the
            // service can't be opened.
            CloseServiceHandle(manager);
        }
    }

    private const uint ScManagerConnect = 0x0001;   // winsvc.h values
    private const uint ServiceStop = 0x0020;
    private const uint ServiceControlStop = 0x00000001;
    private struct ServiceStatus
    {
        public uint Type;
        public uint State;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll")]private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// One driver's three names: its service, its user-mode library and its kernel file.
    /// Keeping them together means a build can only ever be one driver's.
    /// </summary>
    public sealed record Driver(string Service, string Dll, string Sys);
}
