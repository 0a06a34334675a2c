// Stand-in for the maker's AAD.Utility library, which can't be had: only the members the project calls.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AAD.Utility
{
	public class AssemblyResources
	{
		// The folder of the calling assembly, from its code base so that a shadow copy does not move it
		[MethodImpl ( MethodImplOptions.NoInlining )]
		public static string GetAssemblyLocation ()
		{
			return Path.GetDirectoryName ( new Uri ( Assembly.GetCallingAssembly ().GetName ().CodeBase ).LocalPath );
		}
	}
}
