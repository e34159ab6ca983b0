using System.Security.Cryptography.X509Certificates;
using CertificatesTool;
using Serilog;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using Xunit;

// The tests share the console and the user's certificate stores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// Runs the Certificate Command Utility as its Main does, in a temp folder, with what it logs
/// captured.
/// </summary>
public abstract class CcuTestBase : IDisposable
{
    protected const string Password = "s3cret";
    protected readonly string Dir = Directory.CreateTempSubdirectory("ccu").FullName;
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new();

    protected CcuTestBase()
    {
        Console.SetOut(_output);
        File.WriteAllText(F("pwd"), Password + "\n");
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }

    protected string Output => _output.ToString();

    protected string F(string name) => Path.Combine(Dir, name);

    protected int Ccu(params string[] args)
    {
        _output.GetStringBuilder().Clear();
        // The tool's logger factories dispose the global logger after each command.
        // It is configured as Program.Main configures it.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console(LogEventLevel.Verbose, KnownLogTemplates.NoStamp, theme: ConsoleTheme.None).CreateLogger();
        return new CertManager().Start(args);
    }

    protected void SelfSigned(string file = "a.pem", string subject = "CN=alpha.test, O=Alpha")
        => Assert.Equal(0, Ccu("self-signed", "-o", F(file), "-s", subject));

    protected void CA()
        => Assert.Equal(0, Ccu("self-signed", "-ca", "-o", F("ca.pfx"), "-k", F("ca.key"), "-s", "CN=Test CA", "-p", F("pwd"), "-a", "AES_256-CFB", "-d", "365"));

    protected void Csr(string names = "DNS:alpha.test, IP:192.0.2.10")
        => Assert.Equal(0, Ccu("csr", "-f", F("a.pem"), "-o", F("a.csr"), "-s", "CN=alpha.test", "-a", names, "-u", "digitalSignature, keyEncipherment", "-e", "serverAuthentication"));

    protected int Sign(string output, params string[] more)
        => Ccu(["sign", "-f", F("a.csr"), "-i", F("ca.pfx"), "-ik", F("ca.key"), "-pi", F("pwd"), "-o", F(output), .. more]);

    /// <summary>
    /// a.pem, the CA, a.csr and signed.pem (30 days, with the chain), as the README's session.
    /// </summary>
    protected void SignedByCA()
    {
        SelfSigned();
        CA();
        Csr();
        Assert.Equal(0, Sign("signed.pem", "-d", "30"));
    }

    protected X509Certificate2Collection ReadPem(string file)
    {
        var certs = new X509Certificate2Collection();
        certs.ImportFromPemFile(F(file));
        return certs;
    }

    protected static void RemoveFromStore(X509Certificate2 cert, StoreName name)
    {
        using var store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(cert);
    }
}
