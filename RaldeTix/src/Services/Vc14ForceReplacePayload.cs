/*
 * Record pairing an architecture and file with its expected byte length and SHA-256.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RaldeTix.Services.RuntimeRepair;

namespace RaldeTix.Services;

internal sealed record Vc14ForceReplacePayload(string Architecture, string File, long Bytes, string Sha256);
