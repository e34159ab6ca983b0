/*
 * Typed entry that adds the described certificate object to the base fields.
 */
namespace CertificatesTool.Data.Response.Generic
{
    public class X509CertificateEntryInfoJson<T> : CertificatesTool.Data.Response.X509CertificateEntryInfoJson where T : class
    {
        public T Certificate { get; set; }
    }
}
