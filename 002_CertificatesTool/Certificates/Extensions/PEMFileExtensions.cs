/*
 * Loads and saves PEM and PFX files through BouncyCastle. Every PEM load reads all objects of the
 * file once with ReadPemObjects, then picks certificates, a request or a key pair out of that list
 * by type. Every PEM write goes through WritePem, which encrypts only when both a non-empty
 * password and an algorithm name are given. ToPemString calls it with neither, so its text is
 * never encrypted.
 */
using Certificates.BouncyCastle;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Certificates.Extensions;

public static class PEMFileExtensions
{
    /// <summary>
    /// Every PEM object of the file, encrypted ones read with the password.
    /// </summary>
    private static List<object> ReadPemObjects(string file, IPasswordFinder password)
    {
        var objects = new List<object>();
        using var reader = new StreamReader(file);
        var pemReader = new PemReader(reader, password);
        object obj;
        // ReadObject returns null at the end of the file, which ends the loop.
        while ((obj = pemReader.ReadObject()) != null)
        {
            objects.Add(obj);
        }

        return objects;
    }

    private static AsymmetricCipherKeyPair FindKeyPair(IEnumerable<object> objects)
    {
        // A complete key pair in the file is preferred. Otherwise the first private key is used
        // and its public half computed; public-only keys are skipped by IsPrivate. The result is
        // null when neither is present.
        return objects.OfType<AsymmetricCipherKeyPair>().FirstOrDefault()
            ?? objects.OfType<AsymmetricKeyParameter>().Where(x => x.IsPrivate)
                .Select(AsymmetricCipherKeyPairExtensions.GetKeyPairFromPrivateKey).FirstOrDefault();
    }

    public static AsymmetricCipherKeyPair LoadPrivateKeyPEM(string file, IPasswordFinder password)
    {
        return FindKeyPair(ReadPemObjects(file, password));
    }

    public static Pkcs10CertificationRequest LoadCSRfromPEM(string file, IPasswordFinder password)
    {
        // Null when the file holds no request.
        return ReadPemObjects(file, password).OfType<Pkcs10CertificationRequest>().FirstOrDefault();
    }

    /// <summary>
    /// The certificates of the file in their order, and its private key if it holds one.
    /// </summary>
    public static IList<X509Certificate> LoadPemCertificates(string file, IPasswordFinder password, out AsymmetricCipherKeyPair keyPair)
    {
        var objects = ReadPemObjects(file, password);
        // The key pair and the certificates come from the same object list, so the file is read
        // only once.
        keyPair = FindKeyPair(objects);
        return objects.OfType<X509Certificate>().ToList();
    }

    /// <summary>
    /// Writes one object (certificate, key, request) as PEM, a key encrypted when a password and
    /// an algorithm are given.
    /// </summary>
    public static void SavePEM(object obj, string file, IPasswordFinder password, string algorithm)
    {
        using var writer = new StreamWriter(file, append: false);
        WritePem(writer, obj, password, algorithm);
    }

    internal static void WritePem(TextWriter writer, object obj, IPasswordFinder password, string algorithm)
    {
        var pemWriter = new PemWriter(writer);
        var pwd = password?.GetPassword();
        // Both conditions must hold; an empty password or a missing algorithm writes plain PEM. A
        // name such as "AES_256-CFB" is converted to "AES-256-CFB" first.
        if (pwd is { Length: > 0 } && !string.IsNullOrEmpty(algorithm))
        {
            pemWriter.WriteObject(obj, PemAlgorithmUtilities.ToDekAlgorithmName(algorithm), pwd, new SecureRandom());
        }
        else
        {
            pemWriter.WriteObject(obj);
        }
    }

    internal static string ToPemString(object obj, bool stripHeaders)
    {
        using var writer = new StringWriter();
        WritePem(writer, obj, null, null);
        var pem = writer.ToString();
        if (!stripHeaders)
        {
            return pem;
        }

        // Splitting on '\n' with TrimEntries also drops each '\r'. The "-----" header and footer
        // lines are removed, and the rest is joined into one base64 string without line breaks.
        return string.Concat(pem.Split('\n', StringSplitOptions.TrimEntries).Where(line => !line.StartsWith("-----")));
    }
}

public static class PFXFileExtensions
{
    public static Pkcs12Store LoadPfx(string file, IPasswordFinder password)
    {
        using var stream = File.OpenRead(file);
        // A null finder, or a finder holding no password, opens the store with an empty password.
        return new Pkcs12Store(stream, password?.GetPassword() ?? []);
    }
}

public static class CertificateSigningRequestExtensions
{
    public static string ToPemString(this Pkcs10CertificationRequest csr, bool stripHeaders)
    {
        return PEMFileExtensions.ToPemString(csr, stripHeaders);
    }
}
