/*
 * Checks a bundled historical installer against an embedded JSON catalog and offers it as
 * ownership evidence for runtime owners. The catalog loads once, on first use of the type. Read
 * finds the entry for a client and architecture, checks size and SHA-256, then requires the bundle
 * identity proof to agree on signature, version and hash. Resolve attaches that proof to the
 * owners only when none of them already holds evidence.
 */
namespace RaldeTix.Services;
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text.Json;
internal sealed record Vc14OwnershipOriginal(string BundleId,string Architecture,string Version,string File,long Bytes,string Sha256,string Url);
internal static class Vc14OwnershipOriginals
{
    /// <summary>
    /// Filled by the static initializer, so a missing or unparsable resource surfaces as a type
    /// initialization failure on first access.
    /// </summary>
    internal static IReadOnlyList<Vc14OwnershipOriginal> Catalog{get;}=Load();
    private static IReadOnlyList<Vc14OwnershipOriginal> Load(){using Stream s=typeof(Vc14OwnershipOriginals).Assembly.GetManifestResourceStream("Vc14OwnershipOriginals.catalog.json")??throw new IOException("旧包装身份原包清单缺失。");return JsonSerializer.Deserialize<Vc14OwnershipOriginal[]>(s)??throw new IOException("旧包装身份原包清单无效。");}
    internal static Vc14BundleProof Read(string client,string arch,string root)
    {
        // SingleOrDefault throws if two catalog entries match the same id and architecture; no
        // match returns null, which Resolve treats as no bundled evidence.
        Vc14OwnershipOriginal? item=Catalog.SingleOrDefault(p=>Vc14BundleIdentity.SameId(client,p.BundleId)&&arch==p.Architecture);if(item is null)return null;
        string path=Path.Combine(root,item.File);
        try
        {
            path=RuntimeRepair.OfficialCppCatalog.Resolve(root,item.File);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // Size is compared first so a wrong-length file is rejected without hashing; the hash
            // covers the whole file because the stream was just opened at position zero.
            if(stream.Length!=item.Bytes||!Convert.ToHexString(SHA256.HashData(stream)).Equals(item.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("随工具提供的旧包装身份原包大小或SHA256不符。");
            var proof=Vc14BundleIdentity.Read(path,client,arch);
            if(!proof.Verified||!Vc14Catalog.SameVersion(proof.Version,item.Version)||!proof.Sha256.Equals(item.Sha256,StringComparison.OrdinalIgnoreCase))throw new IOException("旧包装身份原包未通过签名、版本、架构或内置BundleId核验："+proof.Reason);
            return proof with{Reason="随工具提供的微软历史原包已核验（仅作引用归属证明，不安装）"};
        }catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {return new Vc14BundleProof(path,"",client,item.Version,arch,false,"旧包装身份核验未完成："+ex.Message,"");}
    }
    internal static IReadOnlyList<Vc14DependencyOwner> Resolve(string client,string arch,IReadOnlyList<Vc14DependencyOwner> owners,string sourceRoot)
    {
        // Existing evidence wins: a single owner with a read issue, a cache or a proof leaves the
        // whole list unchanged.
        if(owners.Any(o=>o.ReadIssue.Length>0||o.CacheExists||o.Proof is not null))return owners;
        var proof=Read(client,arch,sourceRoot);if(proof is null)return owners;
        // With no registered owners, one synthetic owner is built from the proof itself, carrying
        // the proof's reason when it is unverified.
        if(owners.Count==0)return[new("BundledSignedOwnershipOriginal:"+proof.Path,proof.Name,proof.Version,"Microsoft Corporation",proof.Verified,proof.Verified,"NoArpRegistration;OwnershipEvidenceOnly",proof,proof.Verified?"":proof.Reason,"BundledSignedOwnershipOriginal")];
        return owners.Select(o=>{
            var residue=System.Text.RegularExpressions.Regex.Match(o.Name," - (14\\.\\d+\\.\\d+(?:\\.\\d+)?)$");
            // A name ending in, say, " - 14.30.1" yields 14.30.1; if that differs from the proof
            // version the owner gets a contradiction issue, and an unverified proof passes its own
            // reason instead.
            string identityIssue=!proof.Verified?proof.Reason:residue.Success&&!Vc14Catalog.SameVersion(residue.Groups[1].Value,proof.Version)?"旧包装登记名称中的版本与原包身份互相矛盾。":"";
            return Vc14DependencyPolicy.CompleteMissingOwnerIdentity(client,arch,o with{CacheExists=proof.Verified,CacheVerified=proof.Verified&&Vc14Catalog.SameVersion(o.Version,proof.Version),Proof=proof,IdentitySource="BundledSignedOwnershipOriginal",ReadIssue=identityIssue});
        }).ToArray();
    }
}
