using System.Runtime.InteropServices;

// The native types of Module1. Each is an opaque block of the native size, read and written through
// raw offsets as Module1 does; a pointer stored inside one is a 4-byte word.

namespace CrtImplementationDetails
{
    internal static class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    /// <summary>
    /// Handle at +0, cookie at +4, GC root of the failure message at +8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct ActivationContext
    {
    }

    /// <summary>
    /// GC root of the failure message at +0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    /// <summary>
    /// A class of this module, through which the module's handle is found.
    /// </summary>
    internal class ThisModule
    {
    }
}

/// <summary>
/// A GC root: a 4-byte slot that holds a GCHandle.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GcRoot
{
}

/// <summary>
/// An RTTI type descriptor.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct TypeDescriptor
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _s__RTTICompleteObjectLocator
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__RTTIClassHierarchyDescriptor
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _s__RTTIBaseClassArray
{
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct _s__RTTIBaseClassDescriptor2
{
}

/// <summary>
/// Cached undecorated name at +0, next node at +4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct __type_info_node
{
}

/// <summary>
/// Vtable at +0, cached undecorated name at +4, decorated name from +8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct type_info
{
}

/// <summary>
/// The C runtime's per-thread data; the exception words lie at +136, +140 and +144.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 148)]
internal struct _tiddata
{
}

/// <summary>
/// cbSize +0, dwFlags +4, lpSource +8, wProcessorArchitecture +12, wLangId +14,
/// lpAssemblyDirectory +16, lpResourceName +20, lpApplicationName +24, hModule +28.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct tagACTCTXW
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct PMD
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct FrameInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct _iobuf
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct EHExceptionRecord
{
}

/// <summary>
/// Storage words at +0 (node blocks), +4 (edge blocks) and +8 (arcs), the orphan pool at +12, the
/// error callback at +16, the flow at +24, the active queues at +32 to +44, the orphan list at
/// +48/+52 and the time counter at +56.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct Graph
{
    /// <summary>
    /// First out-arc +0, first in-arc +4, parent +8, next active +12, time stamp +16, distance +20,
    /// is_sink +24, terminal capacity +28.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal struct node_st
    {
    }

    /// <summary>
    /// Node at +0, next at +4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct nodeptr_st
    {
    }

    internal enum termtype
    {
        SOURCE = 0,
        SINK = 1
    }
}

/// <summary>
/// A pool of items: item size +0, first block +4, free list +8, error callback +12.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct Block
{
}

/// <summary>
/// Width +0, height +4, pixels +8 (3 bytes a pixel, rows packed), marks +12 (a byte a pixel).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct OurImage
{
}
