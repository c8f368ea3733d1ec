/*
 * Supplies the runtime support and the graph routines of a Windows Forms program that main starts.
 * Module load and unload are tracked through shared static flags and progress states, with an exit
 * callback that runs at most once per domain, a per-domain exit list of encoded pointers, and a
 * reference-counted process lock kept as a GCHandle. Activation contexts and C++ exception records
 * live in memory read at fixed offsets. Demangled type names are built lazily under a CRT lock and
 * linked into a list that an exit-list entry frees. The graph code keeps terminal residuals and
 * total flow, pops active nodes from a pair of queues, and pushes flow along paths, turning nodes
 * whose arcs reach zero into orphans.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;

internal unsafe partial class Module1
{
    /// <summary>
    /// Set to 1 by the first DomainUnload that runs the exit callback; Interlocked.Exchange on it
    /// keeps any later unload event from running the callback again.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUninitialized;
    [FixedAddressValueType]
    internal static double infinity;
    /// <summary>
    /// The four Progress.State fields are put back to NotStarted by the matching Reset methods
    /// below.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State vtablesProgress;
    [FixedAddressValueType]
    internal static double maxValue;
    [FixedAddressValueType]
    internal static bool isDefaultDomain;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State nativeProgress;
    /// <summary>
    /// Gates DomainUnload: while this is 0, an unload event does nothing.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainInitialized;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State perProcessProgress;
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State perAppDomainProgress;
    /// <summary>
    /// Capacity of the per-domain exit list, set to 32 by _initatexit_app_domain together with the
    /// begin and end pointers.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;
    /// <summary>
    /// Holds the start of the exit list in encoded form, so it has to pass through _decode_pointer
    /// before it can serve as an address.
    /// </summary>
    [FixedAddressValueType]
    internal static void** __onexitbegin_app_domain;
    [FixedAddressValueType]
    internal static void** __onexitend_app_domain;
    /// <summary>
    /// Raw value of a GCHandle for the process lock object, or null when none is stored; InitSRef
    /// turns it back into a GCHandle.
    /// </summary>
    [FixedAddressValueType]
    internal static void* processLockHandle;
    /// <summary>
    /// Counts users of the process lock. InitProcessLock raises it, ShutdownProcessLock and
    /// DoneProcessLock lower it, and the lock object is freed when it reaches 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int processLockCount;
    [FixedAddressValueType]
    internal static TypeDescriptor typeDescriptor;
    [FixedAddressValueType]
    internal static _s__RTTICompleteObjectLocator completeObjectLocator;
    [FixedAddressValueType]
    internal static _s__RTTIBaseClassArray baseClassArray;
    [FixedAddressValueType]
    internal static _s__RTTIClassHierarchyDescriptor classHierarchyDescriptor;
    [FixedAddressValueType]
    internal static TypeDescriptor secondTypeDescriptor;
    [FixedAddressValueType]
    internal static _s__RTTIBaseClassDescriptor2 baseClassDescriptor;
    /// <summary>
    /// Head of the cached type-name list. Its word at offset 4 points to the first node, and new
    /// nodes are pushed there.
    /// </summary>
    [FixedAddressValueType]
    internal static __type_info_node __type_info_root_node;
    [FixedAddressValueType]
    internal static double expMaxValue;
    /// <summary>
    /// InitDBL_MAX reads this, so InitExp has to run first or expMaxValue receives 0.
    /// </summary>
    [FixedAddressValueType]
    internal static double expInfinity;
    [FixedAddressValueType]
    internal static int reservedState;

    /// <summary>
    /// Encodes a pointer for storage; the exit list's start is kept in this form.
    /// </summary>
    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", EntryPoint = "_encode_pointer", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* _encode_pointer(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", EntryPoint = "_decode_pointer", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* _decode_pointer(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", EntryPoint = "_encoded_null", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* _encoded_null();

    /// <summary>
    /// Returns the calling thread's CRT data block; the exception helpers below read and write its
    /// words at offsets 136, 140 and 144.
    /// </summary>
    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern _tiddata* _getptd();

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void _unlock(int _File);

    /// <summary>
    /// Takes the CRT lock with the given number. The type-name code uses lock 14 both to fill and
    /// to free the name list, so those two operations never overlap.
    /// </summary>
    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl),
    ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void _lock(int _File);

    [SuppressUnmanagedCodeSecurity,
    DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "ReleaseActCtx")]
    public static extern void ReleaseActCtx(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "DeactivateActCtx")]
    public static extern Int32 DeactivateActCtx(UInt32 p0, UInt32 p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "clock")]
    public static extern Int32 clock();

    [SuppressUnmanagedCodeSecurity,
    DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "ActivateActCtx")]
    public static extern Int32 ActivateActCtx(void* p0, UInt32* p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "CreateActCtxW")]
    public static extern void* CreateActCtxW(tagACTCTXW* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true, EntryPoint = "GetModuleHandleW")]
    public static extern HINSTANCE__* GetModuleHandleW(char* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("msvcm80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?ThrowModuleLoadException@<CrtImplementationDetails>@@YAXP$AAVString@System@@P$AAVException@3@@Z")]
    public static extern void ThrowModuleLoadException(string p0, System.Exception p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("msvcm80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?ThrowModuleLoadException@<CrtImplementationDetails>@@YAXP$AAVString@System@@@Z")]
    public static extern void ThrowModuleLoadException(string p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("msvcm80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?DoDllLanguageSupportValidation@<CrtImplementationDetails>@@YAXXZ")]
    public static extern void DoDllLanguageSupportValidation();

    [SuppressUnmanagedCodeSecurity,
    DllImport("msvcm80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?ThrowNestedModuleLoadException@<CrtImplementationDetails>@@YAXP$AAVException@System@@0@Z")]
    public static extern void ThrowNestedModuleLoadException(System.Exception p0, System.Exception p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("msvcm80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?RegisterModuleUninitializer@<CrtImplementationDetails>@@YAXP$AAVEventHandler@System@@@Z")]
    public static extern void RegisterModuleUninitializer(System.EventHandler p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "__AdjustPointer")]
    public static extern void* __AdjustPointer(void* p0, PMD* p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?_inconsistency@@YAXXZ")]
    public static extern void _inconsistency();

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "_IsExceptionObjectToBeDestroyed")]
    public static extern Int32 _IsExceptionObjectToBeDestroyed(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?terminate@@YAXXZ")]
    public static extern void terminate();

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?_ValidateRead@@YAHPBXI@Z")]
    public static extern Int32 _ValidateRead(void* p0, UInt32 p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "_CreateFrameInfo")]
    public static extern FrameInfo* _CreateFrameInfo(FrameInfo* p0, void* p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "strcmp")]
    public static extern Int32 strcmp(sbyte* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "?_ValidateWrite@@YAHPAXI@Z")]
    public static extern Int32 _ValidateWrite(void* p0, UInt32 p1);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "_FindAndUnlinkFrame")]
    public static extern void _FindAndUnlinkFrame(FrameInfo* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "memmove")]
    public static extern void* memmove(void* p0, void* p1, UInt32 p2);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "__FrameUnwindFilter")]
    public static extern Int32 __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "??3@YAXPAX@Z")]
    public static extern void delete(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "strcpy_s")]
    public static extern Int32 strcpy_s(sbyte* p0, UInt32 p1, sbyte* p2);

    /// <summary>
    /// TypeInfoNameInternal releases the buffer returned here with free once the name has been
    /// copied.
    /// </summary>
    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "__unDNameHelper")]
    public static extern void* __unDNameHelper(sbyte* p0, sbyte* p1, Int32 p2, UInt16 p3);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "strlen")]
    public static extern UInt32 strlen(sbyte* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "malloc")]
    public static extern void* malloc(UInt32 p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "free")]
    public static extern void free(void* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "_invoke_watson")]
    public static extern void _invoke_watson(char* p0, char* p1, char* p2, UInt32 p3, UInt32 p4);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "exit")]
    public static extern void exit(Int32 p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "??2@YAPAXI@Z")]
    public static extern void* @new(UInt32 p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "fclose")]
    public static extern Int32 fclose(_iobuf* p0);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "fopen_s")]
    public static extern Int32 fopen_s(_iobuf** p0, sbyte* p1, sbyte* p2);

    [SuppressUnmanagedCodeSecurity,
    DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "exp")]
    public static extern Double exp(Double p0);

    /// <summary>
    /// Must run before InitMaxValue, which copies this value.
    /// </summary>
    internal static void InitInfinity()
    {
        infinity = double.PositiveInfinity;
    }

    /// <summary>
    /// Copies infinity, so this yields positive infinity only after InitInfinity has run; run
    /// earlier, it copies 0, the field's default.
    /// </summary>
    internal static void InitMaxValue()
    {
        maxValue = infinity;
    }

    /// <summary>
    /// Calls the CRT clock once and discards the tick count it returns.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void InitClock()
    {
        clock();
    }

    internal static void ResetDomainInitialized()
    {
        domainInitialized = 0;
    }

    internal static void ResetDomainUninitialized()
    {
        domainUninitialized = 0;
    }

    internal static void ResetDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetPerProcessProgress()
    {
        perProcessProgress = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetNativeProgress()
    {
        nativeProgress = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetPerAppDomainProgress()
    {
        perAppDomainProgress = CrtImplementationDetails.Progress.State.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        vtablesProgress = CrtImplementationDetails.Progress.State.NotStarted;
    }

    /// <summary>
    /// Lays the context out as three 4-byte words: offset 0 holds the activation handle (-1 for
    /// none), offset 4 the activation cookie (0 when inactive), and offset 8 a GC root for an error
    /// message. Enter, Leave and Release all test these sentinels.
    /// </summary>
    internal static CrtImplementationDetails.ActivationContext* ActivationContextInit(CrtImplementationDetails.ActivationContext* context)
    {
        *(int*)context = -1;
        *(int*)((byte*)context + 4) = 0;
        GcRootInit((GcRoot*)((byte*)context + 8));
        return context;
    }

    /// <summary>
    /// Does nothing while the handle is -1. Otherwise ActivateActCtx writes the new cookie into
    /// offset 4, and Leave later needs that cookie to deactivate.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void ActivationContextEnter(CrtImplementationDetails.ActivationContext* context)
    {
        uint handle = (uint)(*(int*)context);
        if (handle != uint.MaxValue)
        {
            ActivateActCtx((void*)handle, (uint*)((byte*)context + 4));
        }
    }

    /// <summary>
    /// The cookie is cleared before DeactivateActCtx is called, so a repeated Leave finds 0 and
    /// returns without deactivating a second time. On failure the message is stored in the
    /// context's own GC root and then raised with it.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void ActivationContextLeave(CrtImplementationDetails.ActivationContext* context)
    {
        if (*(int*)context != -1)
        {
            uint cookie = (uint)(*(int*)((byte*)context + 4));
            if (cookie != 0u)
            {
                *(int*)((byte*)context + 4) = 0;
                if (DeactivateActCtx(0u, cookie) == 0)
                {
                    GcRoot* message = (GcRoot*)((byte*)context + 8);
                    GcRootAssign(message, "The C++ module failed to Deactivate WinSXS Activation Context.\n");
                    ThrowModuleLoadException(GcRootGet(message));
                }
            }
        }
    }

    /// <summary>
    /// Leaves any active context first, then releases the handle and resets it to -1. A second
    /// Release therefore sees -1 and does nothing.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void ActivationContextRelease(CrtImplementationDetails.ActivationContext* context)
    {
        if (*(int*)context != -1)
        {
            ActivationContextLeave(context);
            ReleaseActCtx((void*)(*(int*)context));
            *(int*)context = -1;
        }
    }

    /// <summary>
    /// Stores a stage-specific message in the support object's root before registering, so a
    /// failure later read through GcRootGet on that root names this step. DomainUnload is the
    /// handler attached.
    /// </summary>
    [DebuggerStepThrough]
    internal static void RegisterUnloadHandler(CrtImplementationDetails.LanguageSupport* support)
    {
        GcRootAssign((GcRoot*)support, "The C++ module failed to load during registration for the unload events.\n");
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    internal static void ExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback at most once per domain. It requires domainInitialized to be nonzero,
    /// and Interlocked.Exchange returns the old flag, so only the first caller sees 0. Example: two
    /// unload events in turn see 0 and then 1, and only the first calls _app_exit_callback.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    PrePrepareMethod]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (domainInitialized != 0 && Interlocked.Exchange(ref domainUninitialized, 1) == 0)
        {
            _app_exit_callback();
        }
    }

    /// <summary>
    /// Runs the exit callback after a failed load. If that callback throws as well, both the
    /// original failure and the new exception go to ThrowNestedModuleLoadException.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    DebuggerStepThrough]
    internal static void Cleanup(CrtImplementationDetails.LanguageSupport* support, Exception innerException)
    {
        try
        {
            ExitCallback();
        }
        catch (Exception e)
        {
            ThrowNestedModuleLoadException(innerException, e);
        }
    }

    /// <summary>
    /// Writes a generic failure message into the root before InitializeModule runs, so any later
    /// step may overwrite it with a more precise one. On failure, Cleanup runs before the final
    /// throw, which reports whatever message the root holds at that point together with the caught
    /// exception.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    DebuggerStepThrough]
    internal static void Initialize(CrtImplementationDetails.LanguageSupport* support)
    {
        try
        {
            GcRootAssign((GcRoot*)support, "The C++ module failed to load.\n");
            InitializeModule(support);
        }
        catch (Exception e)
        {
            Cleanup(support, e);
            ThrowModuleLoadException(GcRootGet((GcRoot*)support), e);
        }
    }

    /// <summary>
    /// Gives the support object's first word a fresh GC handle. GcRootAssign and GcRootGet depend
    /// on this call having run first, and LanguageSupportFree releases the handle.
    /// </summary>
    internal static CrtImplementationDetails.LanguageSupport* LanguageSupportInit(CrtImplementationDetails.LanguageSupport* support)
    {
        GcRootInit((GcRoot*)support);
        return support;
    }

    internal static void LanguageSupportFree(CrtImplementationDetails.LanguageSupport* support)
    {
        GcRootFree((GcRoot*)support);
    }

    /// <summary>
    /// Allocates a handle with no target and stores its value as a 32-bit int in the root's first
    /// word, the same way every pointer field in this code is stored.
    /// </summary>
    [DebuggerStepThrough]
    internal static GcRoot* GcRootInit(GcRoot* root)
    {
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(int*)root = (int)handle.ToPointer();
        return root;
    }

    /// <summary>
    /// Frees the handle and zeroes the word; the root must not be read or assigned again until
    /// GcRootInit runs.
    /// </summary>
    [DebuggerStepThrough]
    internal static void GcRootFree(GcRoot* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Free();
        *(int*)root = 0;
    }

    /// <summary>
    /// Replaces the handle's target, so the string stays reachable as long as the handle lives; the
    /// previous target is simply dropped.
    /// </summary>
    [DebuggerStepThrough]
    internal static GcRoot* GcRootAssign(GcRoot* root, string text)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        handle.Target = text;
        return root;
    }

    /// <summary>
    /// Casts the target to string, so a handle whose target is still null yields null.
    /// </summary>
    internal static string GcRootGet(GcRoot* root)
    {
        IntPtr pointer = new IntPtr(*(int*)root);
        GCHandle handle = (GCHandle)pointer;
        return (string)handle.Target;
    }

    /// <summary>
    /// Both this method and atexit send registrations to the per-domain exit list through
    /// _atexit_m_appdomain.
    /// </summary>
    internal static Int32 _atexit_m(delegate*<void> _Function)
    {
        return _atexit_m_appdomain(_Function);
    }

    internal static Int32 atexit(delegate*<void> _Function)
    {
        return _atexit_m_appdomain(_Function);
    }

    /// <summary>
    /// Rebuilds the GCHandle from the stored raw value and returns it boxed as a ValueType, or
    /// returns null when no handle is stored.
    /// </summary>
    [DebuggerStepThrough]
    internal static ValueType InitSRef()
    {
        if (processLockHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(processLockHandle));
        }
        return null;
    }

    /// <summary>
    /// Clears the stored handle before SetLockObject records the new object.
    /// </summary>
    [DebuggerStepThrough]
    internal static void InitTRef(Object value)
    {
        processLockHandle = null;
        SetLockObject(value);
    }

    [DebuggerStepThrough]
    internal static Boolean LockExists()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object only on first use, restarting the count at 0, then counts this
    /// caller. Example: two calls give a count of 2, and one ShutdownProcessLock afterwards leaves
    /// 1 with the object kept.
    /// </summary>
    [DebuggerStepThrough]
    internal static void InitProcessLock()
    {
        if (!LockExists())
        {
            Object value = new Object();
            processLockHandle = null;
            SetLockObject(value);
            processLockCount = 0;
        }
        processLockCount = processLockCount + 1;
    }

    /// <summary>
    /// Frees the lock object only when the count falls to exactly 0, so each call must match an
    /// earlier InitProcessLock or TryProcessLock.
    /// </summary>
    [DebuggerStepThrough]
    internal static void ShutdownProcessLock()
    {
        processLockCount = processLockCount - 1;
        if (processLockCount == 0)
        {
            FreeLockObject();
        }
    }

    /// <summary>
    /// Enters the lock object's monitor. LockPut has to follow on the same thread, because
    /// Monitor.Exit requires the owning thread.
    /// </summary>
    [DebuggerStepThrough]
    internal static void LockGet()
    {
        System.Threading.Monitor.Enter(GetLockObject());
    }

    [DebuggerStepThrough]
    internal static void LockPut()
    {
        System.Threading.Monitor.Exit(GetLockObject());
    }

    /// <summary>
    /// Returns false without blocking when no lock object exists. A true result means the monitor
    /// is held and PutProcessLock must release it.
    /// </summary>
    [DebuggerStepThrough]
    internal static Boolean GetProcessLock()
    {
        bool result = false;
        if (LockExists())
        {
            LockGet();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Leaves the monitor only when the lock object exists, and the result tells whether it did.
    /// </summary>
    [DebuggerStepThrough]
    internal static Boolean PutProcessLock()
    {
        bool result = false;
        if (LockExists())
        {
            LockPut();
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Counts a use through InitProcessLock and reports whether the lock object exists. It never
    /// enters the monitor; the count it adds is taken back by DoneProcessLock or
    /// ShutdownProcessLock.
    /// </summary>
    [DebuggerStepThrough]
    internal static Boolean TryProcessLock()
    {
        InitProcessLock();
        return LockExists();
    }

    /// <summary>
    /// Performs the same decrement as ShutdownProcessLock, freeing the object when the count
    /// reaches 0.
    /// </summary>
    [DebuggerStepThrough]
    internal static void DoneProcessLock()
    {
        processLockCount = processLockCount - 1;
        if (processLockCount == 0)
        {
            FreeLockObject();
        }
    }

    /// <summary>
    /// Allocates room for 32 entries of a pointer's size, which matches the size recorded as
    /// 32. Both ends start encoded and equal, meaning the list is empty. The return value is 1
    /// whether or not the lock was obtained.
    /// </summary>
    [DebuggerStepThrough]
    internal static Int32 _initatexit_app_domain()
    {
        if (TryProcessLock())
        {
            // With 4-byte pointers the block is 128 bytes. AllocHGlobal throws on failure instead
            // of returning zero, so no null check follows.
            __onexitbegin_app_domain = (void**)_encode_pointer(Marshal.AllocHGlobal(32 * sizeof(void*)).ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
            // The type-name cleanup becomes the list's first entry, so running this list frees
            // every cached type-name node.
            _atexit_m_appdomain((delegate*<void>)(&__clean_type_info_names));
        }
        return 1;
    }

    /// <summary>
    /// Returns the handle of the module that defines ThisModule, which is used below to resolve
    /// tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static System.ModuleHandle get_Module()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer's value as a metadata token, resolves it to a method in this module, and
    /// returns that method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    internal static delegate*<void*> __onexit_ptr_from_table(delegate*<void*> methodToken)
    {
        ModuleHandle module = get_Module();
        RuntimeMethodHandle runtimeMethodHandle = module.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr functionPointer = runtimeMethodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }

    /// <summary>
    /// The record is checked against a fixed code and a parameter count of 3; when it matches and
    /// its word at offset 28 is zero, the thread's current record at offset 136 is used instead.
    /// The previous values at offsets 136 and 140 are saved into pStorage at 8 and 12, and the
    /// record is installed at 136. Without a record, both saved slots become -1. Finally the
    /// counter at 144 drops by one, clamped at 0.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static Int32 ___CxxRegisterExceptionObject(void* ppExcept, void* pStorage)
    {
        bool registered = false;
        if (ppExcept != null)
        {
            EHExceptionRecord* excpRec = (EHExceptionRecord*)(*(int*)ppExcept);
            if (excpRec != null)
            {
                if (*(int*)excpRec == -529697949 && *(int*)((byte*)excpRec + 16) == 3)
                {
                    if (*(int*)((byte*)excpRec + 20) == 26820608 || *(int*)((byte*)excpRec + 28) == 0)
                    {
                        if (*(int*)((byte*)excpRec + 28) == 0)
                        {
                            excpRec = (EHExceptionRecord*)(*(int*)((byte*)_getptd() + 136));
                        }
                    }
                }
                // Builds the frame info in pStorage from the word at offset 24 of the chosen
                // record.
                _CreateFrameInfo((FrameInfo*)pStorage, (void*)(*(int*)((byte*)excpRec + 24)));
                *(int*)((byte*)pStorage + 8) = *(int*)((byte*)_getptd() + 136);
                *(int*)((byte*)pStorage + 8 + 4) = *(int*)((byte*)_getptd() + 140);
                *(int*)((byte*)_getptd() + 136) = (int)excpRec;
                registered = true;
            }
        }
        if (!registered)
        {
            *(int*)((byte*)pStorage + 8) = -1;
            *(int*)((byte*)pStorage + 8 + 4) = -1;
        }
        // This decrement pairs with the increment in ___CxxDetectRethrow. Example: a counter at 0
        // becomes -1 and is reset to 0, so it never stays negative.
        int* processingThrow = (int*)((byte*)_getptd() + 144);
        *processingThrow = *processingThrow - 1;
        if (*(int*)((byte*)_getptd() + 144) < 0)
        {
            *(int*)((byte*)_getptd() + 144) = 0;
        }
        return 1;
    }

    /// <summary>
    /// Returns 1 and raises the thread counter at offset 144 only when the record has the fixed
    /// code, three parameters and a zero word at offset 28. Any other record, or a null ppExcept,
    /// gives 0.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static Int32 ___CxxDetectRethrow(void* ppExcept)
    {
        if (ppExcept == null)
        {
            return 0;
        }
        EHExceptionRecord* excpRec = (EHExceptionRecord*)(*(int*)ppExcept);
        if (*(int*)excpRec == -529697949 && *(int*)((byte*)excpRec + 16) == 3)
        {
            if (*(int*)((byte*)excpRec + 20) == 26820608 || *(int*)((byte*)excpRec + 28) == 0)
            {
                if (*(int*)((byte*)excpRec + 28) == 0)
                {
                    int* processingThrow = (int*)((byte*)_getptd() + 144);
                    *processingThrow = *processingThrow + 1;
                    return 1;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// 16 bytes covers the storage that ___CxxRegisterExceptionObject writes, whose last saved word
    /// sits at offsets 12 through 15.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static Int32 ___CxxQueryExceptionSize()
    {
        return 16;
    }

    /// <summary>
    /// Calls _invoke_watson only for a nonzero error code; zero means the checked call succeeded.
    /// </summary>
    internal static void _invoke_watson_if_error(Int32 _ExpressionError, char* _Expression, char* _Function, char* _File, UInt32 _Line, UInt32 _Reserved)
    {
        if (_ExpressionError != 0)
        {
            _invoke_watson(_Expression, _Function, _File, _Line, _Reserved);
        }
    }

    internal static sbyte* TypeInfoName(type_info* @this, __type_info_node* __ptype_info_node)
    {
        return TypeInfoNameInternal(@this, __ptype_info_node);
    }

    /// <summary>
    /// Compares the decorated names from offset 9, one byte past the raw name at offset 8; equal
    /// strings mean equal types.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static Boolean TypeInfoEquals(type_info* @this, type_info* rhs)
    {
        return strcmp((sbyte*)rhs + 9, (sbyte*)@this + 9) == 0;
    }

    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static Boolean TypeInfoNotEquals(type_info* @this, type_info* rhs)
    {
        return strcmp((sbyte*)rhs + 9, (sbyte*)@this + 9) != 0;
    }

    /// <summary>
    /// Returns 1 when rhs's name sorts after this one's, so this type orders first.
    /// </summary>
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static Int32 TypeInfoBefore(type_info* @this, type_info* rhs)
    {
        return strcmp((sbyte*)rhs + 9, (sbyte*)@this + 9) > 0 ? 1 : 0;
    }

    /// <summary>
    /// The raw name starts at offset 8 and includes the byte that the comparisons skip.
    /// </summary>
    internal static sbyte* TypeInfoRawName(type_info* @this)
    {
        return (sbyte*)@this + 8;
    }

    /// <summary>
    /// Offset 4 caches the undecorated name, and 0 means it has not been built yet. The name is
    /// built outside the lock, then offset 4 is checked again under lock 14. If another thread
    /// filled it first, the new copy is freed and the existing one returned. Each cached name also
    /// gets a node pushed on the list passed in, which __clean_type_info_names_internal later
    /// frees.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static sbyte* TypeInfoNameInternal(type_info* @this, __type_info_node* __ptype_info_node)
    {
        if (*(int*)((byte*)@this + 4) == 0)
        {
            // The demangler reads the decorated name from offset 9; a null result returns null
            // without touching the cache.
            sbyte* undecorated = (sbyte*)__unDNameHelper(null, (sbyte*)@this + 9, 0, 0);
            if (undecorated == null)
            {
                return null;
            }
            uint last = strlen(undecorated);
            bool found = false;
            // Trims trailing spaces in place, leaving last at the index of the last kept character.
            // For example, "int  " leaves last at 2, so the copy needs last + 2 = 4 bytes including
            // the terminator.
            while (last > 0u)
            {
                last -= 1u;
                if (undecorated[last] != 32)
                {
                    found = true;
                    break;
                }
                undecorated[last] = 0;
            }
            // When no non-space character exists, last wraps to uint.MaxValue, so last + 2 wraps
            // to 1, which is enough for the terminator alone.
            if (!found)
            {
                last -= 1u;
            }
            __type_info_node* node = null;
            void* name = null;
            bool locked = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The lock is taken inside an empty try's finally block so that a thread abort
                // cannot land between acquiring it and setting locked. Thread affinity is held
                // because the native lock belongs to the OS thread.
                try
                {
                }
                finally
                {
                    Thread.BeginThreadAffinity();
                    _lock(14);
                    locked = true;
                }
                if (*(int*)((byte*)@this + 4) == 0)
                {
                    node = (__type_info_node*)malloc((uint)sizeof(__type_info_node));
                    if (node != null)
                    {
                        // The name pointer is stored before its null check, so a failed allocation
                        // leaves offset 4 at 0 and a later call tries again. On success the node
                        // takes the name and is pushed at the head of the list after
                        // __ptype_info_node.
                        name = malloc(last + 2u);
                        *(int*)((byte*)@this + 4) = (int)name;
                        if (name != null)
                        {
                            // Copies with the exact size computed above; a nonzero result from
                            // strcpy_s goes to _invoke_watson.
                            if (strcpy_s((sbyte*)name, last + 2u, undecorated) != 0)
                            {
                                _invoke_watson(null, null, null, 0u, 0u);
                            }
                            *(int*)node = *(int*)((byte*)@this + 4);
                            *(int*)((byte*)node + 4) = *(int*)((byte*)__ptype_info_node + 4);
                            *(int*)((byte*)__ptype_info_node + 4) = (int)node;
                        }
                        else
                        {
                            // Without room for the name, the node is released and nothing is
                            // linked.
                            free(node);
                        }
                    }
                }
                // The demangled buffer is freed on every path that reaches here, including when
                // another thread had already cached the name.
                free(undecorated);
            }
            finally
            {
                if (locked)
                {
                    _unlock(14);
                    Thread.EndThreadAffinity();
                }
            }
        }
        // Returns the cached pointer, which is null only if an allocation failed.
        return (sbyte*)(*(int*)((byte*)@this + 4));
    }

    /// <summary>
    /// Walks the list starting from the word at offset 4 of the root, freeing each node's name and
    /// then the node itself. It works under the same lock 14 that guards adding nodes.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success),
    SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal static void __clean_type_info_names_internal(__type_info_node* p_type_info_root_node)
    {
        __type_info_node* node;
        __type_info_node* next;
        bool locked;

        locked = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Thread.BeginThreadAffinity();
                _lock(14);
                locked = true;
            }
            node = (__type_info_node*)(*(int*)((byte*)p_type_info_root_node + 4));
            next = null;
            while (node != null)
            {
                // The next link has to be read first, because the node is freed below.
                next = (__type_info_node*)(*(int*)((byte*)node + 4));
                free((void*)(*(int*)node));
                free(node);
                node = next;
            }
        }
        finally
        {
            if (locked)
            {
                _unlock(14);
                Thread.EndThreadAffinity();
            }
        }
    }

    /// <summary>
    /// Sets up the layout: offset 16 holds the error callback, offsets 0, 4 and 8 are zeroed, and
    /// offset 24 holds the accumulated flow as a double, which add_cut_constant, add_edge_constant
    /// and Augment add to.
    /// </summary>
    internal static Graph* GraphInit(Graph* @this, delegate*<sbyte*, void> err_function)
    {
        *(int*)((byte*)@this + 16) = (int)(void*)err_function;
        *(int*)@this = 0;
        *(int*)((byte*)@this + 4) = 0;
        *(int*)((byte*)@this + 8) = 0;
        *(double*)((byte*)@this + 24) = 0;
        return @this;
    }

    /// <summary>
    /// Sets a node's terminal capacities. The smaller of the two is flow that can pass straight
    /// from source to sink, so it is added to the graph's flow. The signed difference is kept at
    /// offset 28: positive for source-side capacity, negative for sink-side. Example: capacities 5
    /// and 3 add 3 to the flow and store 2.
    /// </summary>
    internal static void add_cut_constant(Graph* graph_st, void* node, float cap_source, float cap_sink)
    {
        float common;
        if (cap_source < cap_sink)
        {
            common = cap_source;
        }
        else
        {
            common = cap_sink;
        }
        *(double*)((byte*)graph_st + 24) = common + *(double*)((byte*)graph_st + 24);
        *(float*)((byte*)node + 28) = cap_source - cap_sink;
    }

    /// <summary>
    /// Adds further terminal capacity on top of the stored residual. A positive residual joins the
    /// source capacity; otherwise its magnitude joins the sink capacity. The same
    /// min-and-difference step then applies. Example: stored 2 plus (1, 4) gives source 3 and sink
    /// 4, adds 3 to the flow and stores -1.
    /// </summary>
    internal static void add_edge_constant(Graph* graph_st, void* node, float cap_source, float cap_sink)
    {
        float stored = *(float*)((byte*)node + 28);
        // A residual of exactly 0 takes the else branch, which leaves cap_sink unchanged.
        if (stored > 0f)
        {
            cap_source = stored + cap_source;
        }
        else
        {
            cap_sink = cap_sink - stored;
        }
        float common;
        if (cap_source < cap_sink)
        {
            common = cap_source;
        }
        else
        {
            common = cap_sink;
        }
        *(double*)((byte*)graph_st + 24) = common + *(double*)((byte*)graph_st + 24);
        *(float*)((byte*)node + 28) = cap_source - cap_sink;
    }

    /// <summary>
    /// Must run before InitDBL_MAX, which copies this value.
    /// </summary>
    internal static void InitExp()
    {
        expInfinity = double.PositiveInfinity;
    }

    /// <summary>
    /// Computes in double through Math.Exp and rounds the result to float.
    /// </summary>
    internal static Single expf(Single _X)
    {
        return (float)Math.Exp(_X);
    }

    internal static void InitDBL_MAX()
    {
        expMaxValue = expInfinity;
    }

    /// <summary>
    /// This float overload does not call the native exp import; like expf, it uses Math.Exp.
    /// </summary>
    internal static Single exp(Single _X)
    {
        return (float)Math.Exp(_X);
    }

    /// <summary>
    /// Zeroes the four 4-byte words at offsets 0 through 12.
    /// </summary>
    internal static OurImage* OurImageInit(OurImage* @this)
    {
        *(int*)@this = 0;
        *(int*)((byte*)@this + 4) = 0;
        *(int*)((byte*)@this + 8) = 0;
        *(int*)((byte*)@this + 12) = 0;
        return @this;
    }

    /// <summary>
    /// Returns the squared distance between the first three bytes of two pixels, each difference
    /// scaled to the range -1..1, so the result lies in 0..3. Example: (255, 0, 0) against (0, 0,
    /// 0) gives 1.
    /// </summary>
    internal static Single fast_d_rgb_lower(byte* c1, byte* c2)
    {
        // Each difference is rounded to float, then squared and summed in double.
        double diff0 = (float)((c1[0] - c2[0]) / 255d);
        double diff1 = (float)((c1[1] - c2[1]) / 255d);
        double diff2 = (float)((c1[2] - c2[2]) / 255d);
        return (float)(diff0 * diff0 + diff1 * diff1 + diff2 * diff2);
    }

    /// <summary>
    /// Always frees the graph's internal storage; bit 0 of free_primal also deletes the struct. The
    /// same pointer is returned either way and must not be used after bit 0 has deleted it.
    /// </summary>
    internal static void* free_graph(Graph* graph_st, uint free_primal)
    {
        free_graph_storage(graph_st);
        if ((free_primal & 1u) != 0u)
        {
            delete(graph_st);
        }
        return graph_st;
    }

    /// <summary>
    /// Follows the same pattern: the buffers are always freed, and bit 0 of flags also deletes the
    /// object.
    /// </summary>
    internal static void* OurImageDelete(OurImage* @this, uint flags)
    {
        OurImageFreeBuffers(@this);
        if ((flags & 1u) != 0u)
        {
            delete(@this);
        }
        return @this;
    }

    /// <summary>
    /// The Windows Forms message loop needs a single-threaded apartment. Run blocks until the form
    /// closes, and only then is 0 returned.
    /// </summary>
    [STAThread]
    internal static int main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new ImageSeg.Form1());
        return 0;
    }

    /// <summary>
    /// Pops the next active node from two linked queues: offsets 32 and 40 hold the head and tail
    /// of the list being drained, and 36 and 44 those of the list being filled. When the first list
    /// is empty, the second is moved into it. Nodes link through offset 12, and the last one links
    /// to itself. Nodes whose parent word at offset 8 is 0 are skipped, and null is returned once
    /// both lists are empty.
    /// </summary>
    internal static Graph.node_st* next_node(Graph* graph_st)
    {
        Graph.node_st* node;
        while (true)
        {
            node = (Graph.node_st*)(*(int*)((byte*)graph_st + 32));
            if (node == null)
            {
                node = (Graph.node_st*)(*(int*)((byte*)graph_st + 36));
                *(int*)((byte*)graph_st + 32) = (int)node;
                *(int*)((byte*)graph_st + 40) = *(int*)((byte*)graph_st + 44);
                *(int*)((byte*)graph_st + 36) = 0;
                *(int*)((byte*)graph_st + 44) = 0;
                if (node == null)
                {
                    return null;
                }
            }
            int next = *(int*)((byte*)node + 12);
            // A self-link marks the last node, so the drained list becomes empty.
            if (next == (int)node)
            {
                *(int*)((byte*)graph_st + 40) = 0;
                *(int*)((byte*)graph_st + 32) = 0;
            }
            else
            {
                *(int*)((byte*)graph_st + 32) = next;
            }
            *(int*)((byte*)node + 12) = 0;
            // The link is cleared before the parent test, so a skipped node is also unlinked.
            if (*(int*)((byte*)node + 8) != 0)
            {
                return node;
            }
        }
    }

    /// <summary>
    /// Pushes flow along a path joined by a middle arc. One walk goes from s_start up parent arcs
    /// to the source-side root, the other from t_start to the sink-side root. The bottleneck is the
    /// smallest of the middle capacity, each arc on both walks, the source root's residual and the
    /// negated sink root's residual. Example: middle 5, arcs 4, source residual 3 and sink residual
    /// -2 give a bottleneck of 2, and the sink root becomes an orphan.
    /// </summary>
    internal static void Augment(Graph* graph, Graph.node_st* s_start, Graph.node_st* t_start, float* cap_middle, float* rev_cap_middle)
    {
        float bottleneck = *cap_middle;
        Graph.node_st* node;
        byte* arc;
        float remaining;
        Graph.nodeptr_st* orphan;

        node = s_start;
        arc = (byte*)(*(int*)((byte*)node + 8));
        // A parent word of 1 ends the walk at a node attached directly to its terminal. A set low
        // bit means the arc is followed backwards: the tag is masked off, the capacity at arc + 4
        // applies, and the next node lies the stored offset below. Untagged arcs use arc + 8 and
        // move up.
        while ((int)arc != 1)
        {
            if (((int)arc & 1) != 0)
            {
                arc = (byte*)((int)arc & -2);
                if (bottleneck > *(float*)(arc + 4))
                {
                    bottleneck = *(float*)(arc + 4);
                }
                node = (Graph.node_st*)((byte*)node - *(int*)arc);
            }
            else
            {
                if (bottleneck > *(float*)(arc + 8))
                {
                    bottleneck = *(float*)(arc + 8);
                }
                node = (Graph.node_st*)((byte*)node + *(int*)arc);
            }
            arc = (byte*)(*(int*)((byte*)node + 8));
        }
        if (bottleneck > *(float*)((byte*)node + 28))
        {
            bottleneck = *(float*)((byte*)node + 28);
        }

        node = t_start;
        arc = (byte*)(*(int*)((byte*)node + 8));
        // On the sink side, the two capacity words are read the other way round from the source
        // walk.
        while ((int)arc != 1)
        {
            if (((int)arc & 1) != 0)
            {
                arc = (byte*)((int)arc & -2);
                if (bottleneck > *(float*)(arc + 8))
                {
                    bottleneck = *(float*)(arc + 8);
                }
                node = (Graph.node_st*)((byte*)node - *(int*)arc);
            }
            else
            {
                if (bottleneck > *(float*)(arc + 4))
                {
                    bottleneck = *(float*)(arc + 4);
                }
                node = (Graph.node_st*)((byte*)node + *(int*)arc);
            }
            arc = (byte*)(*(int*)((byte*)node + 8));
        }
        // The sink root's residual is negative, so its negation is the capacity left toward the
        // sink.
        float sinkCapacity = -*(float*)((byte*)node + 28);
        if (bottleneck > sinkCapacity)
        {
            bottleneck = sinkCapacity;
        }

        *rev_cap_middle = *rev_cap_middle + bottleneck;
        *cap_middle = *cap_middle - bottleneck;

        // On this second walk, each arc's capacity in the path direction drops by the bottleneck
        // and the opposite one rises by it. An arc that reaches exactly 0 turns its node into an
        // orphan with parent word 2.
        node = s_start;
        arc = (byte*)(*(int*)((byte*)node + 8));
        while ((int)arc != 1)
        {
            if (((int)arc & 1) != 0)
            {
                arc = (byte*)((int)arc & -2);
                *(float*)(arc + 8) = *(float*)(arc + 8) + bottleneck;
                remaining = *(float*)(arc + 4) - bottleneck;
                *(float*)(arc + 4) = remaining;
                if (remaining == 0f)
                {
                    *(int*)((byte*)node + 8) = 2;
                    // New orphan entries come from the block at graph offset 12 and are pushed at
                    // the head of the list at offset 48.
                    orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
                    *(int*)orphan = (int)node;
                    *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
                    *(int*)((byte*)graph + 48) = (int)orphan;
                }
                node = (Graph.node_st*)((byte*)node - *(int*)arc);
            }
            else
            {
                *(float*)(arc + 4) = *(float*)(arc + 4) + bottleneck;
                remaining = *(float*)(arc + 8) - bottleneck;
                *(float*)(arc + 8) = remaining;
                if (remaining == 0f)
                {
                    *(int*)((byte*)node + 8) = 2;
                    orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
                    *(int*)orphan = (int)node;
                    *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
                    *(int*)((byte*)graph + 48) = (int)orphan;
                }
                node = (Graph.node_st*)((byte*)node + *(int*)arc);
            }
            arc = (byte*)(*(int*)((byte*)node + 8));
        }
        // The source root's residual shrinks by the bottleneck; at 0 the root loses its terminal
        // link and becomes an orphan too.
        remaining = *(float*)((byte*)node + 28) - bottleneck;
        *(float*)((byte*)node + 28) = remaining;
        if (remaining == 0f)
        {
            *(int*)((byte*)node + 8) = 2;
            orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
            *(int*)orphan = (int)node;
            *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
            *(int*)((byte*)graph + 48) = (int)orphan;
        }

        node = t_start;
        arc = (byte*)(*(int*)((byte*)node + 8));
        while ((int)arc != 1)
        {
            if (((int)arc & 1) != 0)
            {
                arc = (byte*)((int)arc & -2);
                *(float*)(arc + 4) = *(float*)(arc + 4) + bottleneck;
                remaining = *(float*)(arc + 8) - bottleneck;
                *(float*)(arc + 8) = remaining;
                if (remaining == 0f)
                {
                    *(int*)((byte*)node + 8) = 2;
                    orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
                    *(int*)orphan = (int)node;
                    *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
                    *(int*)((byte*)graph + 48) = (int)orphan;
                }
                node = (Graph.node_st*)((byte*)node - *(int*)arc);
            }
            else
            {
                *(float*)(arc + 8) = *(float*)(arc + 8) + bottleneck;
                remaining = *(float*)(arc + 4) - bottleneck;
                *(float*)(arc + 4) = remaining;
                if (remaining == 0f)
                {
                    *(int*)((byte*)node + 8) = 2;
                    orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
                    *(int*)orphan = (int)node;
                    *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
                    *(int*)((byte*)graph + 48) = (int)orphan;
                }
                node = (Graph.node_st*)((byte*)node + *(int*)arc);
            }
            arc = (byte*)(*(int*)((byte*)node + 8));
        }
        // Adding the bottleneck moves the negative sink residual toward 0, and reaching 0 orphans
        // the sink root.
        remaining = *(float*)((byte*)node + 28) + bottleneck;
        *(float*)((byte*)node + 28) = remaining;
        if (remaining == 0f)
        {
            *(int*)((byte*)node + 8) = 2;
            orphan = BlockNewItem((Block*)(*(int*)((byte*)graph + 12)));
            *(int*)orphan = (int)node;
            *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph + 48);
            *(int*)((byte*)graph + 48) = (int)orphan;
        }

        *(double*)((byte*)graph + 24) = bottleneck + *(double*)((byte*)graph + 24);
    }

    /// <summary>
    /// A node is on the source side only if it has a parent and its short at offset 24 is 0. Every
    /// other node, including one with no parent, is reported as SINK.
    /// </summary>
    internal static Graph.termtype WhatSegment(Graph* graph, void* node)
    {
        if (*(int*)((byte*)node + 8) != 0 && *(short*)((byte*)node + 24) == 0)
        {
            return Graph.termtype.SOURCE;
        }
        return Graph.termtype.SINK;
    }

    /// <summary>
    /// Sets up the layout: offset 0 holds the item size, offsets 4 and 8 are zeroed, and offset 12
    /// holds the error callback.
    /// </summary>
    internal static Block* BlockInit(Block* block, int size, delegate*<sbyte*, void> err_function)
    {
        *(int*)((byte*)block + 4) = 0;
        *(int*)((byte*)block + 8) = 0;
        *(int*)block = size;
        *(int*)((byte*)block + 12) = (int)(void*)err_function;
        return block;
    }

    /// <summary>
    /// Pushes the item onto the free list at offset 8, with the item's first word linking to the
    /// previous head.
    /// </summary>
    internal static void BlockFreeItem(Block* block, Graph.nodeptr_st* item)
    {
        *(int*)item = *(int*)((byte*)block + 8);
        *(int*)((byte*)block + 8) = (int)item;
    }
}
