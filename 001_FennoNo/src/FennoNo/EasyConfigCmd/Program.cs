/*
 * Starts the configuration tool and returns its exit code.
 */
using System;
using System.Runtime.CompilerServices;
using FennoNo.EasyConfig;
using Sellerex;

namespace FennoNo.EasyConfigCmd {
  class Program {
    /// <summary>
    /// Runs before Main, before EasyConfig types must resolve.
    /// </summary>
    [ModuleInitializer]
    public static void Initialise() => CustomAssemblyLoader.AddResolveFolder(@"..\shared.net\");

    [STAThread]
    static int Main(string[] args) {
      return new EasyConfig.EasyConfig().Run(args, true);
    }
  }
}
