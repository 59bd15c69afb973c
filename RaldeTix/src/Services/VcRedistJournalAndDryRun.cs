/*
 * Declares immutable records for forced VC14 file replacement: a payload set tied to a baseline
 * and fingerprint, a per-file outcome, and a registry export result.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using RaldeTix.Services;

namespace RaldeTix.Services;

internal sealed record Vc14ForceReplacePayloadSet(
        Vc14BaselineInfo Baseline,
        IReadOnlyList<Vc14ForceReplacePayload> Files,
        string Fingerprint)
{
        /// <summary>
        /// Read from Baseline on each access, so it tracks whichever baseline this record holds.
        /// </summary>
        internal string ExpectedVersion => Baseline.Version;
}

internal sealed record Vc14ForceReplaceOutcome(
        string Architecture,
        string File,
        string Outcome,
        string Detail)
{
}

internal sealed record Vc14ForceReplaceRegistryExport(
        string Name,
        string Key,
        bool Ok,
        string Detail)
{
}
