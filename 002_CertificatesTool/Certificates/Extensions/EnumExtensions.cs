using Org.BouncyCastle.Asn1.X509;

namespace Certificates.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Names of the flags set in the value.
    /// </summary>
    public static IEnumerable<string> ToStringList<T>(this T value) where T : struct, Enum
    {
        return Enum.GetValues<T>()
            .Where(flag => Convert.ToInt64(flag) != 0 && value.HasFlag(flag))
            .Select(flag => flag.ToString());
    }

    /// <summary>
    /// Parses comma-separated flag names, case-insensitively, into value; false on an unknown name
    /// (value is then left as it was).
    /// </summary>
    public static bool TryParseEnumInt32FlagsList<T>(this string list, ref T value) where T : struct, Enum
    {
        int flags = 0;
        foreach (var name in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Enum.TryParse(name, ignoreCase: true, out T flag) || !Enum.IsDefined(flag))
            {
                return false;
            }

            flags |= Convert.ToInt32(flag);
        }

        value = (T)Enum.ToObject(typeof(T), flags);
        return true;
    }
}

public static class XNameExtensions
{
    /// <summary>
    /// The common name, or the whole name when it has none.
    /// </summary>
    public static string GetCN(this X509Name name)
    {
        return name.GetValueList(X509Name.CN).Cast<string>().FirstOrDefault() ?? name.ToString();
    }
}
