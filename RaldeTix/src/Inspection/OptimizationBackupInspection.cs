/*
 * Reads the optimization backup JSON from the app data folder on the inspection scheduler and
 * reports it as a BxBackupStatus. A missing file or folder counts as readable with no entries,
 * while an oversized, empty or malformed file, or any other error, yields Readable false with the
 * exception message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using RaldeTix.Services;
using RaldeTix.Services.TweakDb;

namespace RaldeTix.Inspection;

public static class OptimizationBackupInspection
{
    public static Task<BxBackupStatus> ReadAsync() => InspectionScheduler.Run(static () =>
    {
        var path = Path.Combine(AppDataPaths.Root, "optimize_backup.json");
        try
        {
            // Others may keep reading or delete the file while it is open here.
            using var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // Files over 8 MiB are rejected before any parsing.
            if (file.Length > 8L * 1024 * 1024)
            {
                throw new InvalidDataException("备份文件过大，未读取为正常状态。");
            }

            // A JSON literal null deserializes to null and is reported as an error.
            var model = JsonSerializer.Deserialize<BxBackupFile>(file)
                ?? throw new InvalidDataException("备份内容为空。");
            return new BxBackupStatus { Readable = true, Count = model.Entries.Count, Entries = model.Entries };
        }
        catch (FileNotFoundException)
        {
            return new BxBackupStatus { Readable = true };
        }
        catch (DirectoryNotFoundException)
        {
            return new BxBackupStatus { Readable = true };
        }
        catch (Exception ex)
        {
            return new BxBackupStatus { Readable = false, Error = ex.Message };
        }
    });
}
