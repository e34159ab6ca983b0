/*
 * Drives each command through the same entry point a user reaches, building input files in a temp
 * folder with the base class's helpers. The exit codes, the console output and the written files
 * are then checked with .NET's own X509 and PKCS APIs. Failure cases also confirm that no output
 * file is left behind. The tests expect -100 for a missing file or a missing key, -101 for an
 * unparsable revocation mode, -102 for a missing parameter, -103 for a failed verification, -105
 * for bad arguments and -106 for an issuer that is not a CA.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificatesTool;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Each job of the utility through CertManager.Start, as a user starts it, and the mistakes it
/// checks.
/// </summary>
public class CertificateJobTests : CcuTestBase
{
    [Fact]
    public void SelfSignedWritesCertificateWithKeyAndEncryptedCA()
    {
        SelfSigned();
        var cert = X509Certificate2.CreateFromPemFile(F("a.pem"));
        Assert.True(cert.HasPrivateKey);
        Assert.Equal("alpha.test", cert.GetNameInfo(X509NameType.SimpleName, false));
        // With no -d, the validity is expected to end exactly at local midnight 90 days from
        // today.
        Assert.Equal(DateTime.Now.Date.AddDays(90), cert.NotAfter);

        CA();
        // The CA's PFX is protected by the password that the base class writes to the pwd file.
        // Its key goes separately to ca.key in encrypted PEM, which the Proc-Type header shows.
        var ca = X509CertificateLoader.LoadPkcs12FromFile(F("ca.pfx"), Password);
        Assert.True(ca.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.Contains("Proc-Type: 4,ENCRYPTED", File.ReadAllText(F("ca.key")));
    }

    [Fact]
    public void VerboseAddsTheDebugLines()
    {
        SelfSigned();
        // Output is cleared at each command, so this sees only the first run, which had no -v.
        Assert.DoesNotContain("Subject: [subject=", Output);
        Assert.Equal(0, Ccu("self-signed", "-o", F("v.pem"), "-s", "CN=v", "-v"));
        Assert.Contains("Subject: [subject=CN=v]", Output);
    }

    [Fact]
    public void SelfSignedRejectsPasswordWithoutAlgorithmMissingSubjectAndUnknownUsage()
    {
        // -p without -a gives -102, no -s gives -105, and one unknown name in the usage list
        // rejects the whole list with -105.
        Assert.Equal(-102, Ccu("self-signed", "-o", F("a.pem"), "-s", "CN=a", "-p", F("pwd")));
        Assert.Equal(-105, Ccu("self-signed", "-o", F("a.pem")));
        Assert.Equal(-105, Ccu("self-signed", "-o", F("a.pem"), "-s", "CN=a", "-u", "digitalSignature, bogus"));
        // None of the three failures may leave a.pem behind, so validation has to finish before
        // anything is written.
        Assert.False(File.Exists(F("a.pem")));
    }

    [Fact]
    public void CsrCarriesSubjectAlternativeNamesAndUsages()
    {
        SelfSigned();
        // The DNS1, E and URL prefixes are all accepted; the checks below only look at the DNS
        // names and the IP.
        Csr("DNS:alpha.test, IP:192.0.2.10, DNS1:beta.test, E:me@alpha.test, URL:https://alpha.test/");

        // UnsafeLoadCertificateExtensions makes .NET expose the extensions requested in the CSR
        // through CertificateExtensions.
        var request = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(F("a.csr")), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        Assert.Equal("CN=alpha.test", request.SubjectName.Name);
        var san = request.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(["alpha.test", "beta.test"], san.EnumerateDnsNames());
        Assert.Equal("192.0.2.10", san.EnumerateIPAddresses().Single().ToString());
        var usage = request.CertificateExtensions.OfType<X509KeyUsageExtension>().Single();
        Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, usage.KeyUsages);
        var eku = request.CertificateExtensions.OfType<X509EnhancedKeyUsageExtension>().Single();
        // 1.3.6.1.5.5.7.3.1 is the standard OID for TLS server authentication, matching -e
        // serverAuthentication.
        Assert.Equal("1.3.6.1.5.5.7.3.1", eku.EnhancedKeyUsages[0].Value);

        // With no subject and no names given, both come from the input certificate.
        using var key = RSA.Create(2048);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("san.test");
        names.AddIpAddress(IPAddress.Parse("192.0.2.1"));
        // The certificate and its RSA key go into one PEM file, so the csr command finds the key
        // in its single input.
        var source = new CertificateRequest("CN=san.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) { CertificateExtensions = { names.Build() } };
        File.WriteAllText(F("san.pem"), source.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem() + "\n" + key.ExportRSAPrivateKeyPem());
        Assert.Equal(0, Ccu("csr", "-f", F("san.pem"), "-o", F("san.csr")));
        var copied = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(F("san.csr")), HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        Assert.Equal("CN=san.test", copied.SubjectName.Name);
        var copiedNames = copied.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(["san.test"], copiedNames.EnumerateDnsNames());
        Assert.Equal("192.0.2.1", copiedNames.EnumerateIPAddresses().Single().ToString());
    }

    [Fact]
    public void CsrRejectsUnknownNamePrefixAndInputWithoutKey()
    {
        SelfSigned();
        // An unknown SAN prefix fails with -105. A certificate whose file holds no key fails with
        // -100, since a request has to be signed with the subject's key.
        Assert.Equal(-105, Ccu("csr", "-f", F("a.pem"), "-o", F("a.csr"), "-s", "CN=a", "-a", "FOO:x"));
        File.WriteAllText(F("nokey.pem"), X509Certificate2.CreateFromPemFile(F("a.pem")).ExportCertificatePem());
        Assert.Equal(-100, Ccu("csr", "-f", F("nokey.pem"), "-o", F("a.csr"), "-s", "CN=a"));
        // Neither rejected run may create a.csr.
        Assert.False(File.Exists(F("a.csr")));
    }

    [Fact]
    public void SignIssuesCertificateThatChainsToTheCA()
    {
        SignedByCA();
        var signed = ReadPem("signed.pem");
        // The chain is included by default, so signed.pem holds the new leaf followed by the CA.
        Assert.Equal(2, signed.Count);
        var leaf = signed[0];
        Assert.Equal("CN=Test CA", leaf.Issuer);
        Assert.Equal(DateTime.Now.Date.AddDays(30), leaf.NotAfter);
        Assert.Contains("alpha.test", leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());

        using var chain = new X509Chain();
        // The chain trusts only the CA's certificate and skips revocation, so it shows that the
        // leaf is signed by that CA whatever the system stores hold.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(X509CertificateLoader.LoadPkcs12FromFile(F("ca.pfx"), Password));
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        Assert.True(chain.Build(leaf));

        // -nc leaves the chain out, so only the leaf is written.
        Assert.Equal(0, Sign("nochain.pem", "-nc"));
        Assert.Single(ReadPem("nochain.pem"));
    }

    [Fact]
    public void SignRejectsIssuerThatIsNoCAAndBadPeriod()
    {
        SelfSigned();
        CA();
        Csr();
        // a.pem is self-signed but not a CA, and using it as the issuer is expected to give -106.
        Assert.Equal(-106, Ccu("sign", "-f", F("a.csr"), "-i", F("a.pem"), "-o", F("bad.pem"), "-d", "30"));
        // An end date before the start date and a non-numeric day count both give -105. The raw
        // 'notAfter < notBefore' error must not reach the output, so the tool has to reject the
        // period itself.
        Assert.Equal(-105, Sign("bad.pem", "--notbefore", "2027-02-01", "--notafter", "2027-01-01"));
        Assert.Equal(-105, Sign("bad.pem", "-d", "abc"));
        Assert.DoesNotContain("notAfter < notBefore", Output);
        Assert.False(File.Exists(F("bad.pem")));
    }

    [Fact]
    public void InfoShowsCertificateRequestAndJson()
    {
        SignedByCA();
        Assert.Equal(0, Ccu("info", "-f", F("signed.pem"), "-ch"));
        Assert.Contains("Issuer: CN=Test CA", Output);
        // -ch prints the chain, so the leaf (issued by Test CA) and the CA (whose subject is Test
        // CA) both appear.
        Assert.Contains("Subject: CN=Test CA", Output);
        Assert.Equal(0, Ccu("info", "-f", F("a.csr")));
        Assert.Contains("Pkcs Certificate Request", Output);

        Assert.Equal(0, Ccu("info", "-f", F("a.pem"), "--output", "json"));
        // Log lines come before the JSON, so parsing starts at the first brace. The subject is
        // written with no spaces after its commas.
        var json = JObject.Parse(Output.Substring(Output.IndexOf('{')));
        Assert.Equal("CN=alpha.test,O=Alpha", (string)json["data"]["Chain"][0]["Subject"]);
        Assert.Equal(-100, Ccu("info", "-f", F("missing.pem")));
    }

    [Fact]
    public void ConvertPemToPfxAndBackKeepsTheKey()
    {
        SelfSigned();
        // A PFX output needs both -po and -ao.
        Assert.Equal(0, Ccu("convert", "-f", F("a.pem"), "-o", F("a.pfx"), "-po", F("pwd"), "-ao", "AES_256-CFB"));
        Assert.True(X509CertificateLoader.LoadPkcs12FromFile(F("a.pfx"), Password).HasPrivateKey);

        // -ok sends the key to its own file, so b.pem must hold no private key.
        Assert.Equal(0, Ccu("convert", "-f", F("a.pfx"), "-pi", F("pwd"), "-o", F("b.pem"), "-ok", F("b.key")));
        var original = X509Certificate2.CreateFromPemFile(F("a.pem")).GetRSAPrivateKey().ExportParameters(false);
        var converted = X509Certificate2.CreateFromPemFile(F("b.pem"), F("b.key")).GetRSAPrivateKey().ExportParameters(false);
        // A matching modulus shows that the same RSA key survived both conversions.
        Assert.Equal(original.Modulus, converted.Modulus);
        Assert.DoesNotContain("PRIVATE KEY", File.ReadAllText(F("b.pem")));

        Assert.Equal(-102, Ccu("convert", "-f", F("a.pem"), "-o", F("c.pfx"), "-po", F("pwd")));
        // Without -ao the conversion fails with -102, and the output names the missing option.
        Assert.Contains("Missing required parameter '--algorithmo'", Output);
    }

    [Fact]
    public void VerifyTrustFollowsTheRootStore()
    {
        SignedByCA();
        // Until the CA is in the user's Root store, the chain is untrusted and the command returns
        // -103; -s prints only the verdict.
        Assert.Equal(-103, Ccu("verify", "trust", "-f", F("signed.pem"), "-s"));
        Assert.Contains("UNTRUSTED", Output);

        var ca = X509CertificateLoader.LoadPkcs12FromFile(F("ca.pfx"), Password);
        try
        {
            // This changes the real CurrentUser Root store, so the finally block removes the CA
            // again for the later tests.
            Assert.Equal(0, Ccu("win-store", "install", "-f", F("ca.pfx"), "-p", F("pwd"), "-l", "CurrentUser", "-s", "Root"));
            Assert.Equal(0, Ccu("verify", "trust", "-f", F("signed.pem"), "-s"));
            // With -s, the whole output is the verdict word.
            Assert.Equal("TRUSTED", Output.Trim());
        }
        finally
        {
            RemoveFromStore(ca, StoreName.Root);
        }

        // An unknown revocation mode name gives -101.
        Assert.Equal(-101, Ccu("verify", "trust", "-f", F("signed.pem"), "-r", "Sometimes"));
    }

    [Fact]
    public void VerifyKeyMatchesOwnKeyOnly()
    {
        SignedByCA();
        // a.pem holds the key the request was made with, so it matches signed.pem. The CA's key,
        // opened with -pk, does not.
        Assert.Equal(0, Ccu("verify", "key", "-f", F("signed.pem"), "-k", F("a.pem")));
        Assert.Equal(-103, Ccu("verify", "key", "-f", F("signed.pem"), "-k", F("ca.key"), "-pk", F("pwd")));
    }

    [Fact]
    public void MergeWritesEveryCertificateIntoPemAndPfx()
    {
        SignedByCA();
        Assert.Equal(0, Ccu("merge", "-i", F("signed.pem"), "-i", F("a.pem"), "-o", F("bundle.pem")));
        var expected = ReadPem("signed.pem").Concat(ReadPem("a.pem")).Select(x => x.Thumbprint);
        // The bundle keeps input order: the leaf, the CA, then a.pem's own certificate.
        Assert.Equal(expected, ReadPem("bundle.pem").Select(x => x.Thumbprint));

        Assert.Equal(0, Ccu("merge", "-i", F("signed.pem"), "-i", F("a.pem"), "-o", F("bundle.pfx")));
        // The PFX opens with an empty password, and only the sets of thumbprints are compared, not
        // their order.
        var pfx = X509CertificateLoader.LoadPkcs12CollectionFromFile(F("bundle.pfx"), string.Empty);
        Assert.Equal(expected.Order(), pfx.Select(x => x.Thumbprint).Order());

        // A bundle of two self-signed roots keeps both.
        File.WriteAllText(F("roots.pem"), ReadPem("a.pem")[0].ExportCertificatePem() + "\n" + X509CertificateLoader.LoadPkcs12FromFile(F("ca.pfx"), Password).ExportCertificatePem());
        // Two self-signed roots in one file must both survive the merge.
        Assert.Equal(0, Ccu("merge", "-i", F("roots.pem"), "-o", F("roots2.pem")));
        Assert.Equal(ReadPem("roots.pem").Select(x => x.Thumbprint), ReadPem("roots2.pem").Select(x => x.Thumbprint));

        // A missing second input stops the merge with -100 before any output exists, even though
        // the first input loaded.
        Assert.Equal(-100, Ccu("merge", "-i", F("a.pem"), "-i", F("missing.pem"), "-o", F("none.pem")));
        Assert.False(File.Exists(F("none.pem")));
    }

    [Fact]
    public void ListPrintsNamesAndJson()
    {
        Assert.Equal(0, Ccu("list", "ekeyusage"));
        // Combined extended usages are listed joined with ' | '.
        Assert.Contains("ServerAuthentication | ClientAuthentication", Output);
        Assert.Equal(0, Ccu("list", "algorithms", "--output", "json"));
        Assert.Contains("AES_256-CFB", Output);
        Assert.Equal(0, Ccu("list"));

        // A factory the caller hands in stays usable after the commands and the output are done.
        using var factory = new LoggerFactory();
        // Two CertManagers sharing one caller-owned factory must leave it undisposed. The
        // CreateLogger call below would throw on a disposed factory.
        Assert.Equal(0, new CertManager(factory).Start(["list", "algorithms"]));
        Assert.Equal(0, new CertManager(factory).Start(["list", "algorithms", "--output", "json"]));
        factory.CreateLogger("after");
    }

    [Fact]
    public void HelpAndUnknownOption()
    {
        // With no arguments, help lists every command and the exit code is 0.
        Assert.Equal(0, Ccu());
        foreach (var command in new[] { "self-signed", "csr", "win-store", "info", "convert", "verify", "sign", "list", "merge" })
        {
            Assert.Contains(command, Output);
        }

        // An unknown option gives -105.
        Assert.Equal(-105, Ccu("info", "--bogus"));
    }
}
