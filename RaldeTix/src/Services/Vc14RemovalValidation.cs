/*
 * Immutable records describe Vc14 dependency data: providers with their client lists, owners with
 * cache checks and optional proof, and references that pair a provider and client with owners and
 * an approval decision. A report gathers these with issues, and an approval turns the accepted
 * clients into one argument string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RaldeTix.Services;

internal sealed record Vc14DependencyProvider(
    string Location, string Key, string ProductCode, string Values,
    IReadOnlyList<string> Clients, string ClientValues = "");

internal sealed record Vc14DependencyOwner(
    string Location, string Name, string Version, string Publisher,
    bool CacheExists, bool CacheVerified, string Values, Vc14BundleProof? Proof = null,
    string ReadIssue = "", string IdentitySource = "Registry");

internal sealed record Vc14DependencyReference(
    string Location, string Provider, string Client,
    IReadOnlyList<Vc14DependencyOwner> Owners, bool Approved, string Reason);

internal sealed record Vc14DependencyReport(
    Vc14Entry Product, IReadOnlyList<Vc14DependencyProvider> Providers,
    IReadOnlyList<Vc14DependencyReference> References,
    IReadOnlyList<string> Issues);

internal sealed record Vc14DependencyApproval(
    string Fingerprint, IReadOnlyList<string> Clients, string Evidence)
{
    /// <summary>
    /// No clients gives an empty string, so no argument is added; clients "A" and "B" give
    /// "IGNOREDEPENDENCIES=A;B".
    /// </summary>
    internal string Argument => Clients.Count == 0
        ? ""
        : "IGNOREDEPENDENCIES=" + string.Join(';', Clients);
}
