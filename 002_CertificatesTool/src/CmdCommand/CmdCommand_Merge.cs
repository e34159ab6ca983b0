/*
 * Registers the merge subcommand, which takes one output path and any number of input paths and
 * hands them to RunCertificateMerge, whose exit code becomes the process result. Configure must
 * run before parsing, because the execute callback later reads the option fields that Configure
 * fills in. When either option is absent, the callback prints the subcommand's help and returns
 * InputParametersMismatch.
 */
using CertificatesTool.Data;
using CertificatesTool.Operation;
using CertificatesTool.Output;
using Microsoft.Extensions.CommandLineUtils;

namespace CertificatesTool.CmdCommand;

public class CmdCommand_Merge : CmdCommandBase
{
    public const string CommandName = "merge";
    CommandOption _inFiles;
    CommandOption _outFile;
    public CmdCommand_Merge(CommandLineContext commandLineContext) : base(commandLineContext)
    {
    }

    public CmdCommandBase Configure(CommandLineApplication cmdApp)
    {
        cmdApp.Command(
            CommandName,
            (cfg) =>
            {
                SetStreamsFromParent(cfg, cmdApp);
                cfg.Description = "Merge certificates into single file";

                ConfigureCommonOptions(cfg);

                this._outFile =
                    cfg.Option("-o | --out", "Output file",
                               CommandOptionType.SingleValue);
                this._inFiles =
                    cfg.Option("-i | --in", "Files to merge",
                               CommandOptionType.MultipleValue);

            },
            ThrowOnError)
           .OnExecute(
                () =>
                {
                    CommonCommandsExecute();
                    // Both options must be present. -i may be repeated, and all of its values are
                    // passed on in the order given.
                    if (_inFiles.HasValue() && _outFile.HasValue())
                    {
                        using var loggerFactory = base.CreateLoggerFactory(LogLevel);

                        var args = new CertificateMergeArgs(_inFiles.Values,
                                                            _outFile.Value());

                        var op = new RunCertificateMerge(loggerFactory);

                        return op.RunAndReturnExitCode(args);
                    }

                    cmdApp.ShowHelp(CommandName);
                    return WellKnownExitCodes.InputParametersMismatch;
                });

        return this;
    }

}
