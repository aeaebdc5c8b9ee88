// Stand-in for the native half of the mixed-mode image, which does not exist off Windows: the C
// runtime's start-up support, ATL, MFC and Win32. It holds only the members that Module1 calls, and
// does no native work.
using CrtImplementationDetails;

namespace CrtImplementationDetails
{
	internal class Progress
	{
		internal enum State
		{
			None
		}
	}

	internal struct NativeStatus
	{
	}

	// gcroot and LanguageSupport hold a GCHandle as a long in their first 8 bytes.
	internal struct gcroot
	{
		internal long handle;
	}

	internal struct LanguageSupport
	{
		internal long handle;
	}

	internal enum __enative_startup_state
	{
		__uninitialized
	}
}

namespace ATL
{
	internal struct CString
	{
	}

	internal struct CStringW
	{
	}

	internal struct IAtlStringMgr
	{
	}
}

internal struct HINSTANCE__
{
}

internal struct CWinApp
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal partial class Module1
{
	// No DLL entry point is running.
	internal static uint __native_dllmain_reason = uint.MaxValue;
	internal static uint __native_vcclrit_reason = uint.MaxValue;
	internal static __enative_startup_state __native_startup_state;
	internal static bool initializedPerProcess;
	internal static bool initializedNative;
	internal static bool initializedNativeFromCctor;
	internal static int domainCount;

	// No per-process or native initializers are linked in.
	internal static bool HasPerProcess()
	{
		return false;
	}

	internal static bool HasNative()
	{
		return false;
	}

	internal static unsafe void InitializeModule(LanguageSupport* t)
	{
		initialized = 1;
	}

	// There is no native exit work to run here.
	internal static void UninitializeDefaultDomain()
	{
	}

	internal static void _app_exit_callback()
	{
	}

	internal static void _exit_callback()
	{
	}
}
