/*
 * Registers the key subcommand, which checks whether a certificate file and a private-key file
 * belong together. The execute callback wraps each file in its own CertificatePairPackage, and
 * each package gets its own password-file option. Both packages go to
 * RunCertificateVerifyKeyMatchCertificate together with the shared CommandLineContext, and its
 * result becomes the exit code. If either file is missing, the callback prints help and returns
 * InputParametersMismatch.
 */
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_VerifyKeyMatchCertificate : CmdCommandBase
{
    public const string CommandName = "key";
    CommandOption _inCrt;
    CommandOption _inKey;
    CommandOption _crtPassword;
    CommandOption _keyPassword;

    public CmdCommand_VerifyKeyMatchCertificate(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
            CommandName,
            cfg =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Verify certificate matches a private key";
                _inCrt = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "verify", false);
                _inKey = StandardCommandOptionsSet.CreateOption_Key(cfg, string.Empty, ".pem | .pfx", string.Empty, string.Empty);
                // The two password options come from the same helper and are told apart by the
                // last argument: one is for the certificate and one is for the key.
                _crtPassword = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the certificate", "c");
                _keyPassword = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the key", "k");
                base.ConfigureCommonOptions(cfg);
            },
            ThrowOnError)
           .OnExecute(() =>
           {
               CommonCommandsExecute();
               if (_inCrt.HasValue() && _inKey.HasValue())
               {
                   using var loggerFactory = CreateLoggerFactory(LogLevel);

                   // The certificate package leaves the key slot null and requires only the main
                   // file. If its password option is omitted, Value() is null, so the package gets
                   // no password path.
                   var inCrt =
                       new CertificatePairPackage(inFile: _inCrt.Value(), inKey: null,
                                                   pwdPath: _crtPassword.Value(),
                                                   pwdAlgorithm: null)
                       {
                           MainFileCmdParameterName = _inCrt.LongName.AsParam(),
                           PasswordParameterName = _crtPassword.LongName.AsParam(),
                           Expectation =
                           {
                               IsInput = true,
                               IsMainFileRequired = true
                           }
                       };

                   // The key package mirrors the certificate package: it has no main file, puts
                   // the key path in the key slot, and sets IsPrivateKeyRequired instead of
                   // IsMainFileRequired. Neither package sets an algorithm, and both are marked
                   // IsInput.
                   var inKey =
                       new CertificatePairPackage(inFile: null, inKey: _inKey.Value(),
                                                   pwdPath: _keyPassword.Value(),
                                                   pwdAlgorithm: null)
                       {
                           PrivateKeyCmdParameterName = _inKey.LongName.AsParam(),
                           PasswordParameterName = _keyPassword.LongName.AsParam(),
                           Expectation =
                           {
                               IsInput = true,
                               IsPrivateKeyRequired = true
                           }
                       };

                   var args = new VerifyKeyMatchCertificateArgs
                   {
                       InCertificate = inCrt,
                       InKey = inKey
                   };

                   var op = new RunCertificateVerifyKeyMatchCertificate(loggerFactory);
                   return op.VerifyAndReturnExitCode(args, CommandLineContext);
               }

               cmdApp.ShowHelp(CommandName);
               return WellKnownExitCodes.InputParametersMismatch;
           });

        return this;
    }
}
