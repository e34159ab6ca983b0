/*
 * Registers the tool's command-line options on a CommandLineApplication. Each factory adds one
 * option through Option and returns its CommandOption handle, which a command reads after parsing.
 * Factories fix the flag templates and help texts, and some take prefixes or postfixes so one
 * option kind can be added twice to a command under distinct names. Defaults quoted in help texts,
 * such as 90 days or SHA256WITHRSA, are only text here; nothing in this class applies them.
 */
using Microsoft.Extensions.CommandLineUtils;
using System;

namespace CertificatesTool.CmdCommand
{
    public static class StandardCommandOptionsSet
    {
        public static CommandOption CreateOption_InputCertificate(CommandLineApplication cmdApp, string certificatePurpose,
            bool replaceWholePurpose = false)
        {
            // With replaceWholePurpose the caller's text is the whole description; otherwise
            // "sign" becomes "Certificate to sign (.pem | .pfx)".
            string description = replaceWholePurpose ? certificatePurpose : $"Certificate to {certificatePurpose} (.pem | .pfx)";
            return cmdApp.Option("-f | --in <file>", description, CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_Key(CommandLineApplication cmdApp, string keyPurpose,
            string extensionOverride = ".pem | .pfx", string prefixShort = "", string prefixLong = "")
        {
            // A null or empty override shows ".key", while omitting the argument keeps ".pem |
            // .pfx".
            string extension = string.IsNullOrEmpty(extensionOverride) ? ".key" : $"{extensionOverride}";
            return cmdApp.Option($"-{prefixShort}k | --{prefixLong}key <file>", $"Key file {keyPurpose} ({extension})", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_OutputCertificate(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-o | --out <file>", $"File to write certificate out (.pem | .pfx)", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_PasswordFile(CommandLineApplication cmdApp, string filePurpose, string postfix = null)
        {
            // A missing postfix leaves "-p | --pwd"; postfix "2" yields "-p2 | --pwd2", letting a
            // second password option coexist.
            string post = string.IsNullOrEmpty(postfix) ? string.Empty : $"{postfix}";
            return cmdApp.Option($"-p{post} | --pwd{post} <file>", $"File containing password to {filePurpose}", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_Algorithm(CommandLineApplication cmdApp,
            string purpose = null,
            string postfix = null)
        {
            string post = string.IsNullOrEmpty(postfix) ? string.Empty : $"{postfix}";
            // The trailing space is added only when a purpose exists, so the help reads "Algorithm
            // (required ...)" without a double space; whitespace-only purposes count as none.
            purpose = string.IsNullOrWhiteSpace(purpose) ? string.Empty : $"{purpose} ";
            return cmdApp.Option($"-a{post} | --algorithm{post} <algorithm>",
                $"Algorithm {purpose}(required when password)", CommandOptionType.SingleValue);
        }

        public static CommandOption CreateOption_Days(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-d | --days <days>", "Expiration in <days> (default: 90)", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_NotBefore(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("--notbefore <date>", "Don't be valid before <date> (default: today)", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_NotAfter(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("--notafter <date>", "Expiration date", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_CACertificate(CommandLineApplication cmdApp)
        {
            // NoValue makes this a presence-only flag, so a command checks whether it was given
            // rather than reading a value.
            return cmdApp.Option("-ca | --certificateCA", "Make certificate CA certificate (override keyUsage,eKeyUsage)", CommandOptionType.NoValue);
        }
        public static CommandOption CreateOption_Subject(CommandLineApplication cmdApp)
        {
            // The short name -s is also used by the store option, so a command registering both
            // would have two options answering to -s.
            return cmdApp.Option("-s | --subject <subject>", "Subject (ex: 'CN=*.my.com, O=My Ltd., OU=R&D, C=CZ, E=you@my.com')", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_KeyUsage(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-u | --usage <usage>", "Key usage (default: \"digitalSignature, nonRepudiation, keyEncipherment\")", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_ExtendedKeyUsage(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-e | --extendedusage <usage>", "Extended key usage (default: \"serverAuth, clientAuth\")", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_FriendlyName(CommandLineApplication cmdApp, string message = null)
        {
            // A null or empty message falls back to the default friendly-name text.
            message = string.IsNullOrEmpty(message) ? "PFX and windows certificate store require input friendly name of the certificate" : message;
            return cmdApp.Option("-n | --name <name>", message, CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_Location(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-l | --location <location>", "Certificate storage location (LocalMachine | CurrentUser)", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_Store(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-s | --store <store>",
                $"Certificate store name (AddressBook | AuthRoot | CertificateAuthority | Disallowed | My | Root | TrustedPeople | TrustedPublished)",
                CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_Thumb(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-t | --thumb <thumb>", "Thumbprint to identify certificate", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_KeyLength(CommandLineApplication cmdApp)
        {
            return cmdApp.Option("-b | --keylength <length>", "Key length (default: 1024 RSA, 256 ECDSA)", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_OutType(CommandLineApplication cmdApp)
        {
            // Help lists the enum names in declaration order, currently "Pfx | Pem", so adding a
            // FileCertificateType member updates this text automatically.
            string allowedValues = string.Join(" | ", Enum.GetNames(typeof(Data.FileCertificateType)));

            return cmdApp.Option("-ot | --outputtype <type>", $"Output file type ({allowedValues})", CommandOptionType.SingleValue);
        }
        public static CommandOption CreateOption_SigningAlgorithm(CommandLineApplication cmdApp)
        {
            // Only the help text mentions substring matching; this method just registers the
            // option.
            return cmdApp.Option("-sa | --signingalgorithm <algorithm>",
                "Name (or substring) of the algorithm (default: SHA256WITHRSA)",
                CommandOptionType.SingleValue);
        }
    }
}
