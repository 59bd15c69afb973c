/*
 * Maps a processor brand string to a fixed catalog of AMD parts with core count and L3 size. Find
 * strips trademark marks, collapses whitespace, extracts the model with the Brand pattern, then
 * looks it up by case-insensitive exact name. Any failed step returns null.
 */
using System;
using System.Text.RegularExpressions;
using RaldeTix.Backends;

namespace RaldeTix.Services;

/// <summary>
/// CcdCount is fixed at 2 for every entry, and MaxL3Mb defaults to 32.
/// </summary>
internal sealed record AmdCcdModel(string Name, int PhysicalCores, bool L3IsCcd, int MaxL3Mb = 32) { internal int CcdCount => 2; }

internal static class AmdCcdModelCatalog {
    internal static AmdCcdModel? Find(string cpuName) {
        // Blank names and names over 256 characters are rejected before any regex work.
        if(string.IsNullOrWhiteSpace(cpuName)||cpuName.Length>256)return null;
        var normalized = cpuName
            .Replace("(TM)","",StringComparison.OrdinalIgnoreCase)
            .Replace("(R)","",StringComparison.OrdinalIgnoreCase)
            .Replace("™","")
            .Replace("®","");
        normalized = Regex.Replace(normalized,@"\s+"," ").Trim();
        var match = Brand.Match(normalized);
        if(!match.Success)return null;
        var model = match.Groups["model"].Value;
        // For "AMD Ryzen 9 7950X3D 16-Core Processor", the captured model is "Ryzen 9 7950X3D",
        // which gives 16 cores and 96 MB.
        return Array.Find(Models,m=>string.Equals(m.Name,model,StringComparison.OrdinalIgnoreCase));
    }

    private static readonly AmdCcdModel[] Models = {
        new("Ryzen 9 3900",12,false,32),
        new("Ryzen 9 3900X",12,false,32),
        new("Ryzen 9 3900XT",12,false,32),
        new("Ryzen 9 3950X",16,false,32),
        new("Ryzen 9 5900",12,true,32),
        new("Ryzen 9 5900X",12,true,32),
        new("Ryzen 9 5900XT",16,true,32),
        new("Ryzen 9 5950X",16,true,32),
        new("Ryzen 9 7900",12,true,32),
        new("Ryzen 9 7900X",12,true,32),
        new("Ryzen 9 7900X3D",12,true,96),
        new("Ryzen 9 7950X",16,true,32),
        new("Ryzen 9 7950X3D",16,true,96),
        new("Ryzen 9 9900X",12,true,32),
        new("Ryzen 9 9900X3D",12,true,96),
        new("Ryzen 9 9950X",16,true,32),
        new("Ryzen 9 9950X3D",16,true,96),
        new("Ryzen 9 9950X3D2",16,true,96),
        new("Ryzen 7 7840HX",12,true,32),
        new("Ryzen 9 7845HX",12,true,32),
        new("Ryzen 9 7940HX",16,true,32),
        new("Ryzen 9 7945HX",16,true,32),
        new("Ryzen 9 7945HX3D",16,true,96),
        new("Ryzen 9 8940HX",16,true,32),
        new("Ryzen 9 8945HX",16,true,32),
        new("Ryzen 9 9850HX",12,true,32),
        new("Ryzen 9 9955HX",16,true,32),
        new("Ryzen 9 9955HX3D",16,true,96),
        new("Ryzen AI Max 390",12,true,32),
        new("Ryzen AI Max+ 395",16,true,32)
    };

    /// <summary>
    /// Longer suffixes come before their prefixes (X3D2 before X3D, HX3D before HX), so the
    /// alternation takes the full suffix. The lookahead then requires a space or the end right
    /// after the model.
    /// </summary>
    private static readonly Regex Brand = new(
        @"^(?:AMD\s+)?(?<model>Ryzen\s+[579]\s+\d{4}(?:X3D2|HX3D|X3D|HX|XT|X)?|Ryzen\s+AI\s+Max\+?\s+\d{3})(?=\s|$)",
        RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
}
