/*
 * Raises the current process's scheduling priority, turns off execution-speed power throttling and
 * asks Windows to keep the system awake for the lifetime of a disposable scope. Begin captures the
 * starting priority class before changing anything and hands it to the returned instance. Dispose
 * restores that priority and drops the keep-awake request. Exceptions from the priority and
 * throttling changes are swallowed, so Begin still returns a scope.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BelriRio;

internal sealed class RunPriorityScope : IDisposable
{
    private readonly ProcessPriorityClass _priority;

    private RunPriorityScope(ProcessPriorityClass priority) => _priority = priority;

    public static RunPriorityScope Begin()
    {
        var process = Process.GetCurrentProcess();
        // Read before the change so Dispose can restore it: a process starting at Normal runs at
        // AboveNormal inside the scope and returns to Normal afterwards.
        var priority = process.PriorityClass;

        try
        {
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch
        {
            // Raising priority is best effort.
        }

        try
        {
            // Keep useful work on performance cores while letting Windows
            // migrate background work, especially on heterogeneous CPUs.
            var throttling = new PowerThrottling
            {
                Version = PowerThrottling.CurrentVersion,
                ControlMask = PowerThrottling.PowerThrottlingExecutionSpeed,
                StateMask = 0,
            };
            // The size argument is 12 bytes, from three uint fields.
            SetProcessInformation(
                process.Handle,
                ProcessInformationClass.PowerThrottling,
                ref throttling,
                Marshal.SizeOf<PowerThrottling>());
        }
        catch
        {
            // An unsupported information class should not block login.
        }

        // Continuous keeps these flags in force after the call returns, until Dispose replaces
        // them.
        SetThreadExecutionState(
            ExecutionState.Continuous | ExecutionState.SystemRequired);

        return new RunPriorityScope(priority);
    }

    public void Dispose()
    {
        try
        {
            Process.GetCurrentProcess().PriorityClass = _priority;
        }
        catch
        {
        }

        // Passing Continuous alone clears SystemRequired, so the system may sleep when idle again.
        SetThreadExecutionState(ExecutionState.Continuous);
    }

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessInformation(
        nint process,
        ProcessInformationClass informationClass,
        ref PowerThrottling information,
        int size);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(ExecutionState flags);

    [Flags]
    private enum ExecutionState : uint
    {
        Continuous = 0x80000000,
        SystemRequired = 0x00000001,
    }

    private enum ProcessInformationClass
    {
        PowerThrottling = 4,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottling
    {
        public const uint CurrentVersion = 1;
        public const uint PowerThrottlingExecutionSpeed = 0x1;

        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
}
