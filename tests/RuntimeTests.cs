/*
 * Checks the runtime start-up and the per-domain exit list. StartRuntime must finish every
 * progress step and leave one entry registered. DomainUnload must run the registered functions
 * once, last-registered first, and then release the list, so later registrations return -1. The
 * counters below are statics shared by all tests, so each test resets the ones it reads before
 * registering.
 */
using System;
using Xunit;

// The start-up and the window share the runtime's statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class RuntimeTests
{
    static long ExitListLength()
    {
        // Both ends of the list are stored encoded. Subtracting the decoded ends as void** gives a
        // count of entries, not bytes.
        return (void**)Module1._decode_pointer(Module1.__onexitend_app_domain) - (void**)Module1._decode_pointer(Module1.__onexitbegin_app_domain);
    }

    static int calls;
    static string order;

    static void Count()
    {
        calls++;
    }

    static void First()
    {
        order += "first ";
    }

    static void Second()
    {
        order += "second ";
    }

    [Fact]
    public void StartUpRunsEveryStepOfInitialize()
    {
        Module1.StartRuntime();
        try
        {
            Assert.True(double.IsPositiveInfinity(Module1.infinity));
            Assert.True(double.IsPositiveInfinity(Module1.maxValue));
            Assert.True(double.IsPositiveInfinity(Module1.expInfinity));
            Assert.True(double.IsPositiveInfinity(Module1.expMaxValue));
            Assert.Equal(CrtImplementationDetails.Progress.State.Finished, Module1.vtablesProgress);
            Assert.Equal(CrtImplementationDetails.Progress.State.Finished, Module1.nativeProgress);
            Assert.Equal(CrtImplementationDetails.Progress.State.Finished, Module1.perProcessProgress);
            Assert.Equal(CrtImplementationDetails.Progress.State.Finished, Module1.perAppDomainProgress);
            Assert.Equal(1, Module1.domainInitialized);
            Assert.Equal(1, ExitListLength());
        }
        finally
        {
            Module1.DomainUnload(null, EventArgs.Empty);
        }
    }

    [Fact]
    public void UnloadRunsTheExitListOnceAndReleasesIt()
    {
        Module1.StartRuntime();
        calls = 0;
        Assert.Equal(0, Module1.atexit(&Count));
        Module1.DomainUnload(null, EventArgs.Empty);
        // The second unload finds nothing left to run, so calls stays at 1.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(1, calls);
        Assert.True(Module1._decode_pointer(Module1.__onexitbegin_app_domain) == null);
        Assert.False(Module1.LockExists());
        Assert.Equal(-1, Module1.atexit(&Count));
    }

    [Fact]
    public void ExitListGrowsPastItsFirstSizeAndRunsLastRegisteredFirst()
    {
        Module1.StartRuntime();
        calls = 0;
        order = "";
        Module1.atexit(&First);
        // Forty entries between the two atexit calls make the list grow, and First and Second must
        // still keep their order.
        for (int k = 0; k < 40; k++)
        {
            Module1._atexit_m(&Count);
        }
        Module1.atexit(&Second);
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(40, calls);
        // First was registered before Second, so it runs after it. Each append leaves a trailing
        // space.
        Assert.Equal("second first ", order);
    }
}
