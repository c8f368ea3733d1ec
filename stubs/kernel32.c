/* Stand-in for the activation-context calls of KERNEL32.dll. There are no side-by-side assemblies
 * here: it hands out a module handle, context handles and cookies, and reports success. */
static int handles;

void *GetModuleHandleW(const void *name)
{
    (void)name;
    return (void *)1;
}

void *CreateActCtxW(const void *context)
{
    (void)context;
    return (void *)(long)++handles;
}

int ActivateActCtx(void *context, unsigned *cookie)
{
    (void)context;
    *cookie = (unsigned)++handles;
    return 1;
}

int DeactivateActCtx(unsigned flags, unsigned cookie)
{
    (void)flags;
    (void)cookie;
    return 1;
}

void ReleaseActCtx(void *context)
{
    (void)context;
}
