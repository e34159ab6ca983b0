using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

namespace Certificates.Extensions;

public static class AsymmetricCipherKeyPairExtensions
{
    /// <summary>
    /// True when the certificate's public key is the one of the private key; the public half is
    /// computed from the private key, so a pair put together from a certificate is checked too.
    /// </summary>
    public static bool VerifyKeyMatchCertificate(this AsymmetricCipherKeyPair keyPair, X509Certificate certificate)
    {
        return GetKeyPairFromPrivateKey(keyPair.Private).Public.Equals(certificate.GetPublicKey());
    }

    /// <summary>
    /// Computes the public key of an RSA or EC private key.
    /// </summary>
    public static AsymmetricCipherKeyPair GetKeyPairFromPrivateKey(AsymmetricKeyParameter privateKey)
    {
        AsymmetricKeyParameter publicKey = privateKey switch
        {
            RsaPrivateCrtKeyParameters rsa => new RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent),
            ECPrivateKeyParameters ec when ec.PublicKeyParamSet != null
                => new ECPublicKeyParameters(ec.AlgorithmName, ec.Parameters.G.Multiply(ec.D).Normalize(), ec.PublicKeyParamSet),
            ECPrivateKeyParameters ec => new ECPublicKeyParameters(ec.AlgorithmName, ec.Parameters.G.Multiply(ec.D).Normalize(), ec.Parameters),
            _ => throw new NotSupportedException($"Key type is not supported: {privateKey.GetType().Name}")
        };

        return new AsymmetricCipherKeyPair(publicKey, privateKey);
    }
}

public static class AsymmetricKeyParameterExtensions
{
    /// <summary>
    /// Writes the key as PEM, encrypted when a password and an algorithm are given.
    /// </summary>
    public static void SaveKeyPEM(this AsymmetricKeyParameter key, string file, IPasswordFinder password, string algorithm)
    {
        PEMFileExtensions.SavePEM(key, file, password, algorithm);
    }

    public static string ToPemString(this AsymmetricKeyParameter key, bool stripHeaders)
    {
        return PEMFileExtensions.ToPemString(key, stripHeaders);
    }
}
