// Stand-in for Windows' COM release (System.Runtime.InteropServices.Marshal.ReleaseComObject).
// The ADODB, CDO and CDOEXM objects here are plain managed stand-ins, which Mono's
// ReleaseComObject refuses; this file is compiled into ExchangeBackup, where it takes
// the place of mscorlib's class (warning CS0436).
namespace System.Runtime.InteropServices
{
	internal static class Marshal
	{
		public static int ReleaseComObject(object o)
		{
			return 0;
		}
	}
}
