using Org.BouncyCastle.OpenSsl;

namespace Certificates.BouncyCastle;

/// <summary>
/// Hands a password to BouncyCastle's readers; a null password means none.
/// </summary>
public class PasswordFinder : IPasswordFinder
{
    private readonly string _password;

    public PasswordFinder(string password)
    {
        _password = password;
    }

    public char[] GetPassword() => _password?.ToCharArray();
}

/// <summary>
/// The password is the first line of the file, read when the finder is made.
/// </summary>
public class FilePasswordFinder : PasswordFinder
{
    public FilePasswordFinder(string file) : base(File.ReadLines(file).FirstOrDefault() ?? string.Empty)
    {
    }
}
