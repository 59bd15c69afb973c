namespace RaldeTix.Services;

/// <summary>旧版脱机模式记录的状态；Inactive 表示没有旧版记录。</summary>
public enum OfflineModeStatus { Inactive, RestoreRequired, BackendReceiptPendingOwnerSync }
