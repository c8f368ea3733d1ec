internal unsafe partial class Module1
{
    /// <summary>
    /// Frees the image's pixel and mark buffers.
    /// </summary>
    internal static void OurImageFreeBuffers(OurImage* @this)
    {
        delete((void*)(*(int*)((byte*)@this + 8)));
        delete((void*)(*(int*)((byte*)@this + 12)));
    }
}
