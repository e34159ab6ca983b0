/*
 * Carries the input file paths and the single output path for a merge.
 */
using System.Collections.Generic;

namespace CertificatesTool.Data;

internal record CertificateMergeArgs(
    IEnumerable<string> InputFiles,
    string OutFile
);
