/*
 * Lets any certificate list be wrapped as a read-only chain with a fluent call.
 */
using System.Collections.Generic;
using Org.BouncyCastle.X509;

namespace CertificatesTool.Data;

public static class BChainCollectionExtensions
{
    public static BChainCollection ToBChain(this IList<X509Certificate> list)
    {
        return new BChainCollection(list);
    }
}
