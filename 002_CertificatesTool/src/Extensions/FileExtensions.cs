/*
 * Builds a path in a folder that does not clash with an existing file by removing characters the
 * platform forbids in file names and adding a numeric suffix until no file exists at that path.
 * The forbidden characters are read once, in the static constructor.
 */
#region USING

using System;
using System.IO;
using CertificatesTool.Operation;

#endregion

namespace CertificatesTool.Extensions
{
    public static class FileExtensions
    {
        private static readonly char[] _invalidFileCharacters;
        /// <summary>
        /// The loop checks the plain name and then name_1 through name_998; building name_999
        /// raises i to 1000 and throws before that path is checked.
        /// </summary>
        public const int MaxAllowedFileIndexLimit = 999;

        static FileExtensions()
        {
            _invalidFileCharacters = Path.GetInvalidFileNameChars();
        }

        public static string RemoveFileInvalidCharacters(this string fileName)
        {
            return fileName.RemoveCharacters(_invalidFileCharacters);
        }

        public static string CreateUniqueFileName(string path, string file, bool changeExt = true)
        {
            // The extension is read from the given name, so with changeExt the same extension is
            // put back on.
            var ext = Path.GetExtension(file).Trim('.');

            return CreateUniqueFileName(path, file, ext, changeExt);
        }

        public static string CreateUniqueFileName(string path, string file, string ext, bool changeExt = true)
        {
            // With changeExt false, the extension comes from the given name, so "a.b.pem" gives
            // "pem".
            ext = changeExt ? ext : Path.GetExtension(file).TrimStart('.');

            file = Path.GetFileNameWithoutExtension(file);

            // Leading '*' and '.' are trimmed after sanitizing, so a name such as "*.example.org"
            // does not start with a dot or wildcard.
            var sanitizedOriginalFileName = file.RemoveFileInvalidCharacters().TrimStart('*', '.');

            string newFile;

            var i = 0;

            do
            {
                // Candidates run "a.pem", "a_1.pem", "a_2.pem" and so on until File.Exists is
                // false.
                var nextEnumeratedFileName = i == 0 ? sanitizedOriginalFileName : $"{sanitizedOriginalFileName}_{i}";
                            nextEnumeratedFileName = nextEnumeratedFileName + "." + ext;
                var fileToMatch = changeExt ? Path.ChangeExtension(nextEnumeratedFileName, ext) : nextEnumeratedFileName;

                newFile = Path.Combine(path, fileToMatch);
                i++;

                if (i > MaxAllowedFileIndexLimit)
                {
                    throw new InvalidOperationException("Creating new file name for crt failed");
                }
            } while (File.Exists(newFile));

            return newFile;
        }
    }
}
