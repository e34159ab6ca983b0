/*
 * Calls helpers of the tool directly, some on files made by the base class's command runs, and
 * checks each one against a small worked case.
 */
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The rules the jobs rest on: chain order, output type, unique export names, common names.
/// </summary>
public class CertificateRuleTests : CcuTestBase
{
    [Fact]
    public void OrderChainPutsLeafFirst()
    {
        SignedByCA();
        var parser = new X509CertificateParser();
        var leafAndCA = parser.ReadCertificates(File.ReadAllBytes(F("signed.pem"))).Cast<X509Certificate>().ToList();

        // The CA is passed first and the leaf second; ordering must put the leaf back in front,
        // matching the file's order.
        var ordered = CertificatePackageExtensions.OrderChain(new BChainCollection([leafAndCA[1], leafAndCA[0]]));

        Assert.Equal(leafAndCA, ordered);
    }

    [Fact]
    public void OutputTypeFollowsOptionThenExtension()
    {
        using var run = new RunCertificateConvert(NullLoggerFactory.Instance);
        FileCertificateType? TypeOf(string file, string option = null)
        {
            var package = new CertificatePairPackage(file, null, null) { Expectation = { ExpectedOutputTypeStr = option } };
            Assert.True(run.EnsureTargetCertificateType(package, out _));
            return package.Expectation.ExpectedOutputType;
        }

        // The extension is matched without regard to case (.P12 gives Pfx), an unknown one such as
        // .bin falls back to Pem, and an explicit option outweighs the extension.
        Assert.Equal(FileCertificateType.Pfx, TypeOf("out.P12"));
        Assert.Equal(FileCertificateType.Pem, TypeOf("out.crt"));
        Assert.Equal(FileCertificateType.Pem, TypeOf("out.bin"));
        Assert.Equal(FileCertificateType.Pfx, TypeOf("out.pem", "PFX"));
    }

    [Fact]
    public void UniqueFileNameNumbersTakenNames()
    {
        Assert.Equal(F("site.pem"), FileExtensions.CreateUniqueFileName(Dir, "site.pem"));
        File.WriteAllText(F("site.pem"), string.Empty);
        // Once site.pem exists, the next name gets _1, and a leading '*.' is dropped from the
        // name.
        Assert.Equal(F("site_1.pem"), FileExtensions.CreateUniqueFileName(Dir, "*.site.pem"));
        Assert.Equal(F("site_1.pem"), FileExtensions.CreateUniqueFileName(Dir, "site.pem", changeExt: false));
    }

    [Fact]
    public void SubStringRangeFindsEndRightAfterStart()
    {
        // An end marker right after the start gives an empty string, and so does a start marker at
        // the very end of the text.
        Assert.Equal(string.Empty, "CN=,O=x".SubStringRange("CN=", ","));
        Assert.Equal(string.Empty, "O=x,CN=".SubStringRange("CN=", ","));
    }
}
