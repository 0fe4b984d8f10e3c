/*
 * Runs a real-time ETW session that enables the kernel process provider for process-start events
 * and passes each parsed start payload, with its timestamp, to a caller-supplied callback.
 * TryStart builds an instance and runs StartInternal, which clears a stale session of the same
 * name, starts and enables the session, pins the native callback, opens a consumer handle and
 * starts a background thread blocked in ProcessTrace, where OnEventRecord is invoked. Dispose
 * undoes these steps in reverse order. IsSupported checks permission by starting and stopping a
 * throwaway session with the same properties layout.
 */
using System.Runtime.InteropServices;
using System.Text;
using Guardian.Service.Monitoring;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Guardian.Service.Monitoring;

/// <summary>
/// Subscribes to NT Kernel Process ProcessStart events (Opcode 1) and invokes a callback
/// with the parsed payload + timestamp so WMI/polling can be enriched quickly.
///
/// Must run in LocalSystem with ETW trace privileges. Failures are non-fatal — the rest of
/// the monitor (<c>WqlProcessCreationSubscriber</c> + polling) continues as before.
/// </summary>
internal sealed class WindowsEtwProcessStartSession : IDisposable
{
    private static readonly Guid KernelProcessProviderId = new("22FB2CD6-0E7B-422B-A0C7-2FAD1FD0E716");
    /// <summary>
    /// Passed to EnableTraceEx2 as the match-any keyword mask, so the provider delivers only events
    /// carrying this keyword bit.
    /// </summary>
    private const ulong KeywordProcessStart = 0x10;
    private const uint EventTraceControlQuery = 0;
    private const uint EventTraceControlStop = 1;
    private const uint EventControlCodeEnableProvider = 1;
    /// <summary>
    /// Used in two roles: as the session's LogFileMode in the properties buffer and, combined with
    /// ProcessTraceModeEventRecord, as the consumer's ProcessTraceMode in OpenTrace.
    /// </summary>
    private const uint ProcessTraceModeRealTime = 0x00000100;
    private const uint ProcessTraceModeEventRecord = 0x10000000;
    /// <summary>
    /// All bits set is the handle value OpenTrace returns on failure; it is also this class's "not
    /// opened" marker, so Dispose skips CloseTrace when no consumer handle was ever opened.
    /// </summary>
    private const ulong InvalidTraceHandle = 0xFFFFFFFFFFFFFFFF;

    private readonly string _sessionName;
    /// <summary>
    /// Called on the ETW consumer thread, not the caller's thread, once per accepted process-start
    /// record.
    /// </summary>
    private readonly Action<KernelProcessStartPayload, DateTimeOffset> _onProcessStart;
    private readonly ILogger _logger;
    /// <summary>StartTrace session token (<c>TRACEHANDLE</c> on 64-bit Windows).</summary>
    private ulong _sessionHandle;
    /// <summary>Result of <c>OpenTrace</c> (<c>TRACEHANDLE</c>), distinct from <see cref="_sessionHandle"/> on x64.</summary>
    private ulong _traceHandle = InvalidTraceHandle;
    private Thread? _thread;
    /// <summary>
    /// Volatile because Dispose clears it on one thread while OnEventRecord reads it on the ETW
    /// thread; once false, late callbacks return without parsing.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Makes Dispose idempotent; TryStart's failure path and later owner calls can both reach
    /// Dispose.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Strongly references the marshaled native delegate for the entire capture session.
    /// <para>
    /// <c>OpenTrace</c> stores the callback as a native function pointer. If this delegate is only
    /// kept in the struct passed through P/Invoke, the JIT may treat the instance as dead after the
    /// syscall and the GC can invalidate the trampoline while <c>ProcessTrace</c> is running. The
    /// kernel then calls into freed memory (0x00000000`0000000C).
    /// </para>
    /// <para>
    /// Field + un-collectible <see cref="_eventRecordCallbackHandle"/> pin the callable for the
    /// full StartTrace → ProcessTrace → CloseTrace lifetime.
    /// </para>
    /// </summary>
    private EventRecordCallback? _eventRecordCallback;
    private GCHandle _eventRecordCallbackHandle;

    private WindowsEtwProcessStartSession(
        string sessionName,
        Action<KernelProcessStartPayload, DateTimeOffset> onProcessStart,
        ILogger logger)
    {
        _sessionName = sessionName;
        _onProcessStart = onProcessStart;
        _logger = logger;
    }

    /// <summary>
    /// Returns false on non-Windows and when the probe throws, so callers can test for support
    /// without catching anything themselves.
    /// </summary>
    public static bool IsSupported()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return TryProbeStartTracePrivilege();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Probes TRACE privilege by starting (and immediately stopping) a throwaway session.
    /// Layout here must match <see cref="WindowsEtwProcessStartSession.StartInternal"/>.
    /// </summary>
    private static bool TryProbeStartTracePrivilege()
    {
        // The random eight-hex-digit suffix keeps the probe's name apart from the real session
        // name and from concurrent probes.
        var probeName = "QuasarexGuardianEtwProbe_" + Guid.NewGuid().ToString("N")[..8];
        // On x64 the properties struct is 120 bytes, so 1144 bytes are allocated and the logger
        // name starts at offset 120, leaving 1024 bytes (512 UTF-16 chars including the
        // terminator) for it.
        var sessionSize = Marshal.SizeOf<EventTraceProperties>() + 1024;
        var ptr = Marshal.AllocHGlobal(sessionSize);
        try
        {
            // Zeroing covers the name area too, since StructureToPtr writes only the first 120
            // bytes.
            ZeroMemory(ptr, sessionSize);
            var properties = new EventTraceProperties
            {
                Wnode = new WnodeHeader
                {
                    BufferSize = (uint)sessionSize,
                    Flags = 0x00020000,
                    ClientContext = 1,
                    Guid = Guid.NewGuid(),
                },
                BufferSize = 64,
                MinimumBuffers = 4,
                MaximumBuffers = 32,
                LogFileMode = ProcessTraceModeRealTime,
                LoggerNameOffset = (uint)Marshal.SizeOf<EventTraceProperties>(),
                LogFileNameOffset = 0,
            };
            Marshal.StructureToPtr(properties, ptr, fDeleteOld: false);
            WriteUnicodeString(IntPtr.Add(ptr, (int)properties.LoggerNameOffset), probeName);

            // A nonzero status, such as a missing privilege, means the session could not be
            // created and the process cannot run the real session either.
            var status = StartTrace(out var handle, probeName, ptr);
            if (status != 0)
            {
                return false;
            }

            // The probe session is only needed to prove StartTrace succeeds, so it is stopped
            // straight away; success is reported even if this stop fails.
            ControlTrace(handle, probeName, ptr, EventTraceControlStop);
            return true;
        }
        finally
        {
            try
            {
                // Runs on every path as a second, best-effort stop so a probe session cannot
                // linger if the first stop was skipped by an exception.
                StopTraceByName(probeName);
            }
            catch
            {
                // ignore cleanup failures
            }

            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Returns true with a running session, or false with session null; startup errors are logged
    /// at Debug rather than thrown, keeping ETW optional for the monitor.
    /// </summary>
    public static bool TryStart(
        string sessionName,
        Action<KernelProcessStartPayload, DateTimeOffset> onProcessStart,
        ILogger logger,
        out WindowsEtwProcessStartSession? session)
    {
        session = null;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            var instance = new WindowsEtwProcessStartSession(sessionName, onProcessStart, logger);
            if (!instance.StartInternal())
            {
                // Dispose releases anything StartInternal set up before failing: the callback pin,
                // any open trace handle and the named session.
                instance.Dispose();
                return false;
            }

            session = instance;
            return true;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "ETW process-start session failed to start");
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the session is started, the provider enabled, the consumer handle
    /// valid and the thread started; each failure branch undoes what the earlier steps set up.
    /// </summary>
    private bool StartInternal()
    {
        // Clean up anything left over from a previous crashed instance of this service.
        StopTraceByName(_sessionName);

        var sessionSize = Marshal.SizeOf<EventTraceProperties>() + 1024; // room for logger name
        var ptr = Marshal.AllocHGlobal(sessionSize);
        try
        {
            ZeroMemory(ptr, sessionSize);
            var properties = new EventTraceProperties
            {
                Wnode = new WnodeHeader
                {
                    BufferSize = (uint)sessionSize,
                    Flags = 0x00020000,
                    ClientContext = 1,
                    Guid = Guid.NewGuid(),
                },
                BufferSize = 64,
                MinimumBuffers = 4,
                MaximumBuffers = 32,
                LogFileMode = ProcessTraceModeRealTime,
                LoggerNameOffset = (uint)Marshal.SizeOf<EventTraceProperties>(),
                LogFileNameOffset = 0,
            };

            // The managed struct is copied into the native buffer first, then the logger name is
            // written after it at LoggerNameOffset.
            Marshal.StructureToPtr(properties, ptr, fDeleteOld: false);

            // Write logger name after struct.
            var loggerNamePtr = IntPtr.Add(ptr, (int)properties.LoggerNameOffset);
            WriteUnicodeString(loggerNamePtr, _sessionName);

            // StartTrace fills _sessionHandle, which EnableTraceEx2 needs; the consumer side later
            // attaches by name through OpenTrace instead.
            var status = StartTrace(out _sessionHandle, _sessionName, ptr);
            if (status != 0)
            {
                _logger.LogDebug("StartTrace failed status=0x{Status:X8}", status);
                return false;
            }

            // Level 4 with the process-start keyword asks the provider for informational-or-lower
            // events whose keywords include that bit.
            status = EnableTraceEx2(
                _sessionHandle,
                KernelProcessProviderId,
                EventControlCodeEnableProvider,
                level: 4, // TRACE_LEVEL_INFORMATION
                matchAnyKeyword: KeywordProcessStart,
                matchAllKeyword: 0,
                timeout: 0,
                enableParameters: IntPtr.Zero);

            if (status != 0)
            {
                _logger.LogDebug("EnableTraceEx2 failed status=0x{Status:X8}", status);
                // The session already exists at this point, so it is stopped by name before
                // returning false to avoid leaving it running.
                StopTraceByName(_sessionName);
                return false;
            }

            // OpenTrace's callback must remain valid for the entire ProcessTrace loop.
            PinEventRecordCallback();

            // LogFileName null plus LoggerName selects the live session by name rather than a log
            // file; the delegate field becomes the native per-event callback.
            var logfile = new EventTraceLogfile
            {
                LogFileName = null,
                LoggerName = _sessionName,
                ProcessTraceMode = ProcessTraceModeRealTime | ProcessTraceModeEventRecord,
                EventRecordCallback = _eventRecordCallback,
            };

            try
            {
                _traceHandle = OpenTrace(ref logfile);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "OpenTrace threw");
                ReleaseEventRecordCallbackPin();
                StopTraceByName(_sessionName);
                return false;
            }

            // Both zero and the all-ones value are treated as failure; the pin is released only
            // here because no callbacks can arrive without a valid handle.
            if (_traceHandle == 0 || _traceHandle == InvalidTraceHandle)
            {
                _logger.LogDebug("OpenTrace failed (invalid TRACEHANDLE)");
                ReleaseEventRecordCallbackPin();
                StopTraceByName(_sessionName);
                return false;
            }

            // Set before the thread starts so the first delivered records are not dropped by
            // OnEventRecord's _running check.
            _running = true;
            // A background thread does not keep the service process alive if Dispose is never
            // called.
            _thread = new Thread(ProcessTraceLoop)
            {
                IsBackground = true,
                Name = "Guardian-ETW-ProcessStart",
            };
            _thread.Start();
            return true;
        }
        finally
        {
            // Freed on every path, success included; the running session is reached later only
            // through the handles and the session name.
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Blocks in ProcessTrace for the life of the session; closing the trace handle in Dispose lets
    /// it return and the thread end. Exceptions are logged, not rethrown, so the thread exits
    /// quietly.
    /// </summary>
    private void ProcessTraceLoop()
    {
        try
        {
            var handleArray = new ulong[] { _traceHandle };
            ProcessTrace(handleArray, 1, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ProcessTrace loop ended");
        }
    }

    /// <summary>
    /// Invoked from native code on the ETW thread; every exception is caught here so none
    /// propagates back into the native caller.
    /// </summary>
    private void OnEventRecord(ref EventRecord record)
    {
        if (!_running)
        {
            return;
        }

        // Only records whose descriptor Id is 1 are parsed; every other event the session delivers
        // is ignored.
        if (record.EventHeader.EventDescriptor.Id != 1)
        {
            return;
        }

        try
        {
            if (record.UserData == IntPtr.Zero || record.UserDataLength == 0)
            {
                return;
            }

            // UserData is copied into a managed array so the parser and callback never hold a
            // pointer into the ETW buffer beyond this call.
            var userData = new byte[record.UserDataLength];
            Marshal.Copy(record.UserData, userData, 0, (int)record.UserDataLength);

            var descriptorVersion = record.EventHeader.EventDescriptor.Version;
            // The descriptor version is passed along because the parser chooses the payload layout
            // by version; a failed parse is logged with the header pid and length and the record
            // is dropped.
            if (!KernelProcessStartPayloadParser.TryParse(userData, descriptorVersion, out var payload))
            {
                _logger.LogDebug(
                    "ETW ProcessStart UserData parse failed (version={Version}, headerPid={HeaderPid}, len={Len})",
                    descriptorVersion,
                    record.EventHeader.ProcessId,
                    record.UserDataLength);
                return;
            }

            // Non-positive process ids are dropped, so the callback only ever sees positive pids.
            if (payload.ProcessId <= 0)
            {
                return;
            }

            // IsEnabled is checked first so the comparison and log arguments cost nothing unless
            // Trace logging is on; a header pid of 0 is not reported as a mismatch.
            if (_logger.IsEnabled(LogLevel.Trace)
                && record.EventHeader.ProcessId != 0
                && record.EventHeader.ProcessId != payload.ProcessId)
            {
                _logger.LogTrace(
                    "ETW ProcessStart headerPid={HeaderPid} differs from payload ProcessId={PayloadPid} image={Image}",
                    record.EventHeader.ProcessId,
                    payload.ProcessId,
                    payload.ImageName);
            }

            // The header timestamp is read as a FILETIME value; FromFileTime yields a
            // DateTimeOffset in the machine's local offset, not UTC.
            var occurredAt = DateTimeOffset.FromFileTime(record.EventHeader.TimeStamp);
            // The callback runs synchronously on the ETW thread, so slow work here delays delivery
            // of later events.
            _onProcessStart(payload, occurredAt);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ETW event parse failed");
        }
    }

    /// <summary>
    /// Parses a raw NT Kernel Process Opcode=1 UserData buffer using the same strict path as
    /// <see cref="OnEventRecord"/>. Used by tests only.
    /// </summary>
    internal static bool TryParseProcessStartUserDataForTests(
        ReadOnlySpan<byte> userData,
        int eventVersion,
        out KernelProcessStartPayload payload)
    {
        // Delegates to the same parser OnEventRecord uses, so tests exercise the production
        // parsing path without a live session.
        return KernelProcessStartPayloadParser.TryParse(userData, eventVersion, out payload);
    }

    /// <summary>
    /// Guards against silent x64 ABI regressions (e.g. GUID field alignment). Must match MSDN sizes.
    /// </summary>
    internal static void AssertX64NativeLayoutSizes()
    {
        // Sizes are checked only in a 64-bit process; in a 32-bit process the method returns
        // without checking.
        if (IntPtr.Size != 8)
        {
            return;
        }

        // Throws on the first struct whose marshaled size differs, naming it in the message; the
        // remaining structs are not checked.
        ValidateNativeLayoutSize(nameof(EtwBufferContext), Marshal.SizeOf<EtwBufferContext>(), 4);
        ValidateNativeLayoutSize(nameof(EventTraceHeader), Marshal.SizeOf<EventTraceHeader>(), 48);
        ValidateNativeLayoutSize(nameof(EventTrace), Marshal.SizeOf<EventTrace>(), 88);
        ValidateNativeLayoutSize(nameof(TimeZoneInformation), Marshal.SizeOf<TimeZoneInformation>(), 172);
        ValidateNativeLayoutSize(nameof(TraceLogfileHeader), Marshal.SizeOf<TraceLogfileHeader>(), 280);
        ValidateNativeLayoutSize(nameof(EventDescriptor), Marshal.SizeOf<EventDescriptor>(), 16);
        ValidateNativeLayoutSize(nameof(EventHeader), Marshal.SizeOf<EventHeader>(), 80);
        ValidateNativeLayoutSize(nameof(EventRecord), Marshal.SizeOf<EventRecord>(), 112);
        ValidateNativeLayoutSize(nameof(EventTraceLogfile), Marshal.SizeOf<EventTraceLogfile>(), 448);
        ValidateNativeLayoutSize(nameof(WnodeHeader), Marshal.SizeOf<WnodeHeader>(), 48);
        ValidateNativeLayoutSize(nameof(EventTraceProperties), Marshal.SizeOf<EventTraceProperties>(), 120);
    }

    /// <summary>
    /// For example, actual 112 with expected 120 throws a message ending "expected x64 size 120
    /// (0x78)."
    /// </summary>
    internal static void ValidateNativeLayoutSize(string name, int actual, int expected)
    {
        if (actual != expected)
        {
            throw new InvalidOperationException(
                $"ETW native layout {name}: Marshal.SizeOf={actual}, expected x64 size {expected} (0x{expected:X}).");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cleared before closing the trace so callbacks still arriving during shutdown return at
        // once.
        _running = false;

        try
        {
            if (_traceHandle != 0 && _traceHandle != InvalidTraceHandle)
            {
                // Closing the consumer handle is what lets the blocking ProcessTrace call return
                // on the worker thread.
                CloseTrace(_traceHandle);
                _traceHandle = InvalidTraceHandle;
            }
        }
        catch
        {
            // ignore
        }

        // Stops the session itself, which also runs when OpenTrace never succeeded, and ignores
        // failures when no such session exists.
        StopTraceByName(_sessionName);

        try
        {
            // Waits at most two seconds for ProcessTrace to return, so Dispose cannot block
            // indefinitely.
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // ignore
        }

        // Last, after the handle close and join, so the delegate stays alive while native code
        // might still call it.
        ReleaseEventRecordCallbackPin();
    }

    /// <summary>
    /// Must be called after <see cref="EnableTraceEx2"/> and before <see cref="OpenTrace"/>.
    /// </summary>
    private void PinEventRecordCallback()
    {
        // Any earlier handle is freed first, so calling this twice does not leak a GCHandle.
        ReleaseEventRecordCallbackPin();
        _eventRecordCallback = OnEventRecord;
        // A normal GCHandle keeps the delegate reachable, which keeps its native thunk valid while
        // OpenTrace and ProcessTrace hold the function pointer.
        _eventRecordCallbackHandle = GCHandle.Alloc(_eventRecordCallback);
    }

    /// <summary>
    /// Frees the pin in <see cref="Dispose"/> only after CloseTrace/Thread.Join, never before
    /// ProcessTrace has stopped delivering callbacks.
    /// </summary>
    private void ReleaseEventRecordCallbackPin()
    {
        // The IsAllocated check makes this safe to call when no pin was taken, such as on early
        // failure paths.
        if (_eventRecordCallbackHandle.IsAllocated)
        {
            _eventRecordCallbackHandle.Free();
        }

        _eventRecordCallback = null;
    }

    /// <summary>Unit-test hook: confirms <see cref="PinEventRecordCallback"/> runs before OpenTrace.</summary>
    internal bool IsEventRecordCallbackPinnedForTests =>
        _eventRecordCallback != null && _eventRecordCallbackHandle.IsAllocated;

    internal Delegate? EventRecordCallbackTargetForTests => _eventRecordCallback;

    /// <summary>
    /// Stops a session by name with a zero handle, using a fresh properties buffer in the same
    /// layout; any error, including "no such session", is swallowed, so this is a best-effort stop.
    /// </summary>
    private static void StopTraceByName(string sessionName)
    {
        var sessionSize = Marshal.SizeOf<EventTraceProperties>() + 1024;
        var ptr = Marshal.AllocHGlobal(sessionSize);
        try
        {
            ZeroMemory(ptr, sessionSize);
            var properties = new EventTraceProperties
            {
                Wnode = new WnodeHeader
                {
                    BufferSize = (uint)sessionSize,
                    Flags = 0x00020000,
                },
                LoggerNameOffset = (uint)Marshal.SizeOf<EventTraceProperties>(),
            };
            Marshal.StructureToPtr(properties, ptr, fDeleteOld: false);
            var loggerNamePtr = IntPtr.Add(ptr, (int)properties.LoggerNameOffset);
            WriteUnicodeString(loggerNamePtr, sessionName);
            // Handle 0 with the name makes ControlTrace find the session by name, which also
            // reaches sessions left by another process instance.
            ControlTrace(0, sessionName, ptr, EventTraceControlStop);
        }
        catch
        {
            // ignore
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Writes one byte at a time; for the x64 buffer that is 1144 writes.
    /// </summary>
    private static void ZeroMemory(IntPtr ptr, int size)
    {
        for (var i = 0; i < size; i++)
        {
            Marshal.WriteByte(ptr, i, 0);
        }
    }

    private static void WriteUnicodeString(IntPtr dest, string value)
    {
        // Encodes as UTF-16LE with an appended terminator, so "abc" becomes 8 bytes; there is no
        // check against the 1024-byte room after the struct.
        var bytes = Encoding.Unicode.GetBytes(value + "\0");
        Marshal.Copy(bytes, 0, dest, bytes.Length);
    }

    private static class NullLogger
    {
        public static readonly ILogger Instance = Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    #region P/Invoke

    /// <summary>
    /// These advapi32 calls return Win32 status codes, where 0 means success, except OpenTrace,
    /// which returns a handle.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartTraceW")]
    private static extern uint StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ControlTraceW")]
    private static extern uint ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnableTraceEx2")]
    private static extern uint EnableTraceEx2(
        ulong handle,
        Guid providerId,
        uint controlCode,
        byte level,
        ulong matchAnyKeyword,
        ulong matchAllKeyword,
        uint timeout,
        IntPtr enableParameters);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenTraceW")]
    private static extern ulong OpenTrace(ref EventTraceLogfile logfile);

    /// <summary>
    /// Blocks the calling thread and invokes the event callback on it until the trace handle is
    /// closed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "ProcessTrace")]
    private static extern uint ProcessTrace(ulong[] handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);

    [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CloseTrace")]
    private static extern uint CloseTrace(ulong traceHandle);

    /// <summary>
    /// Matches the native per-event callback; the record is passed by reference and is only valid
    /// for the duration of the call.
    /// </summary>
    private delegate void EventRecordCallback(ref EventRecord eventRecord);

    /// <summary>
    /// x64: 448 bytes, field offsets 0 / 8 / 16 match Windows SDK.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EventTraceLogfile
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LogFileName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LoggerName;

        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        /// <summary>
        /// Embedded by value, not as a pointer, so its 88 bytes and TraceLogfileHeader's 280 make
        /// up most of the 448-byte total.
        /// </summary>
        public EventTrace CurrentEvent;
        public TraceLogfileHeader LogfileHeader;
        public IntPtr BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        /// <summary>
        /// Marshaled as a native function pointer when the struct is passed to OpenTrace; the
        /// pinned field keeps that pointer callable.
        /// </summary>
        public EventRecordCallback? EventRecordCallback;
        public uint IsKernelTrace;
        public IntPtr Context;
    }

    /// <summary>
    /// x64: 120 bytes (WMI session properties). Trace names are appended as unmanaged UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EventTraceProperties
    {
        /// <summary>
        /// On x64 the 48-byte header plus fourteen 4-byte fields gives 104, the IntPtr fills
        /// 104–112 and the two offsets end at 120.
        /// </summary>
        public WnodeHeader Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        /// <summary>
        /// Pointer-sized, so this struct's size and the offsets after it differ between 32-bit and
        /// 64-bit processes.
        /// </summary>
        public IntPtr LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WnodeHeader
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        /// <summary>
        /// On x64 the Guid sits at offset 24, after 4+4+8+8 bytes, and the two trailing uints bring
        /// the header to 48 bytes.
        /// </summary>
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    /// <summary>
    /// Size is fixed at 172 bytes so the embedded time-zone block keeps its native size regardless
    /// of how the string and array fields marshal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 172, CharSet = CharSet.Unicode)]
    private struct TimeZoneInformation
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U2)]
        public ushort[] StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8, ArraySubType = UnmanagedType.U2)]
        public ushort[] DaylightDate;
        public int DaylightBias;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventTraceHeader
    {
        public ushort Size;
        public ushort FieldTypeFlags;
        public byte Type;
        public byte Level;
        public ushort Version;
        public int ThreadId;
        public int ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public uint KernelTime;
        public uint UserTime;
    }

    /// <summary>
    /// Four bytes; reused inside both EventTrace and EventRecord.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EtwBufferContext
    {
        public byte ProcessorNumber;
        public byte Alignment;
        public ushort LoggerId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventTrace
    {
        public EventTraceHeader Header;
        public uint InstanceId;
        public uint ParentInstanceId;
        public Guid ParentGuid;
        public IntPtr MofData;
        public int MofLength;
        public EtwBufferContext BufferContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TraceLogfileHeader
    {
        public uint BufferSize;
        public uint Version;
        public uint ProviderVersion;
        public uint NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint BuffersWritten;
        public uint StartBuffers;
        public uint PointerSize;
        public uint EventsLost;
        public uint CpuSpeedInMHz;
        public IntPtr LoggerName;
        public IntPtr LogFileName;
        public TimeZoneInformation TimeZone;
        public long BootTime;
        public long PerfFreq;
        public long StartTime;
        public uint ReservedFlags;
        public uint BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventDescriptor
    {
        /// <summary>
        /// Descriptor offsets on x64 are Id 0, Version 2, Level 4, Opcode 5, Task 6 and Keyword 8,
        /// for 16 bytes in total.
        /// </summary>
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventHeader
    {
        public ushort Size;
        public ushort HeaderType;
        public ushort Flags;
        public ushort EventProperty;
        public uint ThreadId;
        public uint ProcessId;
        /// <summary>
        /// At offset 16 on x64; OnEventRecord converts this value with FromFileTime.
        /// </summary>
        public long TimeStamp;
        public Guid ProviderId;
        public EventDescriptor EventDescriptor;
        public ulong ProcessorTime;
        public Guid ActivityId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EventRecord
    {
        public EventHeader EventHeader;
        public EtwBufferContext BufferContext;
        public ushort ExtendedDataCount;
        /// <summary>
        /// At offset 86 on x64, so a payload cannot exceed 65535 bytes; UserData follows at offset
        /// 96 after padding and the ExtendedData pointer.
        /// </summary>
        public ushort UserDataLength;
        public IntPtr ExtendedData;
        public IntPtr UserData;
        public IntPtr UserContext;
    }

    #endregion
}
