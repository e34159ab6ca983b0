/*
 * Turns the char array from a BouncyCastle password finder into a string for string-based APIs.
 */
#region USING

using CertificatesTool.Operation;
using Org.BouncyCastle.OpenSsl;

#endregion

namespace CertificatesTool.Extensions
{
    public static class PasswordFinderExtensions
    {
        public static string GetPasswordAsString(this IPasswordFinder pwd)
        {
            return new string(pwd.GetPassword());
        }
    }
}
