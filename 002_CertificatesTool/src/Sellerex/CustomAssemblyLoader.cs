/*
 * Adds fallback resolution to the default load context. When an assembly or native library cannot
 * be found normally, it is looked for in a folder relative to the calling assembly, which is
 * shared.net beside it by default.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Reflection;

namespace Sellerex
{


    public static class CustomAssemblyLoader
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string dllname);

        public static void AddResolveFolder(string path = "shared.net\\")
        {
            // The folder is resolved from the calling assembly's location rather than the current
            // directory.
            var dir = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var libs = Path.GetFullPath(Path.Combine(dir, path));


            var loadContext = AssemblyLoadContext.Default;

            loadContext.Resolving += (context, assembly) =>
            {
                try
                {
                    // A load failure is swallowed and null is returned, so the runtime then treats
                    // the assembly as unresolved in the usual way.
                    return context.LoadFromAssemblyPath(libs + assembly.Name + ".dll");
                }
                catch
                {

                }

                return null;
            };

            loadContext.ResolvingUnmanagedDll += (asm, name) =>
            {
                try
                {
                    return LoadLibraryW(libs + name + ".dll");
                }
                catch
                {

                }

                return IntPtr.Zero;
            };
        }
    }
}
