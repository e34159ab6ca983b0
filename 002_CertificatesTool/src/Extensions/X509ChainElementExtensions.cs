/*
 * Logs one line per chain element with its common name, thumbprint, status texts and status flag
 * names.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Certificates.Extensions;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.Extensions;

public static class X509ChainElementExtensions
{
    public static void DisplayValidationElementInfo(this X509ChainElement e, int level, ILogger log, EventId eventId)
    {
        string certName = e.Certificate.GetFriendlyNameOrCommonName();
        string thumb = e.Certificate.Thumbprint;
        string status = string.Join(" | ", e.ChainElementStatus.Select(s => s.StatusInformation));
        var statusFlags = e.ChainElementStatus
            .Select(x => x.Status)
            .Select(x => string.Join(" | ", x.ToStringList()));
        string states = string.Join(" ; ", statusFlags);
        // Level 0 gets a branch marker, while every deeper level gets the same indented end
        // marker, so depth beyond one is not shown.
        string indent = "├─";
        if (level > 0)
        {
            indent = "".PadLeft(2) + "└─";
        }

        log.LogInformation(eventId, "{indent}cert: {certname}, thumbprint: {thumbprint}, info: {info}, states: {states}",
            indent, certName, thumb, status, states);
    }
}
