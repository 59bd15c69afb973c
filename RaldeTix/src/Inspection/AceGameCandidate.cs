namespace RaldeTix.Inspection;

/// <summary>可能包含 ACE 组件的游戏目录候选。</summary>
internal sealed record AceGameCandidate(
    string Name,
    string Root,
    string Source,
    bool SearchChildren = false,
    bool ManuallyAssociated = false);
