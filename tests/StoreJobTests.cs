/*
 * Tests the tool's "win-store" command, run through Ccu from CcuTestBase, against the CurrentUser
 * My store: install, list, export, info, locations and store-names. Each test instance puts a GUID
 * in its certificate subject, so selecting by name matches only that test's certificate. Cleanup
 * runs in finally so the certificate is removed even when an assertion throws. Exit codes for bad
 * arguments are checked after cleanup.
 */
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The 'Windows Certificate Storage' jobs on .NET's X509Store, CurrentUser My; each test removes
/// the certificate it installs.
/// </summary>
public class StoreJobTests : CcuTestBase
{
    /// <summary>
    /// Creates a self-signed certificate with its key in a.pem, installs it through the tool, and
    /// loads the same PEM so the caller has its thumbprint.
    /// </summary>
    private X509Certificate2 Install()
    {
        SelfSigned(subject: $"CN={Subject}");
        Assert.Equal(0, Ccu("win-store", "install", "-f", F("a.pem"), "-l", "CurrentUser", "-s", "My"));
        return X509Certificate2.CreateFromPemFile(F("a.pem"));
    }

    private readonly string Subject = $"store{Guid.NewGuid():N}.test";

    [Fact]
    public void InstallAddsCertificateWithKey()
    {
        var cert = Install();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // Single() asserts exactly one store entry has this thumbprint; HasPrivateKey shows
            // the key was stored along with the certificate.
            Assert.True(store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Single().HasPrivateKey);
        }
        finally
        {
            RemoveFromStore(cert, StoreName.My);
        }

        // Store name "Nope" is expected to give -101, and LocalMachine is expected to give -1.
        Assert.Equal(-101, Ccu("win-store", "install", "-f", F("a.pem"), "-l", "CurrentUser", "-s", "Nope"));
        Assert.Equal(-1, Ccu("win-store", "install", "-f", F("a.pem"), "-l", "LocalMachine", "-s", "My"));
    }

    [Fact]
    public void ListShowsThumbprintAndName()
    {
        var cert = Install();
        try
        {
            Assert.Equal(0, Ccu("win-store", "list", "-l", "CurrentUser", "-s", "My"));
            Assert.Contains($"{cert.Thumbprint} | {Subject}", Output);
            Assert.Equal(0, Ccu("win-store", "list", "-l", "CurrentUser", "-s", "My", "-ca"));
            // Adding -ca leaves this certificate out of the listing.
            Assert.DoesNotContain(cert.Thumbprint, Output);
        }
        finally
        {
            RemoveFromStore(cert, StoreName.My);
        }

        // A list with no -s store name gives -105.
        Assert.Equal(-105, Ccu("win-store", "list", "-l", "CurrentUser"));
    }

    [Fact]
    public void ExportWritesFileNamedAfterCertificateAndSingleFile()
    {
        var cert = Install();
        try
        {
            Assert.Equal(0, Ccu("win-store", "export", "-l", "CurrentUser", "-s", "My", "-n", Subject, "-d", F("exp")));
            var exported = Directory.GetFiles(F("exp")).Single();
            // The one exported file's name starts with the subject, and it holds only this
            // certificate.
            Assert.StartsWith(Subject, Path.GetFileName(exported));
            Assert.Equal(cert.Thumbprint, ReadPem(exported).Single().Thumbprint);

            // The thumbprint is given in lower case, so -t must match without regard to case; -sf
            // with -o writes the single file pfx/one.pfx.
            Assert.Equal(0, Ccu("win-store", "export", "-l", "CurrentUser", "-s", "My", "-t", cert.Thumbprint.ToLowerInvariant(), "-sf", "-o", "one.pfx", "-d", F("pfx")));
            Assert.Equal(cert.Thumbprint, X509CertificateLoader.LoadPkcs12CollectionFromFile(F("pfx/one.pfx"), null).Single().Thumbprint);

            Assert.Equal(0, Ccu("win-store", "export", "-l", "CurrentUser", "-s", "My", "-n", Subject, "-sf", "-o", "two.pfx", "-d", F("pfx"), "-p", F("pwd"), "-a", "AES_256-CFB"));
            // Opened with the base class's Password, the PFX written with -p and -a must still
            // carry the private key.
            Assert.True(X509CertificateLoader.LoadPkcs12CollectionFromFile(F("pfx/two.pfx"), Password).Single().HasPrivateKey);
        }
        finally
        {
            RemoveFromStore(cert, StoreName.My);
        }

        Assert.Equal(-105, Ccu("win-store", "export", "-l", "CurrentUser", "-s", "My"));
    }

    [Fact]
    public void ExportIntoSeparateFilesKeepsAnEarlierFailure()
    {
        // Two certificates of one name go in without keys; the one the store lists second then
        // gets its key, so the first fails the key output and the second is exported.
        SelfSigned("x.pem", $"CN={Subject}");
        SelfSigned("y.pem", $"CN={Subject}");
        // Maps each certificate's thumbprint to its PEM file name.
        var certs = new[] { "x.pem", "y.pem" }.ToDictionary(x => X509Certificate2.CreateFromPemFile(F(x)).Thumbprint);
        foreach (var file in certs.Values)
        {
            // A PEM holding only the certificate, so this install puts it in the store without a
            // key.
            File.WriteAllText(F("pub" + file), ReadPem(file)[0].ExportCertificatePem());
            Assert.Equal(0, Ccu("win-store", "install", "-f", F("pub" + file), "-l", "CurrentUser", "-s", "My"));
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // The store's enumeration order decides which certificate counts as second.
        var installed = store.Certificates.Where(x => certs.ContainsKey(x.Thumbprint)).ToList();
        try
        {
            // Reinstalling the full PEM gives the second-listed certificate its key.
            Assert.Equal(0, Ccu("win-store", "install", "-f", F(certs[installed[1].Thumbprint]), "-l", "CurrentUser", "-s", "My"));
            // The first certificate fails the -ok key output with -110, and that code is still
            // returned after the second certificate exports, leaving one file.
            Assert.Equal(-110, Ccu("win-store", "export", "-l", "CurrentUser", "-s", "My", "-n", Subject, "-ok", F("k.key"), "-d", F("exp")));
            Assert.Single(Directory.GetFiles(F("exp")));
        }
        finally
        {
            installed.ForEach(x => RemoveFromStore(x, StoreName.My));
        }
    }

    [Fact]
    public void InfoShowsOnlyTheSelectedCertificate()
    {
        var cert = Install();
        try
        {
            Assert.Equal(0, Ccu("win-store", "info", "-l", "CurrentUser", "-s", "My", "-t", cert.Thumbprint.ToLowerInvariant()));
            Assert.Contains($"Thumbprint: {cert.Thumbprint}", Output);
            // Thumbprint "00" matches nothing, yet info still returns 0 and prints no certificate.
            Assert.Equal(0, Ccu("win-store", "info", "-l", "CurrentUser", "-s", "My", "-t", "00"));
            Assert.DoesNotContain("Thumbprint:", Output);
        }
        finally
        {
            RemoveFromStore(cert, StoreName.My);
        }

        Assert.Equal(-102, Ccu("win-store", "info", "-l", "CurrentUser", "-s", "My"));
    }

    [Fact]
    public void LocationsAndStoreNames()
    {
        Assert.Equal(0, Ccu("win-store", "locations"));
        Assert.Contains("CurrentUser | LocalMachine", Output);
        Assert.Equal(0, Ccu("win-store", "store-names"));
        Assert.Contains("My | Root", Output);
    }
}
