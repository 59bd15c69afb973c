/*
 * Establishes which Burn bundle a vc_redist executable belongs to. ReadId finds the single
 * .wixburn PE section and requires it to lie between the headers and the certificate data, so the
 * signature covers it. It then checks the section's 48-byte header and returns the embedded GUID
 * in braced form. Read adds the file's SHA-256, its version information and the package trust
 * check, and FixedCacheCandidates builds the path where a cached copy for a client is expected.
 */
using System.Buffers.Binary;
using System.Reflection.PortableExecutable;

namespace RaldeTix.Services;

sealed record Vc14BundleProof(string Path,string Sha256,string BundleId,string Version,string Architecture,bool Verified,string Reason,string Name="");

static class Vc14BundleIdentity
{
    internal static string ReadId(Stream stream)
    {
        using var pe=new PEReader(stream,PEStreamOptions.LeaveOpen); var headers=pe.PEHeaders;
        var sections=headers.SectionHeaders.Where(s=>s.Name==".wixburn").ToArray();
        var certificate=headers.PEHeader?.CertificateTableDirectory??default;
        if(sections.Length!=1||certificate.RelativeVirtualAddress<=0||certificate.Size<=0||certificate.RelativeVirtualAddress+(long)certificate.Size>stream.Length)throw new System.IO.IOException("未发现唯一且带签名的 Burn 身份段");
        var section=sections[0];
        if(section.SizeOfRawData<48||section.PointerToRawData<headers.PEHeader.SizeOfHeaders||section.PointerToRawData+(long)section.SizeOfRawData>certificate.RelativeVirtualAddress)throw new System.IO.IOException("Burn 身份段不在签名覆盖的有效范围内");
        stream.Position=section.PointerToRawData;Span<byte> data=stackalloc byte[48];stream.ReadExactly(data);
        if(BinaryPrimitives.ReadUInt32LittleEndian(data)!=0x00f1_4300||BinaryPrimitives.ReadUInt32LittleEndian(data[4..]) !=2)throw new System.IO.IOException("不支持的 Burn 身份格式，未猜测包装归属");
        var id=new Guid(data.Slice(8,16));if(id==Guid.Empty)throw new System.IO.IOException("原包 BundleId 为空");
        return id.ToString("B");
    }
    /// <summary>
    /// Reads the signed identity of one cached or bundled vc_redist package: hash, embedded
    /// BundleId, version and display name. Verified needs the Microsoft signature for this
    /// architecture and a BundleId equal to the expected client; read failures give an unverified
    /// proof with the reason, never an exception.
    /// </summary>
    internal static Vc14BundleProof Read(string path,string client,string arch)
    {
        try
        {
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // HashData reads to the end of the stream, so the position is reset before ReadId
            // parses the headers.
            var sha=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));stream.Position=0;var id=ReadId(stream);
            var info=System.Diagnostics.FileVersionInfo.GetVersionInfo(path);var version=info.FileVersion??"";var name=info.FileDescription??"";
            bool signed=Vc14PackageTrust.Verify(path,version,arch),same=SameId(id,client);
            // If the signature check fails, the reason names the signature even when the ids also
            // differ.
            return new(path,sha,id,version,arch,signed&&same,signed?same?"微软签名与内置 BundleId 核验通过":"内置 BundleId 与引用不符："+id:"微软签名、版本或架构未通过核验",name);
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or BadImageFormatException or InvalidOperationException)
        {return new(path,"",client,"",arch,false,"包装身份读取失败："+ex.Message);}
    }
    internal static bool SameId(string first,string second)=>Guid.TryParse(first,out var a)&&Guid.TryParse(second,out var b)&&a!=Guid.Empty&&a==b;
    internal static IReadOnlyList<string> FixedCacheCandidates(string cacheRoot,string client,string arch)
    {
        // client must be an exact, non-empty braced GUID. The three folder names differ only in
        // letter case, so the case-insensitive Distinct leaves one path, built from client as
        // given.
        if(!Guid.TryParseExact(client,"B",out var id)||id==Guid.Empty||arch is not("x64"or"x86"))return Array.Empty<string>();
        return new[] {client,id.ToString("B"),id.ToString("B").ToUpperInvariant()}.Distinct(StringComparer.OrdinalIgnoreCase).Select(folder=>Path.Combine(cacheRoot,folder,"vc_redist."+arch+".exe")).ToArray();
    }
}
