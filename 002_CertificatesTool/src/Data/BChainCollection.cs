/*
 * Wraps a list of BouncyCastle certificates as a read-only chain, with one shared empty instance
 * built once in the static constructor.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Data;

public class BChainCollection : ReadOnlyCollection<X509Certificate>
{
    public static BChainCollection Empty { get; }

    static BChainCollection()
    {
        Empty = new BChainCollection([]);
    }

    public BChainCollection(IList<X509Certificate> list) : base(list)
    {
    }
}
