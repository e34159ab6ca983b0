using System.Security.Cryptography.X509Certificates;

namespace Certificates.Operation.Windows;

/// <summary>
/// The 'Windows Certificate Storage' through .NET's X509Store (on Linux the CurrentUser stores are
/// files of the user's .NET folder; LocalMachine is read-only).
/// </summary>
public static class WindowsCertificateStorage
{
    /// <summary>
    /// Lazy: the store is opened and read each time the sequence is enumerated.
    /// </summary>
    public static IEnumerable<X509Certificate2> GetAllStorageCertificates(StoreName storeName, StoreLocation storeLocation)
    {
        using var store = new X509Store(storeName, storeLocation);
        store.Open(OpenFlags.ReadOnly);
        foreach (var cert in store.Certificates)
        {
            yield return cert;
        }
    }

    public static void InstallCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
    {
        using var store = new X509Store(storeName, storeLocation);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }
}

public static class CertificateChain
{
    /// <summary>
    /// Builds the chain of the certificate with the system's stores; true when it is valid. The
    /// elements start with the certificate itself.
    /// </summary>
    public static bool GetChainWithValidation(X509Certificate2 certificate, X509RevocationMode revocationMode, X509RevocationFlag revocationFlag,
                                              X509VerificationFlags verificationFlags, out X509ChainElement[] chainElements)
    {
        var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = revocationMode;
        chain.ChainPolicy.RevocationFlag = revocationFlag;
        chain.ChainPolicy.VerificationFlags = verificationFlags;
        var isValid = chain.Build(certificate);
        chainElements = chain.ChainElements.ToArray();
        return isValid;
    }
}
