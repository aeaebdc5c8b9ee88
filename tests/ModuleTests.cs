/*
 * Tests Module1's start-up members: argument checking in Main, when managed initialization is
 * refused, the domain count kept by Initialize and DomainUnload, and the flags ExitCallback
 * clears.
 */
using System;
using System.Runtime.InteropServices;
using CrtImplementationDetails;
using Xunit;

// Module1's start-up rules share its static state, so they stand in one class.
public unsafe class ModuleTests {
    [Fact]
    public void StartWithTooFewArgumentsReturnsOne() {
        // Two arguments fit neither form, so Main returns before any parser exists.
        Assert.Equal(1, Module1.Main(new[] { "extract", "a.dll" }));
    }

    [Fact]
    public void ManagedInitIsRefusedOnlyDuringDllMainAttachOrDetach() {
        try {
            Module1.__native_vcclrit_reason = uint.MaxValue;
            Module1.__native_dllmain_reason = uint.MaxValue;
            Assert.True(Module1.IsManagedInitAllowed());
            // A dllmain reason of 0 or 1 refuses initialization, while 2 and the unset MaxValue
            // allow it.
            Module1.__native_dllmain_reason = 0;
            Assert.False(Module1.IsManagedInitAllowed());
            Module1.__native_dllmain_reason = 1;
            Assert.False(Module1.IsManagedInitAllowed());
            Module1.__native_dllmain_reason = 2;
            Assert.True(Module1.IsManagedInitAllowed());
            Module1.__native_dllmain_reason = 1;
            // A vcclrit reason of 1 overrides a dllmain reason of 1.
            Module1.__native_vcclrit_reason = 1;
            Assert.True(Module1.IsManagedInitAllowed());
        } finally {
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.__native_vcclrit_reason = uint.MaxValue;
        }
    }

    [Fact]
    public void InitializeCountsUpAndDomainUnloadCountsDownOnce() {
        // A local long holds the GCHandle so the LanguageSupport pointer has a handle in its first
        // 8 bytes.
        long holder = (long) (IntPtr) GCHandle.Alloc(null);
        LanguageSupport* t = (LanguageSupport*) &holder;
        Module1.ResetInitialized();
        Module1.ResetUninitialized();
        int before = Module1.domainCount;

        // With no Initialize since the reset, DomainUnload leaves the count alone.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(before, Module1.domainCount);

        Module1.Initialize(t);
        Assert.Equal(before + 1, Module1.domainCount);
        Assert.Equal("The C++ module failed to load.\n", Module1.GetHandleTarget((gcroot*) t));

        Module1.DomainUnload(null, EventArgs.Empty);
        // The repeat unload changes nothing, so the count drops by one only.
        Module1.DomainUnload(null, EventArgs.Empty);
        Assert.Equal(before, Module1.domainCount);

        Module1.FreeHandle(t);
        // FreeHandle clears the stored handle to zero.
        Assert.Equal(0L, holder);
        Module1.ResetInitialized();
        Module1.ResetUninitialized();
    }

    [Fact]
    public void ExitCallbackClearsItsFlags() {
        Module1.initializedPerProcess = true;
        Module1.initializedNative = true;
        Assert.Equal(0, Module1.ExitCallback(null));
        Assert.False(Module1.initializedPerProcess);
        Assert.False(Module1.initializedNative);
    }
}
