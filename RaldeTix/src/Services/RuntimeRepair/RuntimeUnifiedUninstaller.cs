/*
 * Uninstalls Visual C++ runtime entries through MSI only, keeping a hashed JSON plan per entry
 * under pendingRoot so an interrupted run can resume against the same checked identity.
 * PrepareBatch resolves or reloads a plan for each entry through Prepare. SelectBatchPlans then
 * drops MSI-kind entries whose products an earlier bundle or INF plan already claims. RunAsync
 * calls Prepare again, runs the plans of related bundles recursively, then uninstalls each product
 * through the backend, rechecking registration, product identity and the time budget before every
 * step. Only when every planned product reads Absent are the wrapper registrations cleaned and the
 * plan moved to a completed folder; any other exit leaves it in place.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace RaldeTix.Services.RuntimeRepair;

/// <summary>
/// 负责 Runtime 卸载的可复检闭环。除已验证 WiX 包装登记外，只通过 MSI 改变 Windows 安装状态；不直接删除 DLL。
/// </summary>
sealed class RuntimeUnifiedUninstaller {
    /// <summary>
    /// The backend performs all registry, MSI query and uninstall work; diagnostics receives events
    /// and JSON evidence files named after the step id.
    /// </summary>
    IRuntimeUnifiedUninstallBackend backend; RuntimeRepairDiagnostics diagnostics;
    /// <summary>
    /// 单个条目卸载预算的上限（每个 MSI 3 分钟，最多 4 个）。
    /// </summary>
    internal static readonly TimeSpan MaximumEntryBudget=TimeSpan.FromMinutes(12);
    /// <summary>
    /// Root for per-entry plan files; batch records go under its batches folder and finished plans
    /// under completed.
    /// </summary>
    string pendingRoot;
    /// <summary>
    /// 创建使用指定后端、诊断记录和待处理计划目录的 Runtime 卸载协调器。
    /// </summary>
    public RuntimeUnifiedUninstaller(IRuntimeUnifiedUninstallBackend backend,RuntimeRepairDiagnostics diagnostics,string pendingRoot) {
        this.backend=backend;this.diagnostics=diagnostics;this.pendingRoot=pendingRoot;
    }
    /// <summary>
    /// 锁定本轮要处理的完整条目组并写入批次记录，但不在开始时执行 MSI。
    /// </summary>
    internal IReadOnlyList<VcRedistEntry> PrepareBatch(IReadOnlyList<VcRedistEntry> entries,CancellationToken token) {
        List<RuntimeUnifiedUninstallPlan> prepared=[];
        // Prepare writes each entry's pending plan as a side effect, so entries handled before a
        // cancellation or a validation exception keep their records even though no batch file is
        // written.
        foreach(VcRedistEntry entry in entries) {
            token.ThrowIfCancellationRequested();
            prepared.Add(Prepare(entry));
        }
        var selected=SelectBatchPlans(prepared);
        string directory=Path.Combine(pendingRoot,"batches");
        Directory.CreateDirectory(directory);
        string batchPath=Path.Combine(directory,Guid.NewGuid().ToString("N")+".json");
        // CreateNew with a fresh GUID name cannot overwrite an earlier batch, and flushing to disk
        // makes the record durable before any MSI runs.
        using(FileStream stream=new(batchPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) {
            JsonSerializer.Serialize(stream,new { prepared,selected });
            stream.Flush(flushToDisk:true);
        }
        diagnostics.Save("uninstall-batch.json",new { prepared,selected,batchPath });
        // Only selected entries are returned, in the bundle, INF, then other order used for
        // selection.
        return [.. selected.Select(p=>p.Entry)];
    }
    /// <summary>
    /// 排除某个应用顶层计划已经独占持有的 MSI，避免逐个处理相似名称时先处理通用共享库并错误当作该应用组件失败。
    /// </summary>
    internal static IReadOnlyList<RuntimeUnifiedUninstallPlan> SelectBatchPlans(IEnumerable<RuntimeUnifiedUninstallPlan> plans) {
        // Bundle plans sort first, INF plans second and everything else last, each group by key
        // name ignoring case, so wrapper plans claim their products before standalone MSI entries
        // are considered.
        var ordered=plans.OrderBy(p=>p.Entry.UninstallKind=="Bundle"?0:p.Entry.UninstallKind=="Inf"?1:2).ThenBy(p=>p.Entry.KeyName,StringComparer.OrdinalIgnoreCase).ToArray();
        HashSet<string> covered=new(StringComparer.OrdinalIgnoreCase);
        List<RuntimeUnifiedUninstallPlan> selected=[];
        foreach(RuntimeUnifiedUninstallPlan plan in ordered) {
            // Only Msi-kind plans can be skipped. Example: a bundle plan with products A and B
            // covers both, so a later Msi plan for A alone is dropped, while one for A and C is
            // kept and adds C. An Msi plan with an empty Products array also counts as covered.
            if(plan.Entry.UninstallKind=="Msi"&&plan.Products.All(covered.Contains))
                continue;
            selected.Add(plan);
            foreach(string product in plan.Products)
                covered.Add(product);
        }
        return selected;
    }

    /// <summary>
    /// 禁止明确对象层之外的 MSI 被卸载，不能使用宽泛的发布者或部分名称匹配。
    /// </summary>
    internal static void ValidateProduct(VcRedistEntry entry,RuntimeMsiProduct product) {
        // Empty or unparsable product codes are rejected even for products that are already gone.
        if(!Guid.TryParse(product.Code,out Guid productGuid)||productGuid==Guid.Empty)
            throw new InvalidDataException("MSI 产品码无效。");
        /// 产品已不存在时只校验产品码，由调用方跳过该产品。
        if(product.State==MsiInstallState.Absent)
            return;
        // Any state other than Absent or Default stops validation.
        if(product.State!=MsiInstallState.Default)
            throw new InvalidDataException("MSI 安装状态无法确认："+product.Code);
        /// 只允许微软 C++ 运行库。名称不能与 SDK 或开发工具混淆，显式 Branch 不能偏离所选运行库。
        if(!product.Publisher.Equals("Microsoft Corporation",StringComparison.OrdinalIgnoreCase)||
            !Regex.IsMatch(product.Name,@"^Microsoft Visual C\+\+ (?:2005|2008|2010|2012|2013|2015|2017|2019|2022|2026|v14)\b",RegexOptions.IgnoreCase)||
            !Regex.IsMatch(product.Name,@"\b(?:Redistributable|Minimum Runtime|Additional Runtime)\b",RegexOptions.IgnoreCase)||
            Regex.IsMatch(product.Name,@"\b(?:Debug|SDK|VSTO|Tools)\b",RegexOptions.IgnoreCase)||
            !Version.TryParse(product.Version,out Version? version))
            throw new InvalidDataException("不是可确认的微软 C++ 可再发行产品："+product.Code);
        // Entries whose architecture is neither x64 nor x86 never match, so their products are
        // always rejected here.
        string? expectedArchitecture=entry.Architecture is "x64" or "x86"?entry.Architecture:null;
        bool architectureMatches=expectedArchitecture!=null&&product.Architecture==expectedArchitecture;
        if(!architectureMatches)
            throw new InvalidDataException("MSI 架构与所选运行库不一致："+product.Code);
        // Maps the entry's display name to the expected MSI major version: 2005 gives 8, 2008
        // gives 9, up to 2013 giving 12, and any other name, such as one for 2015-2022, expects
        // 14. The first year found in this order wins.
        int expectedMajor=entry.DisplayName.Contains("2005")?8:
            entry.DisplayName.Contains("2008")?9:
            entry.DisplayName.Contains("2010")?10:
            entry.DisplayName.Contains("2012")?11:
            entry.DisplayName.Contains("2013")?12:14;
        if(version.Major!=expectedMajor)
            throw new InvalidDataException("MSI 分支与所选运行库不一致："+product.Code);
    }
    /// <summary>
    /// 建立或读取并验证完整的卸载计划，首次建立时写入待处理记录。
    /// </summary>
    internal RuntimeUnifiedUninstallPlan Prepare(VcRedistEntry entry) {
        diagnostics.Event("uninstall-prepare",new { key=entry.KeyName,display=entry.DisplayName,kind=entry.UninstallKind });
        string pendingPath=PendingPath(entry);
        RuntimeUnifiedUninstallPlan plan;
        if(File.Exists(pendingPath)) {
            // An existing record is reused rather than re-resolved; one that is a reparse point or
            // larger than 1 MiB is refused and left as it is.
            if((File.GetAttributes(pendingPath)&FileAttributes.ReparsePoint)!=0||new FileInfo(pendingPath).Length>1048576)
                throw new InvalidDataException("统一卸载记录无效，未覆盖。");
            string stored=File.ReadAllText(pendingPath);
            plan=JsonSerializer.Deserialize<RuntimeUnifiedUninstallPlan>(stored)
                ??throw new InvalidDataException("卸载记录为空。");
            // The record must have been written for exactly this entry; any change in the
            // serialized entry aborts rather than mixing plans.
            if(JsonSerializer.Serialize(plan.Entry)!=JsonSerializer.Serialize(entry))
                throw new InvalidDataException("卸载记录条目已变化。");
            /// RelatedBundles 是新版计划格式新增的字段。只允许老 INF 计划在 MSI 定义完全不变且没有保留 MSI 时升级，升级后原子替换原记录。
            using(JsonDocument storedDocument=JsonDocument.Parse(stored)) {
                if(entry.UninstallKind=="Inf"&&!storedDocument.RootElement.TryGetProperty("RelatedBundles",out _)) {
                    RuntimeUnifiedUninstallPlan refreshed=backend.Resolve(entry);
                    // Products are compared in order, ignoring case, and registrations by their
                    // JSON form; any retained product also blocks migration.
                    if(!plan.Products.SequenceEqual(refreshed.Products,StringComparer.OrdinalIgnoreCase)||
                        JsonSerializer.Serialize(plan.Registrations)!=JsonSerializer.Serialize(refreshed.Registrations)||plan.RetainedProducts.Length!=0)
                        throw new IOException("旧 INF 计划与当前身份不一致，保留原记录，未继续。");
                    plan=refreshed;
                    // Writes to a unique temporary file, flushes it, then replaces the record in
                    // one move, so the old record is replaced only by a fully written file; the
                    // finally block deletes the temporary file if the move did not happen.
                    string migratedTemporary=pendingPath+"."+Guid.NewGuid().ToString("N")+".tmp";
                    try {
                        using(FileStream stream=new(migratedTemporary,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) {
                            JsonSerializer.Serialize(stream,plan);
                            stream.Flush(flushToDisk:true);
                        }
                        File.Move(migratedTemporary,pendingPath,overwrite:true);
                    } finally { if(File.Exists(migratedTemporary))File.Delete(migratedTemporary); }
                }
            }
        } else plan=backend.Resolve(entry);
        /// 每个条目（含保留的 MSI）最多 4 个不同产品。超过门限或出现重复一定是解析错误。
        string[] products=[.. plan.Products,.. plan.RetainedProducts];
        // Example: two products plus one retained product give three, which passes; zero, five, or
        // any case-insensitive duplicate fails.
        if(products.Length<1||products.Length>4||products.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=products.Length)
            throw new InvalidDataException("关联 MSI 数量异常或重复。");
        backend.ValidateRegistration(plan);
        // Retained products are validated too, although RunAsync only uninstalls the Products
        // list.
        foreach(string product in products) ValidateProduct(entry,backend.ReadProduct(product));
        if(plan.RelatedBundles.Length>4)
            throw new InvalidDataException("INF 包装关联数量超限。");
        foreach(var bundle in plan.RelatedBundles) {
            RuntimeUnifiedUninstallBackend.ValidateRelatedBundle(plan,bundle);
            // While any product of a related bundle is still present, the bundle's own plan, built
            // or loaded recursively through Prepare and so also written to disk, must serialize
            // identically to the copy stored in this plan.
            if(!bundle.Products.All(p=>backend.ReadProduct(p).State==MsiInstallState.Absent)&&JsonSerializer.Serialize(Prepare(bundle.Entry))!=JsonSerializer.Serialize(bundle))
                throw new IOException("INF 关联包装的恢复计划不一致，未继续。");
        }
        Directory.CreateDirectory(pendingRoot);
        // The record is written only after every check above passes, so a first run that fails
        // validation leaves no pending file; an existing record is left untouched.
        if(!File.Exists(pendingPath)) {
            using(FileStream stream=new(pendingPath,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){JsonSerializer.Serialize(stream,plan);stream.Flush(flushToDisk:true);}
        }
        return plan;
    }
    /// <summary>
    /// 按条目内容的 SHA-256 生成稳定的记录路径，避免不同条目互相覆盖。
    /// </summary>
    string PendingPath(VcRedistEntry entry) {
        // The name is the uppercase hex SHA-256 of the entry's JSON, so the same entry always maps
        // to the same file and any change to the entry gives a different path.
        return Path.Combine(pendingRoot,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry)))) +".json");
    }
    /// <summary>
    /// 按计划逐个卸载 MSI。任何失败、重启要求、预算耗尽或取消都返回
    /// 未完成并保留计划，不执行 EXE 卸载器，也不直接删 DLL。
    /// </summary>
    internal async Task<RuntimeStepResult> RunAsync(VcRedistEntry entry,string stepId,TimeSpan timeout,IProgress<string>? progress,CancellationToken token) {
        Stopwatch watch=Stopwatch.StartNew();
        bool reboot=false;int removed=0;
        string pending=PendingPath(entry);
        // The hash part of the file name, reused to name the completed record.
        string planId=Path.GetFileNameWithoutExtension(pending);
        try {
            token.ThrowIfCancellationRequested();
            RuntimeUnifiedUninstallPlan plan=Prepare(entry);
            diagnostics.Event("uninstall-plan-verified",new { key=entry.KeyName,products=plan.Products,ownedBy=plan.RelatedBundles.Select(b=>b.Entry.KeyName).ToArray() });
            // Example: a plan with two products gets six minutes, so a requested timeout of ten
            // minutes is cut to six while a shorter one is kept. Owner runs below draw on this
            // same stopwatch, so their time counts against this entry.
            TimeSpan entryBudget=TimeSpan.FromMinutes(3*Math.Clamp(plan.Products.Length,1,4));
            if(timeout>entryBudget) timeout=entryBudget;
            diagnostics.Save(stepId+"-unified-plan.json",plan);
            /// 先按包装层的完整计划重试，不能把层级不同的 MSI 产品码以单个 MSI 事务处理。任何层未稳定则停止在该层，返回后继续重检测。
            int ownerIndex=0;
            foreach(RuntimeUnifiedUninstallPlan owner in plan.RelatedBundles) {
                token.ThrowIfCancellationRequested();
                backend.ValidateRegistration(owner);
                // An owner whose products are all gone only needs its registration cleaned;
                // otherwise it is uninstalled through a recursive RunAsync with the time left, and
                // any failure or reboot request stops this entry before its own products are
                // touched.
                if(owner.Products.All(p=>backend.ReadProduct(p).State==MsiInstallState.Absent)) {
                    backend.CleanupRegistration(owner);
                    ownerIndex++;
                    continue;
                }
                TimeSpan ownerTimeout=timeout-watch.Elapsed;
                if(ownerTimeout<=TimeSpan.Zero)
                    return new RuntimeStepResult(null,"INF 关联包装卸载预算已耗尽，计划保留。",false,false,false,false,false);
                RuntimeStepResult ownerResult=await RunAsync(owner.Entry,stepId+"-owner-"+ownerIndex,ownerTimeout,progress,token);
                reboot|=ownerResult.RequiresReboot;
                diagnostics.Save(stepId+"-owner-"+ownerIndex+"-result.json",ownerResult);
                if(!ownerResult.Success||ownerResult.RequiresReboot)
                    return ownerResult with { Details="INF 关联的已验证包装卸载未完成："+owner.Entry.DisplayName+"\n"+ownerResult.Details };
                ownerIndex++;
            }
            Log.Info($"工具统一卸载计划：条目={entry.DisplayName}；来源={entry.UninstallKind}；MSI={string.Join(",",plan.Products)}；证据={pending}");
            for(int index=0;index<plan.Products.Length;index++) {
                token.ThrowIfCancellationRequested();
                /// 每次实际操作前再次校验 WiX 包装登记，避免验证后被外部修改。
                backend.ValidateRegistration(plan);
                // State is read fresh on each pass, since earlier uninstalls or owner runs may
                // already have removed the product.
                RuntimeMsiProduct product=backend.ReadProduct(plan.Products[index]);
                ValidateProduct(entry,product);
                /// 目标 MSI 已经消失时不再启动事务；其他产品仍可继续。
                if(product.State==MsiInstallState.Absent) {
                    Log.Info("统一卸载：产品已不存在，跳过："+product.Code);
                    continue;
                }
                /// 只从覆盖每个 MSI 的条目预算中计算剩余时间，只返回一个
                /// “可重试但未完成”结果；交互/阻塞时绝不升级权限或重启服务。
                TimeSpan remaining=timeout-watch.Elapsed;
                if(remaining<=TimeSpan.Zero)
                    return new RuntimeStepResult(null,$"统一卸载总预算到期；本轮已确认移除 {removed} 个 MSI，未执行后续组件，计划保留。",false,false,true,reboot,false);
                progress?.Report($"工具统一卸载 [{index+1}/{plan.Products.Length}]："+product.Name);
                // Each MSI gets its own log file in the diagnostics folder, named after the step
                // id and product index.
                RuntimeStepResult result=await backend.UninstallAsync(plan,product.Code,Path.Combine(diagnostics.DirectoryPath,stepId+"-msi-"+index+".log"),remaining,progress,token);
                diagnostics.Event("msi-step-result",new { product=product.Code,result.ExitCode,result.OutcomeUnknown });
                reboot|=result.RequiresReboot;
                // && binds tighter than ||, so this stops on an unknown outcome or on a failure
                // with any exit code other than 1605; a 1605 failure goes on to the postcheck.
                if(result.OutcomeUnknown||!result.Success&&result.ExitCode!=1605) {
                    diagnostics.Save(stepId+"-msi-"+index+"-result.json",new { product,result });
                    return result with { Details=result.Details+$"\n本轮已确认移除 {removed} 个 MSI，后续组件已停止，未自动回滚；计划和原值证据保留。",RebootPending=reboot };
                }
                RuntimeMsiProduct after=backend.ReadProduct(product.Code);
                /// 1605 代表产品已经不存在，是“复检后已卸载”，而 WiX 259 虽然成功返回，但 Windows 查询结果说产品仍存在，所以这是可恢复的不完整卸载，必须提供原因和未再动 DLL/INF 的边界。
                diagnostics.Event("msi-postcheck",new { product=product.Code, after.State, removed=after.State==MsiInstallState.Absent, wix259=result.Details.Contains("WixDependencyCheck",StringComparison.OrdinalIgnoreCase)&&result.Details.Contains("259",StringComparison.Ordinal) });
                // Success is decided by the fresh read, not the exit code: a product still
                // registered afterwards turns the result into a failed postcheck.
                if(after.State!=MsiInstallState.Absent)
                    result=result with { PostcheckPassed=false,RebootPending=reboot, Details="MSI 已结束但产品仍登记："+product.Code+"；未确认卸载成功，已停止后续步骤。\n"+result.Details };
                diagnostics.Save(stepId+"-msi-"+index+"-result.json",new { product,after,result });
                /// 1605 是已经处于目标状态；真实成功复检前不能替代卸载。WiX 259 即使退出成功但依赖仍在也不算成功，必须原样保留记录并继续重检测。
                if(!result.PostcheckPassed) return result;
                // A 1605 result means nothing was removed in this step, so it is not counted.
                if(result.ExitCode!=1605) removed++;
                // A reboot request stops before later products and before registration cleanup,
                // leaving the plan for a later run.
                if(result.RequiresReboot)
                    return new RuntimeStepResult(result.ExitCode,$"本轮已确认移除 {removed} 个 MSI；安装器要求重启，已停止后续组件和包装登记清理。重启后可按保存计划继续。",false,false,false,true,false);
            }
            token.ThrowIfCancellationRequested();
            /// 多个 Runtime 可以共享同一 MSI 产品码但使用不同的 WiX 包装
            /// 注册表卸载条目。先检查所有公开 MSI 产品已消失，再逐个删除
            /// 计划内的登记；绝不独立删除产品码或安装文件。
            foreach(string productCode in plan.Products)
                if(backend.ReadProduct(productCode).State!=MsiInstallState.Absent) throw new IOException("清理包装登记前发现 MSI 重新登记，停止。");
            backend.CleanupRegistration(plan);
            /// 记录已经由真实检测、事务和目标后复检验证，移走记录避免
            /// 重复 MSI 操作；任何中断都会保留重启后可继续的计划。
            string completedDirectory=Path.Combine(pendingRoot,"completed");
            Directory.CreateDirectory(completedDirectory);
            // The random suffix keeps repeated completions of the same entry from colliding in the
            // completed folder.
            File.Move(pending,Path.Combine(completedDirectory,planId+"-"+Guid.NewGuid().ToString("N")+".json"));
            // The exit code is 3010 when any reboot flag was collected, otherwise 0.
            return new RuntimeStepResult(reboot?3010:0,$"工具统一 MSI 卸载及包装登记复检通过；本轮移除 {removed} 个 MSI，未直接删除 DLL、INF 文件或安装缓存。"+(plan.RetainedProducts.Length==0?"":$"已保留 {plan.RetainedProducts.Length} 个已升级的 MSI，仅清理旧包装登记。"),false,removed==0&&plan.Registrations.Length==0,true,false,false);
        } catch(OperationCanceledException) {
            // Cancellation leaves the pending record in place; the next Prepare reloads it, and
            // products already gone are skipped.
            return new RuntimeStepResult(null,$"已停止后续卸载；本轮已确认移除 {removed} 个 MSI，未自动回滚；计划保留。",false,false,false,reboot,false);
        } catch(Exception ex) {
            // Any other exception, including validation failures from Prepare and ValidateProduct,
            // is recorded with the count removed so far and returned with exit code -1.
            diagnostics.Event("uninstall-failed",new { key=entry.KeyName,removed,detail=ex.ToString() });
            Log.Error("工具统一卸载失败",ex);
            /// 复检失败属于可重试证据状态，不是终局成功。
            return new RuntimeStepResult(-1,$"{ex.Message}\n本轮已确认移除 {removed} 个 MSI，未自动回滚；不执行 EXE/INF 卸载器，证据保留。",false,false,false,reboot,false);
        }
    }
}
