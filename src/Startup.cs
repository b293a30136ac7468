// The module's start-up and exit: the CRT state and functions that Module1.cs calls.
internal partial class Module1
{
    internal enum __enative_startup_state
    {
        __uninitialized,
        __initializing,
        __initialized
    }

    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static uint __native_vcclrit_reason = uint.MaxValue;
    /// <summary>
    /// Starts at __uninitialized, the first enum value. InitializeStages moves it through
    /// __initializing to __initialized.
    /// </summary>
    internal static __enative_startup_state __native_startup_state;

    internal static bool PerProcessInitialized;
    internal static bool DefaultDomainInitialized;
    internal static bool NativeInitialized;
    internal static bool NativeExitPending;
    internal static int LoadedDomains;

    internal static uint __exit_list_size;
    /// <summary>
    /// __onexitbegin_m is the start of the per-process at-exit block and __onexitend_m its next
    /// free slot. _exit_callback runs the block and frees it.
    /// </summary>
    internal static unsafe void** __onexitend_m;
    internal static unsafe void** __onexitbegin_m;

    /// <summary>
    /// Runs before the first use of any Module1 member, so Main and the tests see the module
    /// initialized. The support block lives only for the Initialize call.
    /// </summary>
    static unsafe Module1()
    {
        b.LanguageSupport support;
        Initialize(AllocLanguageSupport(&support));
        FreeLanguageSupport(&support);
    }

    /// <summary>
    /// The stages run in a fixed order: default domain (only in the default AppDomain), native, per
    /// process, then per app domain. Each sets its Progress to started before and completed after,
    /// so a stage left at started shows where a failure stopped. The message in support is replaced
    /// beforehand to name that stage.
    /// </summary>
    internal static unsafe void InitializeStages(b.LanguageSupport* support)
    {
        if (!IsSafeForManagedCode())
            _amsg_exit(33);
        // The reset methods run before any stage, so the progress fields and flags start from
        // their reset values.
        _initterm_m("ResetInitialized", "ResetUninitialized", "ResetIsDefaultDomain", "ResetDefaultDomainProgress", "ResetNativeProgress", "ResetPerProcessProgress", "ResetPerAppDomainProgress");
        IsDefaultDomain = System.AppDomain.CurrentDomain.IsDefaultAppDomain();

        if (IsDefaultDomain)
        {
            DefaultDomainProgress = b.Progress.State.started;
            InitializeDefaultAppDomain(support);
            DefaultDomainProgress = b.Progress.State.completed;
        }

        SetString((StringHandle*)support, "The C++ module failed to load during native initialization.\n");
        NativeProgress = b.Progress.State.started;
        __native_startup_state = __enative_startup_state.__initializing;
        __native_startup_state = __enative_startup_state.__initialized;
        NativeExitPending = true;
        NativeInitialized = true;
        NativeProgress = b.Progress.State.completed;

        SetString((StringHandle*)support, "The C++ module failed to load during process initialization.\n");
        PerProcessProgress = b.Progress.State.started;
        _initterm_m("_initatexit_m");
        PerProcessInitialized = true;
        PerProcessProgress = b.Progress.State.completed;

        SetString((StringHandle*)support, "The C++ module failed to load during appdomain initialization.\n");
        PerAppDomainProgress = b.Progress.State.started;
        // _initatexit_app_domain runs before FreeLockAtExit. Afterwards the startup test expects
        // FreeLock as the newest entry in the app-domain list.
        _initterm_m("_initatexit_app_domain", "FreeLockAtExit");
        PerAppDomainProgress = b.Progress.State.completed;

        RegisterUnloadEvents(support);
        // Set to 1 only after every stage has returned.
        Initialized = 1;
    }

    // Calls the initializers through ResolveMethod, by their method tokens.
    internal static unsafe void _initterm_m(params string[] names)
    {
        foreach (string name in names)
            ((delegate*<void>)ResolveMethod((delegate*<void*>)typeof(Module1).GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).MetadataToken))();
    }

    // The module has a per-process stage (_initatexit_m) and a native one (_cexit at exit).
    internal static bool HasPerProcess()
    {
        return true;
    }

    internal static bool HasNative()
    {
        return true;
    }

    internal static unsafe void InitializeDefaultDomain()
    {
        if (NeedsInitialization())
            DoNothing(null);
        // This flag is set whether or not NeedsInitialization returned true.
        DefaultDomainInitialized = true;
    }

    internal static unsafe void UninitializeDefaultDomain()
    {
        if (NeedsUninitialization())
            UninitializeProcess(null);
    }

    internal static unsafe bool HasLock()
    {
        // fixed is needed to take the address of the static field Lock.
        fixed (b.ObjectHandle* lockHandle = &Lock)
            return GetObjectHandle(lockHandle) != null;
    }

    internal static unsafe void CreateLock()
    {
        fixed (b.ObjectHandle* lockHandle = &Lock)
            InitObjectHandle(lockHandle, new object());
    }

    internal static unsafe void AllocObjectHandle(b.ObjectHandle* i, object value)
    {
        // A normal GCHandle keeps value alive until it is freed. Its IntPtr is written into the
        // first pointer-sized slot of the handle struct.
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(value);
        *(void**)i = handle.ToPointer();
    }

    internal static unsafe void FreeLock()
    {
        fixed (b.ObjectHandle* lockHandle = &Lock)
        {
            ((System.Runtime.InteropServices.GCHandle)GetObjectHandle(lockHandle)).Free();
            *(void**)lockHandle = null;
        }
    }

    /// <summary>
    /// Appends f while holding the monitor of Lock's target, so Lock must already exist. A full
    /// list doubles: with all 4 slots used, the block is reallocated to 8 pointers and end becomes
    /// begin plus 4, since ReAllocHGlobal may move the block.
    /// </summary>
    internal static unsafe void _atexit_m_appdomain(delegate*<void> f)
    {
        fixed (b.ObjectHandle* lockHandle = &Lock)
        lock (((System.Runtime.InteropServices.GCHandle)GetObjectHandle(lockHandle)).Target)
        {
            if (__onexitend_app_domain - __onexitbegin_app_domain == __exit_list_size_app_domain)
            {
                System.IntPtr grown = System.Runtime.InteropServices.Marshal.ReAllocHGlobal((System.IntPtr)__onexitbegin_app_domain, (System.IntPtr)(2 * __exit_list_size_app_domain * sizeof(void*)));
                __onexitbegin_app_domain = (void**)grown;
                __onexitend_app_domain = __onexitbegin_app_domain + __exit_list_size_app_domain;
                __exit_list_size_app_domain *= 2;
            }
            *__onexitend_app_domain++ = (void*)f;
        }
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain);
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m);
    }

    // Runs an at-exit list newest first, once, and frees it.
    internal static unsafe void RunExitList(ref void** begin, ref void** end)
    {
        if (begin == null)
            return;
        while (end != begin)
            ((delegate*<void>)*--end)();
        System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)begin);
        begin = end = null;
    }
}

namespace b
{
    internal static class Progress
    {
        internal enum State
        {
            /// <summary>
            /// pending is 0, so a Progress field not yet written reads as pending.
            /// </summary>
            pending,
            started,
            completed
        }
    }

    internal struct LanguageSupport
    {
        /// <summary>
        /// ErrorMessage is the first field, so the StringHandle* casts in InitializeStages address
        /// it.
        /// </summary>
        internal StringHandle ErrorMessage;
    }

    internal class ThisModule
    {
    }

    internal struct ObjectHandle
    {
        internal System.IntPtr handle;
    }
}

internal struct StringHandle
{
    internal System.IntPtr handle;
}
