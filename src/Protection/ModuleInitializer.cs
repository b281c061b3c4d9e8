/*
 * Declares an internal class whose static Initialize method and constructor have empty bodies and
 * are marked so that they are never inlined.
 */
using System.Runtime.CompilerServices;

namespace Protection
{	
	internal class ModuleInitializer
	{	
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Initialize()
		{	
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ModuleInitializer()
		{	
		}
		

		private static bool initialized;
	}
}
