using System;
using System.IO;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.Extensions;

/// <summary>
/// CommandLineUtils 1.0.1 writes straight to the console and has no Out or Error of its own;
/// these stand for the console writers, so every command shares them.
/// </summary>
public static class CommandLineApplicationExtensions
{
    extension(CommandLineApplication cmdApp)
    {
        public TextWriter Out
        {
            get => Console.Out;
            set => Console.SetOut(value);
        }

        public TextWriter Error
        {
            get => Console.Error;
            set => Console.SetError(value);
        }
    }
}
