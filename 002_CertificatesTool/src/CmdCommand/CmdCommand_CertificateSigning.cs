/*
 * Registers the "sign" subcommand, which signs a CSR or certificate with an issuer and writes the
 * result, optionally encrypted and with a chain. The configuration lambda fills the option fields.
 * On execution the raw option values are packed into CertificatePairPackage objects for the input,
 * issuer, intermediates and output. These are combined with validity settings and flags into
 * SignCertificateArgs and handed to RunCertificateSigning. Each package records which option
 * supplied its file through LongName.AsParam(), along with what it is expected to contain. Without
 * both --out and --issuer, help is shown and InputParametersMismatch is returned.
 */
using System.Collections.Generic;
using System.Linq;
using CertificatesTool.Data;
using CertificatesTool.Extensions;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;

namespace CertificatesTool.CmdCommand
{
	public class CmdCommand_CertificateSigning : CmdCommandBase
	{
		public const string CommandName = "sign";

		private CommandOption? _inCrt;
		private CommandOption? _inKey;
		private CommandOption? _inPwdFile;
		private CommandOption? _out;

		private CommandOption? _issuerPwd;
		private CommandOption? _issuer;
		private CommandOption? _issuerKey;
		private CommandOption? _notAfter;
		private CommandOption? _notBefore;
		private CommandOption? _days;
		private CommandOption? _outPwd;
		private CommandOption? _trust;
		private CommandOption? _outAlgorithm;
		private CommandOption? _nochain;
		private CommandOption? _chain;

		public CmdCommand_CertificateSigning(CommandLineContext commandLineContext) : base(commandLineContext)
		{
		}

		public CmdCommandBase Configure(CommandLineApplication cmdApp)
		{
			cmdApp.Command(CommandName, cfg => {
				SetStreamsFromParent(cfg, cmdApp);
				cfg.Description = "Sign certificate by issuer";

				_inCrt = StandardCommandOptionsSet.CreateOption_InputCertificate(cfg, "Certificate Signing Request (.csr)", true);
				_inKey = StandardCommandOptionsSet.CreateOption_Key(cfg, "to be included to the final chain", ".pem | .pfx");
				_inPwdFile = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt input key file");

				_issuer = cfg.Option("-i | --issuer <file>", "Issuer to sign with (.pem | .pfx)", CommandOptionType.SingleValue);
				_issuerKey = cfg.Option("-ik | --issuerkey <file>", "Issuer key - if it's not contained in the issuer certificate (.pem | .pfx) ", CommandOptionType.SingleValue);
				_issuerPwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "decrypt the issuer private key/certificate", "i");
				
				_outPwd = StandardCommandOptionsSet.CreateOption_PasswordFile(cfg, "encrypt the output certificate", "o");
				_outAlgorithm = StandardCommandOptionsSet.CreateOption_Algorithm(cfg, "to encrypt the output certificate");
				_out = cfg.Option("-o | --out <file>", "File to write signed certificate out (.pem | .pfx)", CommandOptionType.SingleValue);
				
				_notBefore = StandardCommandOptionsSet.CreateOption_NotBefore(cfg);
				_notAfter = StandardCommandOptionsSet.CreateOption_NotAfter(cfg);
				_days = StandardCommandOptionsSet.CreateOption_Days(cfg);

				_trust = cfg.Option("-t | --trusted", "Don't verify certificate and issuer certificate", CommandOptionType.NoValue);
				_nochain = cfg.Option("-nc | --nochain", "Don't put the chain of the certificates to the output", CommandOptionType.NoValue);
				// MultipleValue lets -ch be repeated, one intermediate file per occurrence; for
				// example, "-ch a.pem -ch b.pem" yields two packages.
				_chain = cfg.Option("-ch | --chain <file>", "Intermediate certificates to put into the chain (.pem | .pfx)", CommandOptionType.MultipleValue);

				ConfigureCommonOptions(cfg);
			}, ThrowOnError).OnExecute(() => {
				CommonCommandsExecute();
				// _issuer is checked here, so its later use needs no null-forgiving operator;
				// _inCrt is not part of this check.
				if (_out!.HasValue() && _issuer!.HasValue())
				{
					using ILoggerFactory loggerFactory = CreateLoggerFactory(LogLevel);
					// Each --chain file is an intermediate certificate; without the option the list
					// of intermediates is empty.
					var intermediateCertificates =
							_chain?.HasValue() ?? false
									? _chain.Values!.Select(x => new CertificatePairPackage(x, null, null, null) { MainFileCmdParameterName = _chain.LongName.AsParam() }).ToList()
									: new List<CertificatePairPackage>();

					// The input is marked as input with its main file required. Its separate key
					// and password file are optional and arrive as null when not given.
					var inCrt = new CertificatePairPackage(
							_inCrt!.Value(), _inKey?.Value(), _inPwdFile?.Value(), null) { MainFileCmdParameterName = _inCrt.LongName.AsParam(), PrivateKeyCmdParameterName = _inKey?.LongName?.AsParam(), PasswordParameterName = _inPwdFile?.LongName?.AsParam(), Expectation = { IsInput = true, IsMainFileRequired = true } };

					// The issuer is stricter than the input: it must also yield a private key,
					// from its own file or from --issuerkey, and be a CA.
					var issuer = new CertificatePairPackage(
							_issuer.Value(), _issuerKey?.Value(), _issuerPwd?.Value(), null) { MainFileCmdParameterName = _issuer.LongName.AsParam(), PrivateKeyCmdParameterName = _issuerKey?.LongName?.AsParam(), PasswordParameterName = _issuerPwd?.LongName?.AsParam(), Expectation = { IsInput = true, IsMainFileRequired = true, IsPrivateKeyRequired = true, IsCARequired = true } };

					// The output is not an input and takes no key file. It may overwrite an
					// existing file, and it is the only package given the encryption algorithm.
					var outCrt = new CertificatePairPackage(
							_out.Value(), null, _outPwd?.Value(), _outAlgorithm?.Value()) { MainFileCmdParameterName = _out.LongName.AsParam(), PasswordParameterName = _outPwd?.LongName?.AsParam(), AlgorithmCmdParameterName = _outAlgorithm?.LongName?.AsParam(), Expectation = { IsMainFileRequired = true, AllowOverwrite = true } };

					var runner = new RunCertificateSigning(loggerFactory);
					// Validity values stay as raw strings for the runner to interpret. IsTrusted
					// defaults to false and Chain to true unless -t or -nc is given; for example,
					// -nc alone gives IsTrusted false and Chain false.
					var req = new SignCertificateArgs { 
							InCertificate = inCrt, 
							Issuer = issuer, 
							Intermediates = intermediateCertificates, 
							OutCertificate = outCrt, 
							Settings = new CertificateSettings() { 
									Days = _days?.Value(), 
									NotBefore = _notBefore?.Value(), 
									NotAfter = _notAfter?.Value() 
							}, 
							IsTrusted = _trust?.HasValue() ?? false, 
							Chain = !(_nochain?.HasValue() ?? false) 
					};
					
					// The runner's exit code becomes the command's result, and the logger factory
					// is disposed as the block exits.
					return runner.SignAndReturnExitCode(req, CommandLineContext);
				}

				cmdApp.ShowHelp(CommandName);
				return WellKnownExitCodes.InputParametersMismatch;
			});

			return this;
		}
	}
}
