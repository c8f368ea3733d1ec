using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

internal unsafe partial class Module1
{
    /// <summary>
    /// The program's entry point. The C++ runtime is set going first, as the module's start-up does,
    /// and then main opens the window.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        StartRuntime();
        return main(args);
    }

    /// <summary>
    /// The module's start-up: Initialize runs under a language-support root that lives for the call.
    /// </summary>
    internal static void StartRuntime()
    {
        CrtImplementationDetails.LanguageSupport support;
        LanguageSupportInit(&support);
        Initialize(&support);
        LanguageSupportFree(&support);
    }

    /// <summary>
    /// The work of Initialize. The initializers of the native step run by their method tokens,
    /// inside the module's activation context; the exit list is made in the per-appdomain step.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void InitializeModule(CrtImplementationDetails.LanguageSupport* support)
    {
        ResetDomainInitialized();
        ResetDomainUninitialized();
        ResetDefaultDomain();
        ResetPerProcessProgress();
        ResetNativeProgress();
        ResetPerAppDomainProgress();
        ResetVtablesProgress();

        vtablesProgress = CrtImplementationDetails.Progress.State.Started;
        vtablesProgress = CrtImplementationDetails.Progress.State.Finished;

        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();

        CrtImplementationDetails.ActivationContext context;
        ActivationContextInit(&context);
        // The module's own manifest: ACTCTX_FLAG_RESOURCE_NAME_VALID | ACTCTX_FLAG_HMODULE_VALID,
        // resource 2.
        tagACTCTXW actctx = default;
        *(int*)&actctx = sizeof(tagACTCTXW);
        *(int*)((byte*)&actctx + 4) = 0x88;
        *(int*)((byte*)&actctx + 20) = 2;
        *(int*)((byte*)&actctx + 28) = (int)GetModuleHandleW(null);
        *(int*)&context = (int)CreateActCtxW(&actctx);
        try
        {
            ActivationContextEnter(&context);
            nativeProgress = CrtImplementationDetails.Progress.State.Started;
            foreach (Action initializer in new Action[] { InitInfinity, InitMaxValue, InitClock, InitExp, InitDBL_MAX })
            {
                ((delegate*<void>)__onexit_ptr_from_table((delegate*<void*>)(void*)initializer.Method.MetadataToken))();
            }
            nativeProgress = CrtImplementationDetails.Progress.State.Finished;
        }
        finally
        {
            ActivationContextRelease(&context);
            GcRootFree((GcRoot*)((byte*)&context + 8));
        }

        perProcessProgress = CrtImplementationDetails.Progress.State.Started;
        perProcessProgress = CrtImplementationDetails.Progress.State.Finished;

        perAppDomainProgress = CrtImplementationDetails.Progress.State.Started;
        _initatexit_app_domain();
        perAppDomainProgress = CrtImplementationDetails.Progress.State.Finished;

        domainInitialized = 1;
        RegisterUnloadHandler(support);
    }

    /// <summary>
    /// Stores a GCHandle of the process lock's object in processLockHandle.
    /// </summary>
    internal static void SetLockObject(Object value)
    {
        processLockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    /// <summary>
    /// The process lock's object, or null when there is none.
    /// </summary>
    internal static Object GetLockObject()
    {
        if (processLockHandle == null)
        {
            return null;
        }
        return GCHandle.FromIntPtr(new IntPtr(processLockHandle)).Target;
    }

    internal static void FreeLockObject()
    {
        GCHandle.FromIntPtr(new IntPtr(processLockHandle)).Free();
        processLockHandle = null;
    }

    /// <summary>
    /// Appends the encoded function to the exit list under the process lock, doubling the list when
    /// it is full. Returns 0, or -1 when there is no list.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static Int32 _atexit_m_appdomain(delegate*<void> _Function)
    {
        bool locked = GetProcessLock();
        try
        {
            void** begin = (void**)_decode_pointer(__onexitbegin_app_domain);
            void** end = (void**)_decode_pointer(__onexitend_app_domain);
            if (__onexitbegin_app_domain == null || begin == null)
            {
                return -1;
            }
            if (end - begin == __exit_list_size_app_domain)
            {
                __exit_list_size_app_domain = __exit_list_size_app_domain * 2u;
                IntPtr bytes = new IntPtr(__exit_list_size_app_domain * sizeof(void*));
                void** grown = (void**)Marshal.ReAllocHGlobal((IntPtr)begin, bytes).ToPointer();
                end = grown + (end - begin);
                __onexitbegin_app_domain = (void**)_encode_pointer(grown);
            }
            *end = _encode_pointer(_Function);
            __onexitend_app_domain = (void**)_encode_pointer(end + 1);
            return 0;
        }
        finally
        {
            if (locked)
            {
                PutProcessLock();
            }
        }
    }

    /// <summary>
    /// Runs the exit list from its end, each entry once, then frees the list, leaves both ends
    /// encoded null and releases the process lock.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void _app_exit_callback()
    {
        void** begin = (void**)_decode_pointer(__onexitbegin_app_domain);
        void** end = (void**)_decode_pointer(__onexitend_app_domain);
        if (__onexitbegin_app_domain == null || begin == null)
        {
            return;
        }
        while (--end >= begin)
        {
            delegate*<void> function = (delegate*<void>)_decode_pointer(*end);
            *end = _encoded_null();
            function();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        __onexitbegin_app_domain = (void**)_encoded_null();
        __onexitend_app_domain = __onexitbegin_app_domain;
        DoneProcessLock();
    }

    internal static void __clean_type_info_names()
    {
        fixed (__type_info_node* root = &__type_info_root_node)
        {
            __clean_type_info_names_internal(root);
        }
    }
}
