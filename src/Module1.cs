/*
 * Module1 joins two kinds of code: the state and routines that start and stop the module in each
 * application domain, and entry points that rewrite the localizable text in a WPF BAML file. The
 * extern declarations reach native string, application, runtime-library and Win32 code.
 * CreateParser installs an assembly resolver for the given code base and DestroyParser removes it.
 * The extraction and update routines run between those two calls. ExtractResources saves the
 * readable, modifiable entries of a BAML file to a temporary file, and UpdateResources reads such
 * a file back and writes a new BAML. Initialize counts each domain in domainCount, and
 * DomainUnload or Cleanup undo that count and tear down the default domain once the count reaches
 * zero.
 */
using CrtImplementationDetails;
using NetResExe;
using NetResUtil;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Markup.Localizer;
using ATL;

internal partial class Module1
{
	/// <summary>
	/// Each Progress.State field here starts at None and returns to None through its matching Reset
	/// method.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress.State vtablesState;
	[FixedAddressValueType]
	internal static bool isDefaultDomain;
	[FixedAddressValueType]
	internal static Progress.State nativeState;
	[FixedAddressValueType]
	internal static Progress.State perProcessState;
	/// <summary>
	/// DomainUnload sets this to 1 with Interlocked.Exchange, so its teardown runs at most once
	/// until ResetUninitialized clears it.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitialized;
	/// <summary>
	/// DomainUnload does nothing while this is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int initialized;
	[FixedAddressValueType]
	internal static Progress.State perAppDomainState;
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;
	[FixedAddressValueType]
	internal static NativeStatus nativeStatus;

	/// <summary>
	/// These externs have no managed body: MethodImplOptions.Unmanaged marks them as native code,
	/// and SuppressUnmanagedCodeSecurity skips the security stack walk on each call.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	[STAThread]
	public static extern uint wmainCRTStartup();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern ATL.CString* ConstructString(ATL.CString* p0, char* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void DestroyWideString(ATL.CStringW* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern IAtlStringMgr* AfxGetStringManager();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern ATL.CStringW* ConstructWideString(ATL.CStringW* p0, IAtlStringMgr* p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern char* GetWideStringBuffer(ATL.CStringW* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void DestroyString(ATL.CString* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern HINSTANCE__* GetModuleHandleW(char* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern char* GetCommandLineW();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern int AfxWinInit(HINSTANCE__* p0, HINSTANCE__* p1, char* p2, int p3);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void DestroyWinApp(CWinApp* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern CWinApp* ConstructWinApp(CWinApp* p0, char* p1);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* _getFiberPtrId();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _amsg_exit(int p0);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void __security_init_cookie();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Sleep(uint p0);

	/// <summary>
	/// Initialize uses this overload with the message held in the handle; a null second argument
	/// carries no inner exception.
	/// </summary>
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0, Exception p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowModuleLoadException(string p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void NativeTerminate();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ThrowNestedModuleLoadException(Exception p0, Exception p1);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void RegisterDomainUnload(EventHandler p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void _cexit();

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* _encode_pointer(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* _decode_pointer(void* p0);

	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* _encoded_null();

	/// <summary>
	/// codeBase is read as a null-terminated UTF-16 string. The parser pointer is returned
	/// unchanged and is not read here or by the other parser routines.
	/// </summary>
	internal static unsafe CBamlParser* CreateParser(CBamlParser* t, char* codeBase)
	{
		AssemblyResolver.Install(null, Marshal.PtrToStringUni(new IntPtr(codeBase)));
		return t;
	}

	internal static unsafe void DestroyParser(CBamlParser* t)
	{
		AssemblyResolver.Remove();
	}

	internal static unsafe void ExtractResources(CBamlParser* t, char* srcBamlFile, char* tmpFile)
	{
		using Stream stream = File.Open(Marshal.PtrToStringUni(new IntPtr(srcBamlFile)), FileMode.Open);
		// Localizability of each element is decided by reflection over its types, which may need
		// the resolver from CreateParser to load assemblies.
		BamlLocalizer bamlLocalizer = new BamlLocalizer(stream, new BamlLocalizabilityByReflection(null));
		BamlLocalizationDictionaryEnumerator enumerator = bamlLocalizer.ExtractResources().GetEnumerator();
		ArrayList arrayList = new ArrayList();
		while (enumerator.MoveNext())
		{
			// An entry is kept only if it is both modifiable and readable, so the temporary file
			// holds only the text a translator may change.
			if (enumerator.Value.Modifiable && enumerator.Value.Readable)
			{
				WpfLocEntry wpfLocEntry = new WpfLocEntry();
				wpfLocEntry.Uid = enumerator.Key.Uid;
				wpfLocEntry.ClassName = enumerator.Key.ClassName;
				wpfLocEntry.PropertyName = enumerator.Key.PropertyName;
				wpfLocEntry.Content = enumerator.Value.Content;
				wpfLocEntry.Comments = enumerator.Value.Comments;
				arrayList.Add(wpfLocEntry);
			}
		}
		// This closes the source before the temporary file is written; the later dispose at the
		// end of the using scope has no further effect.
		stream.Close();
		// ToArray returns an Array that the as cast turns into WpfLocEntry[]. If no entry
		// qualifies, an empty array is saved.
		WpfLocEntry[] entries = arrayList.ToArray(typeof(WpfLocEntry)) as WpfLocEntry[];
		WpfLocEntry.Save(Marshal.PtrToStringUni(new IntPtr(tmpFile)), entries);
	}

	internal static unsafe void UpdateResources(CBamlParser* t, char* srcBamlFile, char* dstBamlFile, char* tmpFile)
	{
		// The entries are loaded first, so a failure in reading the temporary file happens before
		// any BAML file is opened.
		WpfLocEntry[] entries = WpfLocEntry.Load(Marshal.PtrToStringUni(new IntPtr(tmpFile)));
		using Stream stream = File.Open(Marshal.PtrToStringUni(new IntPtr(srcBamlFile)), FileMode.Open);
		BamlLocalizer bamlLocalizer = new BamlLocalizer(stream, new BamlLocalizabilityByReflection(null));
		BamlLocalizationDictionary bamlLocalizationDictionary = new BamlLocalizationDictionary();
		for (int i = 0; i < entries.Length; i++)
		{
			WpfLocEntry wpfLocEntry = entries[i];
			// The key uses the same Uid, ClassName and PropertyName that ExtractResources saved,
			// so each edited entry matches its resource in the source.
			BamlLocalizableResourceKey key = new BamlLocalizableResourceKey(wpfLocEntry.Uid, wpfLocEntry.ClassName, wpfLocEntry.PropertyName);
			BamlLocalizableResource value = new BamlLocalizableResource
			{
				Content = wpfLocEntry.Content,
				Comments = wpfLocEntry.Comments
			};
			bamlLocalizationDictionary.Add(key, value);
		}
		using Stream dstStream = File.Open(Marshal.PtrToStringUni(new IntPtr(dstBamlFile)), FileMode.Create);
		// The source BAML is written to dstStream, with the resources named in the dictionary
		// carrying the new Content and Comments.
		bamlLocalizer.UpdateBaml(dstStream, bamlLocalizationDictionary);
		dstStream.Close();
		stream.Close();
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsManagedInitAllowed()
	{
		// For example, a dllmain reason of 1 with a vcclrit reason of uint.MaxValue gives false. A
		// dllmain reason of 2 gives true, and so does a dllmain reason of uint.MaxValue.
		return __native_dllmain_reason == uint.MaxValue || __native_vcclrit_reason != uint.MaxValue || (__native_dllmain_reason != 1 && __native_dllmain_reason != 0);
	}

	internal static unsafe int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsNativeInit()
	{
		// For example, when the per-process part is present and initializedPerProcess is false,
		// the result is true whatever the native state is.
		return (HasPerProcess() && !initializedPerProcess) || (HasNative() && !initializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	/// <summary>
	/// Each Reset method sets one field back to 0, false or None and touches nothing else.
	/// </summary>
	internal static void ResetInitialized()
	{
		initialized = 0;
	}

	internal static void ResetUninitialized()
	{
		uninitialized = 0;
	}

	internal static void ResetIsDefaultDomain()
	{
		isDefaultDomain = false;
	}

	internal static void ResetVtablesState()
	{
		vtablesState = Progress.State.None;
	}

	internal static void ResetPerProcessState()
	{
		perProcessState = Progress.State.None;
	}

	internal static void ResetPerAppDomainState()
	{
		perAppDomainState = Progress.State.None;
	}

	internal static void ResetNativeState()
	{
		nativeState = Progress.State.None;
	}

	internal static void RunAppExitCallback()
	{
		_app_exit_callback();
	}

	internal static unsafe int ExitCallback(void* cookie)
	{
		// The exit callback runs before any flag is cleared. When initializedNativeFromCctor is set,
		// _cexit runs and the native startup state returns to __uninitialized, so a later startup
		// sees it as not yet done.
		_exit_callback();
		// initializedPerProcess is cleared whether or not the native part was started from the
		// class constructor.
		initializedPerProcess = false;
		if (initializedNativeFromCctor)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			initializedNativeFromCctor = false;
		}
		// initializedNative is cleared in both branches, so a later NeedsNativeInit reports native
		// work again.
		initializedNative = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Interlocked.Exchange returns the old value, so when two threads race only the one that
		// sees 0 runs the teardown.
		if (initialized != 0 && Interlocked.Exchange(ref uninitialized, 1) == 0)
		{
			// The decrement is taken before the callback runs. Only the call that brings domainCount
			// to zero goes on to UninitializeDefaultDomain().
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Cleanup(LanguageSupport* t, Exception innerException)
	{
		try
		{
			// This mirrors DomainUnload: domainCount is decremented once, and
			// UninitializeDefaultDomain() runs only when it reaches zero.
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallback();
			if (lastDomain)
			{
				UninitializeDefaultDomain();
			}
		}
		catch (Exception exception)
		{
			// A failure during cleanup is raised together with the exception that caused it, so
			// neither one is lost.
			ThrowNestedModuleLoadException(innerException, exception);
		}
		catch
		{
			// This catch handles thrown objects that are not Exception instances, so the nested
			// exception carries no second cause.
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal static unsafe void Initialize(LanguageSupport* t)
	{
		bool flag = false;
		// The empty try with a finally makes the increment and the flag change happen together,
		// because a thread abort cannot interrupt a finally block in a constrained region. The
		// flag then tells the catch blocks whether Cleanup has a count to undo.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// The failure message is stored in the handle first, so the catch blocks can read it
			// back with GetHandleTarget.
			SetHandleTarget((gcroot*)t, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				flag = true;
			}
			InitializeModule(t);
		}
		catch (Exception exception)
		{
			if (flag)
			{
				Cleanup(t, exception);
			}
			ThrowModuleLoadException(GetHandleTarget((gcroot*)t), exception);
		}
		catch
		{
			// If the increment never happened, Cleanup is skipped so domainCount is not
			// decremented below its starting value.
			if (flag)
			{
				Cleanup(t, null);
			}
			ThrowModuleLoadException(GetHandleTarget((gcroot*)t), null);
		}
	}

	/// <summary>
	/// The first eight bytes at t hold the GCHandle as an integer. After Free they are set to 0 so
	/// the freed handle is not read again.
	/// </summary>
	internal static unsafe void FreeHandle(LanguageSupport* t)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
		handle.Free();
		*(long*)t = 0L;
	}

	[DebuggerStepThrough]
	internal static unsafe gcroot* SetHandleTarget(gcroot* t, string target)
	{
		// The handle stored at t must already be allocated. This only replaces its target.
		GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
		handle.Target = target;
		return t;
	}

	/// <summary>
	/// The handle's target must be a string, as SetHandleTarget stores; any other target makes the
	/// cast throw.
	/// </summary>
	internal static unsafe string GetHandleTarget(gcroot* t)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
		return (string)handle.Target;
	}
}
