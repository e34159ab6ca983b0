/*
 * Loads certificate chains, certificate requests and key pairs from PEM or PKCS#12 files by trying
 * several readers in turn, and saves a certificate back as PEM or PFX. The public loaders first
 * try the readers that match the file extension, recording which readers that attempt used, then
 * fall back to the readers not yet tried. Each reader catches its own failures and reports false,
 * except that PKCS#12 password errors are rethrown to the caller. Results come back through out
 * parameters, left as an empty chain and null key or request when nothing matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CertificatesTool.Data;
using Certificates.BouncyCastle;
using Certificates.Extensions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Extensions;

public static class PemOrPfxFileExtensions
{
    /// <summary>
    /// Lower-case extensions that IsPfxExtension compares against.
    /// </summary>
    private static readonly string[] PfxExtensions = [".pfx", ".p12"];

    /// <summary>
    /// Returns true at the first reader that succeeds, in the order: extension match, PEM
    /// certificates, PKCS#12 store, PEM private key, PEM request; a missing file returns false with
    /// empty outputs.
    /// </summary>
    public static bool TryGetAnyCert(
        this string file,
        IPasswordFinder? password,
        out BChainCollection bChain,
        out Pkcs10CertificationRequest? csr,
        out AsymmetricCipherKeyPair? keyPair)
    {
        bChain = BChainCollection.Empty;
        csr = null;
        keyPair = null;

        if (!File.Exists(file)) return false;

        // The extension attempt sets these flags so the fallbacks below do not read the same file
        // the same way twice.
        bool isTriedByBouncy = false;
        bool isTriedByWindows = false;
        bool isTriedCSR = false;
        bool isTriedKeyPair = false;

        if (Path.HasExtension(file))
        {
            if (TryGetCertAccordingExtension(file, password, ref bChain, ref csr, ref keyPair, ref isTriedByBouncy,
                    ref isTriedByWindows, ref isTriedCSR, ref isTriedKeyPair))
            {
                return true;
            }
        }

        if (!isTriedByBouncy && TryGetPemCertificates(file, password, out bChain, out keyPair))
        {
            return true;
        }

        if (!isTriedByWindows && TryGetCertificates(file, password, out bChain, out keyPair))
        {
            return true;
        }

        if (!isTriedKeyPair && TryGetPemPrivateKey(file, password, out keyPair))
        {
            return true;
        }

        if (!isTriedCSR && TryGetPemCSR(file, password, out csr))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Succeeds as soon as any reader has produced a key pair, even when that reader returned
    /// false; certificate requests are read only during the extension attempt and never as a
    /// fallback.
    /// </summary>
    public static bool TryGetKeyPair(
        this string file,
        IPasswordFinder? password,
        out AsymmetricCipherKeyPair? keyPair)
    {
        BChainCollection bChain = BChainCollection.Empty;
        Pkcs10CertificationRequest? csr = null;
        keyPair = null;

        if (!File.Exists(file)) return false;

        bool isTriedByBouncy = false;
        bool isTriedByWindows = false;
        bool isTriedCSR = false;
        bool isTriedKeyPair = false;

        // Precedence groups this as (extension present and extension readers succeeded) or a key
        // pair already set.
        if (Path.HasExtension(file) && (TryGetCertAccordingExtension(file, password, ref bChain, ref csr, ref keyPair,
                ref isTriedByBouncy,
                ref isTriedByWindows, ref isTriedCSR, ref isTriedKeyPair))
            || keyPair != null)
        {
            return true;
        }

        if (!isTriedByBouncy)
        {
            if (TryGetPemCertificates(file, password, out bChain, out keyPair) || keyPair != null)
            {
                return true;
            }
        }

        if (!isTriedByWindows)
        {
            if (TryGetCertificates(file, password, out bChain, out keyPair) || keyPair != null)
            {
                return true;
            }
        }

        if (!isTriedKeyPair)
        {
            if (TryGetPemPrivateKey(file, password, out keyPair) || keyPair != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks readers by the lower-cased extension; an unknown extension tries nothing and leaves
    /// every flag false, so the caller's fallbacks run all their readers.
    /// </summary>
    private static bool TryGetCertAccordingExtension(
        string file,
        IPasswordFinder? password,
        ref BChainCollection bChain,
        ref Pkcs10CertificationRequest? csr,
        ref AsymmetricCipherKeyPair? keyPair,
        ref bool isTriedByBouncy,
        ref bool isTriedByWindows,
        ref bool isTriedCSR,
        ref bool isTriedKeyPair)
    {
        if (!Path.HasExtension(file))
        {
            return false;
        }

        switch (Path.GetExtension(file)
                    .ToLower())
        {
            case ".csr":

                isTriedCSR = true;
                if (TryGetPemCSR(file, password, out csr))
                {
                    return true;
                }

                break;

            case ".key":

                isTriedKeyPair = true;
                if (TryGetPemPrivateKey(file, password, out keyPair))
                {
                    return true;
                }

                break;

            case ".crt":
            case ".pem":

                isTriedByBouncy = true;
                isTriedKeyPair = true;
                // A key found alongside the PEM certificates counts as success even with no
                // certificates; otherwise the PKCS#12 reader is tried on the same file.
                if (TryGetPemCertificates(file, password, out bChain, out keyPair) || keyPair != null)
                {
                    return true;
                }

                if (TryGetCertificates(file, password, out bChain, out keyPair))
                {
                    return true;
                }

                break;

            case ".pfx":
            case ".p12":

                isTriedByWindows = true;
                if (TryGetCertificates(file, password, out bChain, out keyPair))
                {
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Turns a null result or any exception from the PEM key loader into false with a null key.
    /// </summary>
    private static bool TryGetPemPrivateKey(string file, IPasswordFinder? password, out AsymmetricCipherKeyPair? keyPair)
    {
        keyPair = null;

        try
        {
            keyPair = PEMFileExtensions.LoadPrivateKeyPEM(file, password);

            if (keyPair is null)
            {
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Same pattern as the key reader, applied to a PEM certificate request.
    /// </summary>
    private static bool TryGetPemCSR(string file, IPasswordFinder? password, out Pkcs10CertificationRequest? csr)
    {
        csr = null;

        try
        {
            csr = PEMFileExtensions.LoadCSRfromPEM(file, password);

            if (csr is null)
            {
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when at least one certificate was read, though the loader's key pair is passed
    /// out even then; an exception resets both outputs.
    /// </summary>
    private static bool TryGetPemCertificates(
        string file,
        IPasswordFinder? password,
        out BChainCollection chain,
        out AsymmetricCipherKeyPair? keyPair)
    {
        try
        {
            chain = PEMFileExtensions.LoadPemCertificates(file, password, out keyPair)
                .ToBChain();
            return (chain != null && chain.Count > 0);
        }
        catch (Exception)
        {
            chain = Data.BChainCollection.Empty;
            keyPair = null;
            return false;
        }
    }

    /// <summary>
    /// Reads a PKCS#12 store into a chain that starts with the first certificate seen and continues
    /// with the rest of its chain, plus a key pair built from the first key entry.
    /// </summary>
    private static bool TryGetCertificates(
        string file,
        IPasswordFinder? password,
        out BChainCollection chain,
        out AsymmetricCipherKeyPair? keyPair)
    {
        keyPair = null;
        X509Certificate? bCertificate = null;
        List<X509Certificate> bChain = [];
        chain = Data.BChainCollection.Empty;
        List<X509Certificate> orderedChain = [];
        AsymmetricKeyEntry? privateKey = null;
        bool foundPrivateKey = false;
        bool foundBCertificate = false;
        bool foundChain = false;

        try
        {
            Pkcs12Store store = PFXFileExtensions.LoadPfx(file, password);
            List<X509Certificate> unorderedChain = [];

            // Walks aliases in store order, taking the first key entry as the private key and the
            // first key or certificate entry as the leaf; the loop stops once key, leaf and stored
            // chain are all found.
            foreach (string? alias in store.Aliases.Cast<string?>())
            {
                bool isKeyEntry = store.IsKeyEntry(alias);
                if (!foundPrivateKey && isKeyEntry)
                {
                    foundPrivateKey = true;
                    privateKey = store.GetKey(alias!);
                }

                if (isKeyEntry || store.IsCertificateEntry(alias))
                {
                    X509CertificateEntry ent = store.GetCertificate(alias!)!;
                    if (!foundBCertificate)
                    {
                        foundBCertificate = true;
                        bCertificate = ent.Certificate;
                        orderedChain.Add(bCertificate);
                        // When the store holds a chain for the leaf's alias, the list is replaced
                        // by that chain minus every entry whose subject matches the leaf's, which
                        // drops the leaf so it is not added twice below.
                        X509CertificateEntry[]? bEntries = store.GetCertificateChain(alias);

                        if (bEntries is null)
                        {
                            continue;
                        }

                        foundChain = true;
                        orderedChain = bEntries.Select(x => x.Certificate)
                            .Where(x => !x.SubjectDN.Equivalent(bCertificate.SubjectDN))
                            .ToList();
                    }
                    else
                    {
                        // Without a stored chain, later certificate entries are kept in store
                        // order and become the rest of the chain.
                        if (!foundChain)
                        {
                            unorderedChain.Add(ent.Certificate);
                        }
                    }
                }

                if (foundPrivateKey && foundBCertificate && foundChain)
                {
                    break;
                }
            }

            if (!foundChain)
            {
                orderedChain = unorderedChain;
            }

            if (bCertificate is not null)
            {
                bChain.Add(bCertificate);
            }

            bChain.AddRange(orderedChain);

            // With a leaf, the pair uses the leaf's public key; otherwise it is derived from the
            // private key alone.
            if (privateKey is not null)
            {
                keyPair = bCertificate != null
                    ? new AsymmetricCipherKeyPair(bCertificate.GetPublicKey(), privateKey.Key)
                    : AsymmetricCipherKeyPairExtensions.GetKeyPairFromPrivateKey(privateKey.Key);
            }

            chain = bChain.ToBChain();
        }
        catch (PasswordException)
        {
            // Password failures propagate instead of being reported as an unreadable file; an
            // IOException is rethrown too when its message starts with the keystore-password text,
            // and any other failure returns false with an empty chain.
            throw;
        }
        catch (IOException ioe)
        {
            if (ioe.Message.StartsWith("password supplied for keystore"))
            {
                throw;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes PFX when asked, with an empty chain if none is given; otherwise writes PEM, embedding
    /// the private key unless a key file path is given, in which case the certificate is written
    /// without the key and the key goes to that file.
    /// </summary>
    public static void SaveByExtension(this X509Certificate bCert, string file, FileCertificateType ext,
        ICollection<X509Certificate>? bChain, IPasswordFinder password, string encryptAlgorithm,
        AsymmetricKeyParameter? privateKey = null, string? keyFile = null)
    {
        if (bCert == null)
        {
            throw new ArgumentNullException(nameof(bCert));
        }

        if (ext == FileCertificateType.Pfx)
        {
            bChain ??= [];
            bCert.StorePFX(file, privateKey, bChain, password);
            return;
        }

        if (string.IsNullOrEmpty(keyFile))
        {
            bCert.SavePEM(file, bChain, privateKey, password, encryptAlgorithm);
            return;
        }

        bCert.SavePEM(file, bChain, null, password, encryptAlgorithm);
        privateKey.SaveKeyPEM(keyFile, password, encryptAlgorithm);
    }

    /// <summary>
    /// Compares the lower-cased extension, so "cert.P12" gives ".p12" and matches.
    /// </summary>
    public static bool IsPfxExtension(string path)
    {
        var ext = GetExtension(path);
        return PfxExtensions.Any(x => ext == x);
    }

    /// <summary>
    /// Invariant lower-casing keeps the extension comparison independent of the current culture.
    /// </summary>
    public static string GetExtension(this string path)
    {
#pragma warning disable CA1304
        return Path.GetExtension(path)
            .ToLowerInvariant();
#pragma warning restore CA1304
    }
}
