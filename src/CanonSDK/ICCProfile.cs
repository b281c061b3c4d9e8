/*
 * Constructing an instance calls the EDSDK initializer and keeps its returned status code in err.
 */
using System;
using System.Runtime.CompilerServices;

namespace CanonSDK
{
    public class ICCProfile
    {
		uint err;
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ICCProfile()
        {
			// Any exception from initialization is caught and ignored, so err keeps its default
			// zero.
			try
			{
				err = EDSDK.EdsInitializeSDK();
			}
			catch
			{
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void GetICCProfile(String Path)
		{
		}
    }
}
