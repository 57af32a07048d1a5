using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FDKAAC
{
    /// <summary>
    /// Maps the Windows names of the native codec libraries to the names Debian installs them under.
    /// Other platforms keep the default lookup.
    /// </summary>
    internal static class NativeLibraries
    {
        [ModuleInitializer]
        internal static void Register()
        {
            NativeLibrary.SetDllImportResolver(typeof(NativeLibraries).Assembly, Resolve);
        }

        /// <summary>
        /// Returning IntPtr.Zero hands the name back to the runtime's default probing, so other
        /// platforms and unlisted names load as before.
        /// </summary>
        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (!OperatingSystem.IsLinux())
                return IntPtr.Zero;

            switch (libraryName)
            {
                // Both spellings are needed because the decoder imports "libfdk-aac-2.dll" and the
                // encoder imports "libfdk-aac-2".
                case "libfdk-aac-2.dll":
                case "libfdk-aac-2":
                    return NativeLibrary.Load("libfdk-aac.so.2");
                case "libmp3lame":
                    return NativeLibrary.Load("libmp3lame.so.0");
                default:
                    return IntPtr.Zero;
            }
        }
    }
}
