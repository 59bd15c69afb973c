namespace RaldeTix.Services;

/// <summary>
/// Pinned Microsoft 2015–2022 (14.x) redistributable baselines: the version, the Burn bundle id
/// and the SHA-256 of each original vc_redist package (values as Microsoft publishes them in the
/// winget manifests). The packages themselves ship in the backend's Assets folder.
/// </summary>
internal sealed class Vc14BaselineInfo
{
    private readonly IReadOnlyDictionary<string, string>? _hashes, _bundles;
    private Vc14BaselineInfo(Vc14Baseline baseline, IReadOnlyDictionary<string, string>? hashes, IReadOnlyDictionary<string, string>? bundles)
    { Baseline = baseline; _hashes = hashes; _bundles = bundles; }

    internal static readonly IReadOnlyList<Vc14BaselineInfo> All =
    [
        new(Vc14Baseline.V142, Pair("1821577409C35B2B9505AC833E246376CC68A8262972100444010B57226F0940", "DD1A8BE03398367745A87A5E35BEBDAB00FDAD080CF42AF0C3F20802D08C25D4"),
            Pair("{804e7d66-ccc2-4c12-84ba-476da31d103d}", "{e7802eac-3305-4da0-9378-e55d1ed05518}")),
        new(Vc14Baseline.V144, Pair("CC0FF0EB1DC3F5188AE6300FAEF32BF5BEEBA4BDD6E8E445A9184072096B713B", "0C09F2611660441084CE0DF425C51C11E147E6447963C3690F97E0B25C55ED64"),
            Pair("{d8bbe9f9-7c5b-42c6-b715-9ee898a2e515}", "{0b5169e3-39da-4313-808e-1f9c0407f3bf}")),
        new(Vc14Baseline.V151, Pair("843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C", "F0BAB33A302B3CDB2E11113760D016F54FD3D2632C65BA7834FAC4F0ABD7F1A3"),
            Pair("{0e3bb569-69d6-4c34-bff9-c2f81db5e5f0}", "{9a6ce18d-11c0-4452-aa35-9f2b8437c686}")),
        // 14.52.37029 原包的固定哈希与包装身份尚未随工具提供；取用时报错，不以空表放行。
        new(Vc14Baseline.V152, null, null)
    ];

    internal static Vc14BaselineInfo Default => For(Vc14BaselineOption.Default);
    internal static Vc14BaselineInfo For(Vc14Baseline baseline) =>
        All.FirstOrDefault(i => i.Baseline == baseline) ?? throw new IOException("未知的 14.x 安装基线。");

    internal Vc14Baseline Baseline { get; }
    /// <summary>Four-part version, e.g. 14.44.35211.0.</summary>
    internal string Version => Baseline.FullVersion();
    /// <summary>Three-part version as in the bundle's display name, e.g. 14.44.35211.</summary>
    internal string ShortVersion => Baseline.ShortVersion();
    internal string Label => Baseline.Display();
    internal IReadOnlyDictionary<string, string> ExeHashes => _hashes ?? throw new IOException(Label + " 原包的固定校验值未随工具提供。");
    internal IReadOnlyDictionary<string, string> BundleIds => _bundles ?? new Dictionary<string, string>();
    internal string Exe(string arch) => Path.Combine(BackendEnvironment.AssetsRoot, "Vc14Redist" + Label, "vc_redist." + arch + ".exe");
    /// <summary>The historical 14.42 media keep the unversioned folder, like their catalog.</summary>
    internal string FileRepairDirectory => Baseline == Vc14Baseline.V142 ? "Vc14FileRepair" : "Vc14FileRepair" + Label;
    internal string FileRepairRoot => Path.Combine(BackendEnvironment.AssetsRoot, FileRepairDirectory);

    private static IReadOnlyDictionary<string, string> Pair(string x64, string x86) => new Dictionary<string, string> { ["x64"] = x64, ["x86"] = x86 };
}
