internal partial class Module1
{
    /// <summary>
    /// Uninitialized is set to 1 through Interlocked.Exchange in OnUnload, so only the first of the
    /// DomainUnload and ProcessExit callbacks does the teardown. ResetUninitialized puts it back to
    /// 0. FixedAddressValueType keeps each of these statics at one address, so native code holding
    /// a pointer to one stays valid.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int Uninitialized;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State PerAppDomainProgress;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool IsDefaultDomain;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State NativeProgress;

    /// <summary>
    /// OnUnload does nothing while Initialized is 0, and ResetInitialized clears it back to 0.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int Initialized;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State DefaultDomainProgress;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.Progress.State PerProcessProgress;

    /// <summary>
    /// Capacity of the app-domain exit list, counted in entries; _initatexit_app_domain sets it to
    /// 32 when it allocates the buffer.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// HasLock checks this handle and CreateLock makes it, both through EnsureLock; FreeLockAtExit
    /// queues its release.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static b.ObjectHandle Lock;

    /// <summary>
    /// Start of the unmanaged array of exit entries for this app domain. Entries run from begin up
    /// to end, so begin equal to end means the list is empty.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void** __onexitbegin_app_domain;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void** __onexitend_app_domain;

    /// <summary>
    /// These declarations are marked Unmanaged with no library name, so their implementation is
    /// native code rather than IL.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern uint _mainCRTStartup();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    [System.Runtime.InteropServices.DllImport("msvcrt", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int rterrnum);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged | System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    /// <summary>
    /// Suspends the calling thread for the given number of milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint milliseconds);

    /// <summary>
    /// Wraps the load failure message and its cause; a null innerException leaves InnerException
    /// empty.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static void ThrowLoadError(string message, System.Exception innerException)
    {
        throw new System.Exception(message, innerException);
    }

    [System.Security.SuppressUnmanagedCodeSecurity]
    public static void ThrowLoadError(string message)
    {
        throw new System.Exception(message);
    }

    [System.Runtime.InteropServices.DllImport("msvcrt", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void gs();

    /// <summary>
    /// OfType drops null entries, so when Cleanup passes a null nested exception the aggregate
    /// holds only the primary one.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static void ThrowNestedLoadError(System.Exception innerException, System.Exception nestedException)
    {
        throw new System.AggregateException("A nested exception occurred after the primary exception that caused the C++ module to load.\n", System.Linq.Enumerable.OfType<System.Exception>(new[] { innerException, nestedException }));
    }

    /// <summary>
    /// The same handler is attached to both events, so one shutdown can call it twice; OnUnload
    /// guards against this with the Uninitialized flag.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static void AddUnloadHandler(System.EventHandler handler)
    {
        System.AppDomain.CurrentDomain.DomainUnload += handler;
        System.AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>
    /// _cexit runs the C runtime's termination work, such as exit handlers and stream flushing,
    /// without ending the process.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    [System.Runtime.InteropServices.DllImport("msvcrt", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS *pointers);

    /// <summary>
    /// These socket calls use Winsock's unsigned socket handle, where the all-ones value marks an
    /// invalid socket. For accept, the length argument is in/out: the caller passes the buffer size
    /// and gets back the size of the address.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint accept(uint socket, sockaddr *address, int *length);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int listen(uint socket, int backlog);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int bind(uint socket, sockaddr *address, int length);

    /// <summary>
    /// htonl and htons put 32-bit and 16-bit values into network (big-endian) byte order, as
    /// Winsock expects for the addresses and ports in sockaddr.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern uint htonl(uint host);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern ushort htons(ushort host);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern uint socket(int family, int type, int protocol);

    /// <summary>
    /// WSAStartup must succeed before any other Winsock call, and each successful WSAStartup is
    /// balanced by one WSACleanup.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int WSACleanup();

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int WSAStartup(ushort version, WSAData *data);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int closesocket(uint socket);

    /// <summary>
    /// inet_ntoa and gethostbyname return pointers into storage owned by Winsock that the next
    /// Winsock call on the same thread may overwrite, so results must be copied before further
    /// calls.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte *inet_ntoa(in_addr address);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe hostent *gethostbyname(sbyte *name);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int gethostname(sbyte *name, int length);

    [System.Runtime.InteropServices.DllImport("msvcrt", EntryPoint = "free", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void *block);

    [System.Runtime.InteropServices.DllImport("msvcrt", EntryPoint = "malloc", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void *@new(uint size);

    /// <summary>
    /// recv and send return the number of bytes moved, which can be less than count, or -1 on
    /// error; recv returns 0 once the peer has closed the connection.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int recv(uint socket, sbyte *bytes, int count, int flags);

    [System.Runtime.InteropServices.DllImport("ws2_32", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int send(uint socket, sbyte *bytes, int count, int flags);

    /// <summary>
    /// __native_dllmain_reason is uint.MaxValue when no DllMain reason is recorded, so any other
    /// value means code is running inside DllMain.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsInDllMain()
    {
        return __native_dllmain_reason!=uint.MaxValue;
    }

    /// <summary>
    /// 1 is the Windows process-attach reason code and 0 is process detach.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsInProcessAttach()
    {
        return __native_dllmain_reason==1u;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsInProcessDetach()
    {
        return __native_dllmain_reason==0u;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsInVcclrit()
    {
        return __native_vcclrit_reason!=uint.MaxValue;
    }

    /// <summary>
    /// Managed code may run when no DllMain reason is set, when IsInVcclrit is true, or under a
    /// reason other than attach and detach. For example, reason 2 (thread attach) passes, while 1
    /// or 0 outside vcclrit fails.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        return __native_dllmain_reason==uint.MaxValue || IsInVcclrit() || !IsInProcessAttach() && !IsInProcessDetach();
    }

    /// <summary>
    /// Ignores the cookie and always returns 0; the KeepAlive call does not affect the result.
    /// </summary>
    internal static unsafe int DoNothing(void* cookie)
    {
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Initialization is needed when per-process state exists but is not yet initialized. It is
        // also needed when native state exists, is not initialized, and native startup is still
        // __uninitialized; native startup that has already begun does not count.
        return HasPerProcess() && !PerProcessInitialized || HasNative() && !NativeInitialized && __native_startup_state==__enative_startup_state.__uninitialized;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool NeedsUninitialization()
    {
        // Only default-domain state decides this; the per-process and native flags are not
        // consulted.
        return DefaultDomainInitialized;
    }

    internal static void ResetInitialized()
    {
        // The Reset methods put flags and progress back to their starting values (0, false,
        // pending) so the sequence can run again. They take no lock and release nothing.
        Initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        Uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        IsDefaultDomain = false;
    }

    internal static void ResetDefaultDomainProgress()
    {
        DefaultDomainProgress = b.Progress.State.pending;
    }

    internal static void ResetNativeProgress()
    {
        NativeProgress = b.Progress.State.pending;
    }

    internal static void ResetPerProcessProgress()
    {
        PerProcessProgress = b.Progress.State.pending;
    }

    internal static void ResetPerAppDomainProgress()
    {
        PerAppDomainProgress = b.Progress.State.pending;
    }

    internal static unsafe void InitializeDefaultAppDomain(b.LanguageSupport* support)
    {
        // The support pointer is read as a StringHandle whose text becomes the load error message.
        // Setting it first means a failure inside InitializeDefaultDomain is reported with this
        // text.
        SetString((StringHandle*)support, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(b.LanguageSupport* support)
    {
        // The message is set before subscribing, so a failure while registering the handlers
        // reports this stage.
        SetString((StringHandle*)support, "The C++ module failed to load during registration for the unload events.\n");
        AddUnloadHandler(new System.EventHandler(OnUnload));
    }

    internal static void UninitializeAppDomain()
    {
        // Runs only the app-domain exit callback; process-wide state is left to
        // UninitializeProcess.
        _app_exit_callback();
    }

    internal static unsafe int UninitializeProcess(void* cookie)
    {
        // Per-process exit callbacks run before the flags are cleared, so they still see the
        // module as initialized.
        _exit_callback();
        PerProcessInitialized = false;
        if ((byte)(NativeExitPending ? 1 : 0) != 0)
        {
            // Native teardown happens only when an exit is pending. Resetting the startup state to
            // __uninitialized lets NeedsInitialization report native work again, and clearing
            // NativeExitPending keeps _cexit from running a second time.
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            NativeExitPending = false;
        }
        NativeInitialized = false;
        // The cookie is ignored and the result is always 0.
        return 0;
    }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    internal static void OnUnload(object source, System.EventArgs arguments)
    {
        // Interlocked.Exchange returns the previous value, so of repeated or concurrent calls only
        // the first sees 0 and proceeds. Nothing happens at all if Initialized was never set.
        if (Initialized != 0 && System.Threading.Interlocked.Exchange(ref Uninitialized, 1) == 0)
        {
            // LoadedDomains counts the domains that loaded the module. With two loaded, the first
            // unload drops it to 1 and runs only its own domain callback; the second drops it to 0
            // and also tears down the default domain.
            bool is_last = (System.Threading.Interlocked.Decrement(ref LoadedDomains)==0 ? 1 : 0) != 0;
            _app_exit_callback();
            if ((byte)(is_last ? 1 : 0) != 0)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void Cleanup(b.LanguageSupport* support, System.Exception innerException)
    {
        // Reverses the LoadedDomains increment made by Initialize, in the same order as OnUnload,
        // and leaves Uninitialized untouched. Initialize then throws the original error.
        try
        {
            bool is_last = (System.Threading.Interlocked.Decrement(ref LoadedDomains) == 0 ? 1 : 0) != 0;
            UninitializeAppDomain();
            if ((byte)(is_last ? 1 : 0) != 0)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (System.Exception exception)
        {
            // A failure during cleanup would otherwise hide the load error, so both exceptions are
            // combined into one AggregateException.
            ThrowNestedLoadError(innerException, exception);
        }
        catch
        {
            // Catches thrown objects the typed clause does not. No nested exception is available
            // here, so only the primary one is kept.
            ThrowNestedLoadError(innerException, null);
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void Initialize(b.LanguageSupport* support)
    {
        // incremented records whether this call counted itself in LoadedDomains, so the failure
        // path decrements only what was added.
        bool incremented = false;
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Default message: any later SetString on the same support handle replaces it, so the
            // error thrown carries the text of the last stage that set one.
            SetString((StringHandle*)support, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try inside a constrained region, where
            // a thread abort cannot fall between the increment and setting the flag. The counter
            // and the flag therefore always agree.
            try
            {
            }
            finally
            {
                System.Threading.Interlocked.Increment(ref LoadedDomains);
                incremented = true;
            }
            InitializeStages(support);
        }
        catch (System.Exception exception)
        {
            if ((byte)(incremented ? 1 : 0) != 0)
            {
                Cleanup(support, exception);
            }
            // ThrowLoadError always throws, carrying the current message text and the original
            // exception.
            ThrowLoadError(GetString((StringHandle*)support), exception);
        }
        catch
        {
            if ((byte)(incremented ? 1 : 0) != 0)
            {
                Cleanup(support, null);
            }
            ThrowLoadError(GetString((StringHandle*)support), null);
        }
    }

    internal static unsafe b.LanguageSupport *AllocLanguageSupport(b.LanguageSupport* support)
    {
        // The first pointer-sized slot of support holds the string handle. Support must go through
        // this call before any SetString or GetString, and be released with FreeLanguageSupport.
        AllocStringHandle((StringHandle*)support);
        return support;
    }

    internal static unsafe void FreeLanguageSupport(b.LanguageSupport* support)
    {
        FreeStringHandle((StringHandle*)support);
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe StringHandle *AllocStringHandle(StringHandle *i)
    {
        // A normal GCHandle with no target is created, and its raw value is stored in the first
        // pointer-sized slot. This lets unmanaged memory refer to a managed string that stays
        // alive while it is the target.
        System.IntPtr value = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(void* *)i=value.ToPointer();
        return i;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeStringHandle(StringHandle *i)
    {
        // The handle must have come from AllocStringHandle; after Free, the slot is zeroed so it
        // no longer holds the freed handle's value.
        System.IntPtr native_handle = (System.IntPtr)(void*)*(void* *)i;
        System.Runtime.InteropServices.GCHandle managed_handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(native_handle);
        managed_handle.Free();
        *(void* *)i=(void*)0;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe StringHandle *SetString(StringHandle *i, string value)
    {
        System.IntPtr native_handle = (System.IntPtr)(void*)*(void* *)i;
        System.Runtime.InteropServices.GCHandle managed_handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(native_handle);
        // Only the target changes and the handle stays the same, so the value stored in native
        // memory remains valid across calls.
        managed_handle.Target = value;
        return i;
    }

    internal static unsafe string GetString(StringHandle *i)
    {
        System.IntPtr native_handle = (System.IntPtr)(void*)*(void* *)i;
        System.Runtime.InteropServices.GCHandle managed_handle = System.Runtime.InteropServices.GCHandle.FromIntPtr(native_handle);
        // Returns null when no string has been set since the handle was allocated.
        return (string)managed_handle.Target;
    }

    internal static unsafe void FreeLockAtExit()
    {
        // FreeLock is only queued here; the lock is released when the app-domain exit list runs.
        _atexit_m_appdomain(&FreeLock);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool EnsureLock()
    {
        // Returns false only if CreateLock left no lock in place, and callers then skip building
        // their exit lists.
        if (!HasLock())
        {
            CreateLock();
        }
        return HasLock();
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool hasLock = (byte)(EnsureLock() ? 1 : 0) != 0;
        int result = 0;
        if (hasLock == true)
        {
            // Allocates 32 pointer-sized entries: 256 bytes in a 64-bit process, 128 in a 32-bit
            // one. Begin equal to end marks the list as empty, and the size field records
            // capacity. AllocHGlobal throws OutOfMemoryException rather than returning zero.
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(void*));
            __onexitbegin_m=(void**)buffer;
            __onexitend_m=__onexitbegin_m;
            __exit_list_size=32u;
            result=1;
        }
        // 1 only when the lock exists and the list was built, otherwise 0.
        return result;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        bool hasLock = (byte)(EnsureLock() ? 1 : 0) != 0;
        // Unlike _initatexit_m, this returns 1 even without a lock, leaving the app-domain list
        // pointers as they were.
        if (hasLock == true)
        {
            System.IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(void*));
            __onexitbegin_app_domain=(void**)buffer;
            __onexitend_app_domain=__onexitbegin_app_domain;
            __exit_list_size_app_domain=32u;
        }
        return 1;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void InitObjectHandle(b.ObjectHandle *i, object value)
    {
        *(void* *)i=(void*)0;
        // The slot is zeroed first so AllocObjectHandle starts from an empty handle rather than
        // whatever bytes the memory held.
        AllocObjectHandle(i, value);
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe System.ValueType GetObjectHandle(b.ObjectHandle *i)
    {
        // A zero slot means no handle and gives null. Otherwise the GCHandle is returned boxed,
        // and the caller unboxes it to reach the target.
        void* native_handle = *(void* *)i;
        if (native_handle != null)
        {
            System.IntPtr handle = new System.IntPtr(native_handle);
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(handle);
        }
        else
        {
            return null;
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle ThisModuleHandle()
    {
        // Handle of the module that contains the ThisModule type, which is the module
        // ResolveMethod resolves tokens against.
        return typeof(b.ThisModule).Module.ModuleHandle;
    }

    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethod(delegate*<void*> methodToken)
    {
        // The function-pointer argument carries a method metadata token in its low 32 bits. It is
        // resolved within this module and replaced by the method's real entry point.
        System.IntPtr value = ThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer();
        return (delegate*<void*>)(void*)value;
    }

    /// <summary>
    /// Writes 20 as a 16-bit value into the first two bytes and 0 into the third byte; the caller
    /// must fill the rest of the message.
    /// </summary>
    internal static unsafe ServerMessage *InitServerMessage(ServerMessage *m)
    {
        *(short*)m=20;
        *((sbyte*)m+2)=0;
        return m;
    }
    
    /// <summary>
    /// Leaves the message untouched, so every field keeps whatever the memory already held.
    /// </summary>
    internal static unsafe ClientMessage *InitClientMessage(ClientMessage *m)
    {
        return m;
    }

    internal static int PlayerOnline(int i)
    {
        // Returns the masked bit itself, not 0 or 1: with PlHere equal to 10 (binary 1010), player
        // 3 gives 8 and player 2 gives 0. C# uses only the low 5 bits of the shift count, so i
        // equal to 32 tests bit 0.
        return (1 << i) & PlHere;
    }

    internal static unsafe Pocket *InitPocket(Pocket *p)
    {
        // No buffer is set here. A size of 0 tells ClearPocket, ReceivePocket and FreePocket not
        // to free buf.
        p->bsize=0;
        p->size=0;
        p->cur=0;
        return p;
    }

    internal static unsafe Pocket *InitPocket(Pocket *p, int front_space, int back_space)
    {
        // front_space bytes before cur are reserved ahead of the data. For example, front 4 and
        // back 20 give a 24-byte buffer with data starting at buf[4], and bsize stays 0 until
        // content is written.
        p->bsize=0;
        p->cur=front_space;
        int length = back_space + front_space;
        p->size=length;
        // The memory comes from malloc and belongs to the pocket until ClearPocket or FreePocket
        // releases it.
        p->buf=(sbyte*)@new((uint)length);
        return p;
    }

    internal static unsafe void ClearPocket(Pocket *p)
    {
        // size, not buf, decides whether a buffer is freed. Afterwards the pocket is in the same
        // empty state as after the one-argument InitPocket, though buf still holds its old
        // address.
        if (p->size!=0)
            delete(p->buf);
        p->size=0;
        p->bsize=0;
        p->cur=0;
    }

    internal static unsafe void SendPocket(Pocket *p, int it)
    {	
        // The framing is a 4-byte length copied straight from bsize as it sits in memory, then
        // bsize bytes starting at cur; ReceivePocket reads the same framing. Front space before
        // cur is not sent.
        MySend(it, (sbyte*)&p->bsize, 4);
        MySend(it, &p->buf[p->cur], p->bsize);
    }
  
    internal static unsafe void ReceivePocket(Pocket *p, int it)
    {
        // Any earlier buffer is released and the pocket reset first, so cur is 0 and incoming data
        // lands at the start of the new buffer.
        if (p->size!=0)
            delete(p->buf);
        p->size=0;
        p->bsize=0;
        p->cur=0;
        
        // Теперь получим. :-)
        MyRecv(it, (sbyte*)&p->bsize, 4);
        int length=p->bsize;
        // A zero length allocates nothing and keeps size at 0, so later clear or free calls skip
        // delete.
        if (length!=0)
        {
            // For example, a header of 100 allocates 100 bytes, sets size to 100 and reads 100
            // bytes into buf[0] through buf[99]. A negative header never reaches malloc.
            p->buf=length>0 ? (sbyte*)@new((uint)length) : null;
            if (p->buf==null)
            {
                // A length that can't be held: the player's stream can't be followed, so the player is dropped.
                PlayerLeaves(it);
                return;
            }
            length=p->bsize;
            p->size=length;
            MyRecv(it, &p->buf[p->cur], length);
        }
    }

    internal static unsafe void FreePocket(Pocket *p)
    {
        // The same release and reset as ClearPocket.
        if (p->size!=0)
            delete(p->buf);
        p->size=0;
        p->bsize=0;
        p->cur=0;
    }

    internal static unsafe int PocketLength(Pocket *p)
    {
        // Length of the payload only, not the buffer capacity kept in size.
        return p->bsize;
    }

    internal static unsafe sbyte *PocketData(Pocket *p)
    {
        // Points at cur, so front space reserved by InitPocket is skipped; the result is only
        // meaningful when the pocket holds a buffer.
        return &p->buf[p->cur];
    }
}
