/*
 * Turns Windows mouse acceleration off or on and puts the user's earlier settings back, keeping
 * backups in either the Bx store or the deep tweak store. Each entry point takes a machine-wide
 * mutex through Enter, then gives MouseSettingsWriter the target parameters and a callback that
 * saves the original runtime parameters with the three registry values. An existing backup's
 * parameters take precedence over those the writer supplies, and each store falls back to the
 * other. Restores apply the runtime parameters first, then restore each registry value and read it
 * back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaldeTix.Inspection;
using RaldeTix.Services.TweakDb;
using Microsoft.Win32;

namespace RaldeTix.Services;

internal static class MouseSettingsMaintenance
{
    /// <summary>
    /// Their order fixes the order of the registry snapshots and of the per-value records ApplyDeep
    /// saves.
    /// </summary>
    private static readonly string[] Names = ["MouseSpeed", "MouseThreshold1", "MouseThreshold2"];

    /// <summary>
    /// Default registry access, bound to HKCU\Control Panel\Mouse; callers may pass another
    /// IMouseRegistryApi.
    /// </summary>
    private sealed class NativeRegistry : IMouseRegistryApi
    {
        public BxBackupEntry Read(string name) =>
            BxService.CaptureRegEntry(Microsoft.Win32.Registry.CurrentUser, MousePath, name);

        public void Restore(BxBackupEntry entry) => BxService.RestoreRegEntry(entry);
    }

    internal const string MousePath = @"Control Panel\Mouse";
    private const string RuntimeKey = "MouseAcceleration";
    private const string RuntimeValue = "Runtime";
    /// <summary>
    /// Id of the Bx record whose Data holds the original MouseParameters as JSON, stored beside the
    /// three per-value records.
    /// </summary>
    private const string BxRuntimeId = "MouseRuntime|HKCU|Control Panel\\Mouse";

    /// <summary>
    /// Matches the runtime record by Id, or a Reg record for one of the three names whose Id
    /// carries HKCU or HKEY_CURRENT_USER in its second pipe field; Reg|HKEY_CURRENT_USER|Control
    /// Panel\Mouse|MouseSpeed matches, while an Id without a pipe yields null there and fails.
    /// </summary>
    internal static bool IsMouseBackup(BxBackupEntry entry) =>
        entry.Id == BxRuntimeId || (entry.Kind == "Reg"
                                    && entry.KeyPath.Equals(MousePath, StringComparison.OrdinalIgnoreCase)
                                    && Names.Contains(entry.ValueName)
                                    && entry.Id.Split('|').ElementAtOrDefault(1) is { } h
                                    && (h.Equals("HKCU", StringComparison.OrdinalIgnoreCase)
                                        || h.Equals("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The Global mutex name ends in the hex SHA-256 of the upper-cased data root, so processes
    /// sharing one data folder share one lock whatever its casing. An abandoned mutex now belongs
    /// to this thread and counts as acquired. On timeout or any other failure the handle is
    /// disposed before rethrowing, so only a returned Lease owns it.
    /// </summary>
    private static IDisposable Enter()
    {
        var mutex = new Mutex(false, "Global\\RaldeTix.MouseSettings." +
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppDataPaths.Root.ToUpperInvariant()))));
        try
        {
            bool owned;
            try
            {
                owned = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }

            return owned ? new Lease(mutex)
                         : throw new IOException("鼠标设置正在处理，请稍后重试。");
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// disable gives (0, 0, 0); otherwise (6, 10, 1), which by ReadLegacy's argument order is
    /// MouseThreshold1 6, MouseThreshold2 10, MouseSpeed 1. before is filled inside the callback
    /// and is what rollbackRegistry writes back.
    /// </summary>
    internal static OperationResult ApplyBx(bool disable,
        IMouseSettingsApi? api = null,
        IMouseRegistryApi? registry = null)
    {
        registry ??= new NativeRegistry();
        using var _ = Enter();
        List<BxBackupEntry>? before = null;
        return new MouseSettingsWriter(api ?? new MouseSettingsWriter.NativeApi()).Apply(
            disable ? new(0, 0, 0) : new(6, 10, 1),
            original =>
            {
                if (!BxBackupStore.TryReadAll(out var store, out var error))
                {
                    throw new IOException(error);
                }

                before = Names.Select(registry.Read).ToList();
                var liveRecords = store.Where(IsMouseBackup).ToList();
                var runtimeRecord = liveRecords.FirstOrDefault(entry => entry.Id == BxRuntimeId);
                var paired = before.ToList();
                // Precedence: an existing runtime record, whose registry trio must be complete;
                // then legacy per-value records; then the deep store; with none of these the
                // writer's original stands.
                if (runtimeRecord is not null)
                {
                    original = Parse(runtimeRecord.Data);
                    RequireTrio(liveRecords);
                }
                else if (liveRecords.Count > 0)
                {
                    original = ReadLegacy(liveRecords);
                }
                else
                {
                    var records = DeepRegistryEntries(TweakBackupStore.Default.GetAllStrict());
                    var deepRuntime = TweakBackupStore.Default.GetStrict("State", RuntimeKey, RuntimeValue);
                    if (deepRuntime is not null || records.Count > 0)
                    {
                        RequireTrio(records);
                        original = deepRuntime is null ? ReadLegacy(records) : Parse(deepRuntime.Data);
                        // Deep values replace the live snapshot, so the saved Bx records carry the
                        // backed-up data; the long hive name in the Id still passes IsMouseBackup.
                        paired = records.Select(e => new BxBackupEntry
                        {
                            Kind = "Reg",
                            Id = "Reg|HKEY_CURRENT_USER|Control Panel\\Mouse|" + e.ValueName,
                            KeyPath = MousePath,
                            ValueName = e.ValueName,
                            ValueKind = e.ValueKind,
                            Data = e.Data
                        }).ToList();
                    }
                }

                // The runtime record goes last, holding whichever original won, and all records
                // are saved in one SaveMany call.
                paired.Add(new()
                {
                    Id = BxRuntimeId,
                    Kind = "MouseRuntime",
                    Data = JsonSerializer.Serialize(original)
                });
                BxBackupStore.SaveMany(paired);
            },
            persist: true,
            rollbackRegistry: () => RestoreRegistry(before!, registry));
    }

    /// <summary>
    /// Uses the runtime record's JSON if present, else the legacy values. If applying the
    /// parameters fails, the registry is not touched; a later registry failure returns a partial
    /// result with unknown outcome because the runtime change already took effect.
    /// </summary>
    internal static OperationResult RestoreBx(IReadOnlyList<BxBackupEntry> entries,
        IMouseSettingsApi? api = null,
        IMouseRegistryApi? registry = null)
    {
        registry ??= new NativeRegistry();
        using var _ = Enter();
        var mouse = entries.Where(IsMouseBackup).ToList();
        var runtime = mouse.FirstOrDefault(entry => entry.Id == BxRuntimeId);
        var original = runtime is null ? ReadLegacy(mouse) : Parse(runtime.Data);
        var restore = new MouseSettingsWriter(api ?? new MouseSettingsWriter.NativeApi()).Apply(original);
        if (!restore.Success)
        {
            return restore;
        }

        try
        {
            foreach (var entry in mouse.Where(e => e.Kind == "Reg"))
            {
                registry.Restore(entry);
                VerifyRegistry(entry, registry);
            }

            return OperationResult.Ok("已恢复鼠标原始运行参数及登记值，立即生效并回读通过。");
        }
        catch (Exception ex)
        {
            return new()
            {
                IsPartial = true,
                OutcomeUnknown = true,
                Message = "鼠标运行参数已恢复，登记值恢复未完成，备份保留：" + ex.Message
            };
        }
    }

    /// <summary>
    /// Only disables. Precedence mirrors ApplyBx with the stores swapped: deep runtime record, deep
    /// per-value records, then Bx backups, whose Reg entries become the values saved.
    /// </summary>
    internal static OperationResult ApplyDeep(TweakBackupStore store, IMouseSettingsApi? api = null, IMouseRegistryApi? registry = null)
    {
        registry ??= new NativeRegistry();
        using var _ = Enter();
        List<BxBackupEntry>? before = null;
        return new MouseSettingsWriter(api ?? new MouseSettingsWriter.NativeApi()).Apply(new(0, 0, 0),
            original =>
            {
                var records = DeepRegistryEntries(store.GetAllStrict());
                before = Names.Select(registry.Read).ToList();
                var paired = before;
                var runtime = store.GetStrict("State", RuntimeKey, RuntimeValue);
                if (runtime is not null)
                {
                    original = Parse(runtime.Data);
                    RequireTrio(records);
                }
                else if (records.Count > 0)
                {
                    original = ReadLegacy(records);
                }
                else
                {
                    if (!BxBackupStore.TryReadAll(out var loaded, out var error))
                    {
                        throw new IOException(error);
                    }

                    var legacy = loaded.Where(IsMouseBackup).ToList();
                    if (legacy.Count > 0)
                    {
                        RequireTrio(legacy);
                        var runtimeBackup = legacy.FirstOrDefault(e => e.Id == BxRuntimeId);
                        original = runtimeBackup is null ? ReadLegacy(legacy) : Parse(runtimeBackup.Data);
                        paired = legacy.Where(e => e.Kind == "Reg").ToList();
                    }
                }

                store.SaveStrict(new()
                {
                    Hive = "State",
                    KeyPath = RuntimeKey,
                    ValueName = RuntimeValue,
                    ValueKind = RegistryValueKind.String,
                    Data = JsonSerializer.Serialize(original),
                    CreatedAt = DateTimeOffset.Now
                });
                // Single throws if the chosen source holds a name zero or several times.
                foreach (var name in Names)
                {
                    var value = paired.Single(e => e.ValueName == name);
                    // ValueKind 0 maps back to RegistryValueKind.None, inverting
                    // DeepRegistryEntries; null Data is stored as an empty string.
                    store.SaveStrict(new()
                    {
                        Hive = "HKCU",
                        KeyPath = MousePath,
                        ValueName = name,
                        ValueKind = value.ValueKind == 0 ? RegistryValueKind.None : (RegistryValueKind)value.ValueKind,
                        Data = value.Data ?? "",
                        CreatedAt = DateTimeOffset.Now
                    });
                }
            },
            persist: true,
            rollbackRegistry: () => RestoreRegistry(before!, registry));
    }

    /// <summary>
    /// Only after every value is restored and verified are the per-value records and then the
    /// runtime record removed; any earlier failure keeps all backups.
    /// </summary>
    internal static OperationResult RestoreDeep(TweakBackupStore store, IMouseSettingsApi? api = null, IMouseRegistryApi? registry = null)
    {
        registry ??= new NativeRegistry();
        using var _ = Enter();
        var records = DeepRegistryEntries(store.GetAllStrict());
        var runtime = store.GetStrict("State", RuntimeKey, RuntimeValue);
        if (records.Count == 0 && runtime is null)
        {
            return OperationResult.Fail("鼠标加速没有本工具的备份记录。");
        }

        var original = runtime is null ? ReadLegacy(records) : Parse(runtime.Data);
        var restore = new MouseSettingsWriter(api ?? new MouseSettingsWriter.NativeApi()).Apply(original);
        if (!restore.Success)
        {
            return restore;
        }

        try
        {
            foreach (var entry in records)
            {
                registry.Restore(entry);
                VerifyRegistry(entry, registry);
            }

            foreach (var entry in records)
            {
                store.RemoveStrict("HKCU", MousePath, entry.ValueName);
            }

            store.RemoveStrict("State", RuntimeKey, RuntimeValue);
            return OperationResult.Ok("已恢复鼠标原设置，立即生效并通过回读。");
        }
        catch (Exception ex)
        {
            return new()
            {
                IsPartial = true,
                OutcomeUnknown = true,
                Message = "鼠标恢复未完成，备份保留：" + ex.Message
            };
        }
    }

    /// <summary>
    /// RegistryValueKind.None (-1) becomes Unknown (0), so 0 in Bx form marks that case; other
    /// kinds keep their numbers, String as 1.
    /// </summary>
    private static List<BxBackupEntry> DeepRegistryEntries(IEnumerable<RegistryValueBackup> entries) =>
        entries
            .Where(e => e.Hive == "HKCU"
                        && e.KeyPath.Equals(MousePath, StringComparison.OrdinalIgnoreCase)
                        && Names.Contains(e.ValueName))
            .Select(e => new BxBackupEntry
            {
                Kind = "Reg",
                Id = "Reg|HKCU|Control Panel\\Mouse|" + e.ValueName,
                KeyPath = MousePath,
                ValueName = e.ValueName,
                ValueKind = (int)(e.ValueKind == RegistryValueKind.None ? RegistryValueKind.Unknown : e.ValueKind),
                Data = e.Data
            })
            .ToList();

    /// <summary>
    /// Each name may appear at most once as a Reg entry, must have kind 1 (String) and must hold an
    /// integer string, with no fallback default; MouseThreshold1 "6", MouseThreshold2 "10",
    /// MouseSpeed "1" gives (6, 10, 1).
    /// </summary>
    internal static MouseParameters ReadLegacy(IReadOnlyList<BxBackupEntry> entries)
    {
        int Value(string name)
        {
            var entry = entries.SingleOrDefault(e => e.Kind == "Reg" && e.ValueName == name);
            return entry is { ValueKind: 1 } && int.TryParse(entry.Data, out var v)
                ? v
                : throw new InvalidDataException("旧鼠标备份不完整或损坏，未猜测默认值，请核对后恢复。");
        }

        var parameters = new MouseParameters(Value("MouseThreshold1"), Value("MouseThreshold2"), Value("MouseSpeed"));
        return parameters.Valid ? parameters
                                : throw new InvalidDataException("旧鼠标备份参数无效。");
    }

    /// <summary>
    /// A null result or one failing Valid throws InvalidDataException.
    /// </summary>
    private static MouseParameters Parse(string data) =>
        JsonSerializer.Deserialize<MouseParameters>(data ?? "") is { Valid: true } parameters
            ? parameters
            : throw new InvalidDataException("鼠标原始运行参数备份无效。");

    /// <summary>
    /// Each name must appear exactly once among Reg entries; the apply methods call this before
    /// saving anything.
    /// </summary>
    private static void RequireTrio(IReadOnlyList<BxBackupEntry> entries)
    {
        if (Names.Any(name => entries.Count(e => e.Kind == "Reg" && e.ValueName == name) != 1))
        {
            throw new InvalidDataException("鼠标备份缺少完整登记值，未继续修改，请先核对恢复。");
        }
    }

    /// <summary>
    /// Rollback for the apply methods: restores each snapshot value and stops at the first failed
    /// read-back.
    /// </summary>
    private static void RestoreRegistry(IEnumerable<BxBackupEntry> entries, IMouseRegistryApi registry)
    {
        foreach (var entry in entries)
        {
            registry.Restore(entry);
            VerifyRegistry(entry, registry);
        }
    }

    private static void VerifyRegistry(BxBackupEntry entry, IMouseRegistryApi registry)
    {
        var current = registry.Read(entry.ValueName);
        // && binds tighter than ||, so data may differ only when the backup has kind 0 with null
        // or empty data; a String backup "1" rejects a current "0".
        if (current.ValueKind != entry.ValueKind || current.Data != entry.Data && (entry.ValueKind != 0 || !string.IsNullOrEmpty(entry.Data)))
        {
            throw new IOException("鼠标登记值回读不一致：" + entry.ValueName);
        }
    }

    /// <summary>
    /// Releases the mutex, and the finally closes the handle even if ReleaseMutex throws because
    /// the calling thread does not own it.
    /// </summary>
    private sealed class Lease(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
        }
    }
}
