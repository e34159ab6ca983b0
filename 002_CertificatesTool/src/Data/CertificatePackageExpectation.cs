/*
 * Holds settable expectations about a certificate package: the expected formats of the main and
 * key files, which parts are required, whether it is input, and the overwrite and verification
 * switches.
 */
namespace CertificatesTool.Data;

public class CertificatePackageExpectation
{
    public FileFormat ExpectedMainFileFormat { get; set; }

    public FileFormat ExpectedPrivateKeyFileFormat { get; set; }

    public bool IsMainFileRequired { get; set; }

    public bool IsPrivateKeyRequired { get; set; }

    public bool IsInput { get; set; }

    public bool SkipVerification { get; set; }

    public bool IsCARequired { get; set; }

    public bool AllowOverwrite { get; set; }

    public string? ExpectedOutputTypeStr { get; set; }

    public string? ExpectedOutputTypeParamName { get; set; }

    public FileCertificateType? ExpectedOutputType { get; set; }
}
