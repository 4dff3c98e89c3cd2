using System.Runtime.InteropServices;

namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

/// <summary>
/// Asks the Windows service control manager which process hosts the Task Scheduler service ("Schedule") and compares
/// it with the given svchost process. Off Windows, and whenever the service cannot be queried, the answer is no.
/// </summary>
public class ScheduleServiceProbe : IScheduleServiceProbe
{
    private const string ScheduleServiceName = "Schedule";
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const int SC_STATUS_PROCESS_INFO = 0;

    public bool HostsScheduleService(int svchostPid)
    {
        if (!OperatingSystem.IsWindows() || svchostPid <= 0)
        {
            return false;
        }

        IntPtr manager = IntPtr.Zero;
        IntPtr service = IntPtr.Zero;
        try
        {
            manager = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero)
            {
                return false;
            }

            service = OpenServiceW(manager, ScheduleServiceName, SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero)
            {
                return false;
            }

            var status = new SERVICE_STATUS_PROCESS();
            return QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, ref status, (uint)Marshal.SizeOf<SERVICE_STATUS_PROCESS>(), out _)
                   && status.dwProcessId == (uint)svchostPid;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (service != IntPtr.Zero)
            {
                CloseServiceHandle(service);
            }

            if (manager != IntPtr.Zero)
            {
                CloseServiceHandle(manager);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS_PROCESS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenServiceW(IntPtr scManager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, ref SERVICE_STATUS_PROCESS buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
