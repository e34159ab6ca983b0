/*
 * Lets the default load context find managed and native libraries in an extra folder after normal
 * probing fails; each call adds two more handlers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Sellerex
{
  public static class CustomAssemblyLoader
  {
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    internal static extern nint LoadLibraryW([MarshalAs(UnmanagedType.LPWStr)] string dllname);

    public static void AddResolveFolder(string path = @"shared.net\")
    {
      // Resolved against the calling assembly's folder; path must end in a separator, since names
      // are appended directly.
      string libs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), path));

      AssemblyLoadContext context = AssemblyLoadContext.Default;
      context.Resolving += (context, assembly) =>
      {
        try {
          return context.LoadFromAssemblyPath(libs + assembly.Name + ".dll"); 
        }
        catch {}
        // Null lets other handlers run or the load fail.
        return null;
      };
      context.ResolvingUnmanagedDll += (asm, name) => {
        try { return LoadLibraryW(libs + name + ".dll"); }
        catch {}
        return IntPtr.Zero;
      };
    }
  }
}
