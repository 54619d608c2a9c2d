/*
 * Parses the headers of a PE file from a read-only stream to find its machine type and the DLL
 * names it imports, directly or by delay load, without loading or running it. TryRead opens the
 * file and hands it to TryParse. TryParse checks the DOS header, NT signature, COFF header,
 * optional header and section table in that order, and rejects the file with a message at the
 * first bad field. The section list and SizeOfHeaders stored along the way are what
 * TryRvaToFileOffset uses to map the import directories' RVAs to file offsets, so import parsing
 * runs only after the section table is loaded. Problems inside the import data are collected as
 * diagnostics instead of failing the read.
 */
using System.Buffers.Binary;

using VCRedistFix.Models;

namespace VCRedistFix.Services;

/// <summary>
/// Result of a successful parse. The collections default to empty arrays, so the placeholder
/// returned on failure contains no nulls.
/// </summary>
internal sealed class PeModuleData
{
    public ushort Machine { get; init; }

    public string MachineDisplay { get; init; } = string.Empty;

    public IReadOnlyList<GameModuleImport> Imports { get; init; } = Array.Empty<GameModuleImport>();

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The section header fields needed to translate an RVA into a file offset.
/// </summary>
internal sealed class PeSection
{
    public uint VirtualAddress { get; init; }

    public uint VirtualSize { get; init; }

    public uint RawAddress { get; init; }

    public uint RawSize { get; init; }
}

/// <summary>
/// 只读取 PE 的 DOS/NT/Optional/section/import 元数据，不加载目标模块，也不执行目标代码。
/// </summary>
internal sealed partial class PeModuleReader : IDisposable
{
    /// <summary>
    /// Size of one import descriptor in the PE format. It is also the stride used when stepping
    /// through the import directory.
    /// </summary>
    private const int ImageImportDescriptorSize = 20;

    /// <summary>
    /// Size of one delay-load descriptor, used the same way for the delay-load directory.
    /// </summary>
    private const int ImageDelayImportDescriptorSize = 32;

    /// <summary>
    /// This limit and the four below reject corrupt headers before any large buffer or long loop.
    /// They cap the section count, optional header bytes, import directory bytes, descriptors per
    /// directory, and bytes in one DLL name.
    /// </summary>
    private const int MaxSectionCount = 96;

    private const int MaxOptionalHeaderSize = 4096;

    private const int MaxDirectorySize = 4 * 1024 * 1024;

    private const int MaxDescriptorCount = 4096;

    private const int MaxImportNameLength = 260;

    private readonly FileStream _stream;

    /// <summary>
    /// Set by TryParse. Any RVA below this value is read straight from the header area at the same
    /// file offset.
    /// </summary>
    private uint _sizeOfHeaders;

    private readonly List<PeSection> _sections = new();

    private PeModuleReader(FileStream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Only the listed exception kinds become a false result with a message; any other exception
    /// propagates, and data stays an empty PeModuleData on failure. FileShare.ReadWrite | Delete
    /// lets the read succeed while other handles have the file open for writing or deletion.
    /// </summary>
    public static bool TryRead(string path, out PeModuleData data, out string failure)
    {
        data = new PeModuleData();
        failure = null;
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            using var reader = new PeModuleReader(stream);
            return reader.TryParse(out data, out failure);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
            or NotSupportedException or System.Security.SecurityException)
        {
            failure = "无法读取文件：" + ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        _stream.Dispose();
    }

    private bool TryParse(out PeModuleData data, out string failure)
    {
        data = new PeModuleData();
        failure = null;
        // 64 bytes is the size of the DOS header. e_lfanew, the offset of the NT headers, sits at
        // byte 60.
        if (_stream.Length < 64)
        {
            failure = "文件过短，缺少完整 DOS 头。";
            return false;
        }

        // ntOffset is read as a signed value, so the < 64 test rejects both negative offsets and
        // an NT header that overlaps the DOS header.
        if (!TryReadUInt16(0, out var dosSignature) || dosSignature != 0x5A4D || !TryReadInt32(60, out var ntOffset) || ntOffset < 64)
        {
            failure = "缺少有效的 MZ 头或 e_lfanew。";
            return false;
        }

        // The 24 bytes cover the 4-byte signature and the 20-byte COFF header, and they must fit
        // in the file before any field is read.
        if (!TryAddOffset(ntOffset, 24, out var coffHeaderEnd) || coffHeaderEnd > _stream.Length
            || !TryReadUInt32(ntOffset, out var ntSignature) || ntSignature != 0x00004550)
        {
            failure = "PE 头偏移越界或签名无效。";
            return false;
        }

        var coffOffset = ntOffset + 4L;
        if (!TryReadUInt16(coffOffset, out var machine)
            || !TryReadUInt16(coffOffset + 2, out var numberOfSections)
            || !TryReadUInt16(coffOffset + 16, out var sizeOfOptionalHeader))
        {
            failure = "COFF 头不完整。";
            return false;
        }

        // 96 is the smallest size that still holds the PE32 directory count field (offset 92, 4
        // bytes). A PE32+ header that small fails the count read below at offset 108.
        if (numberOfSections == 0 || numberOfSections > MaxSectionCount
            || sizeOfOptionalHeader < 96 || sizeOfOptionalHeader > MaxOptionalHeaderSize)
        {
            failure = "section 数量或 Optional Header 大小超出安全范围。";
            return false;
        }

        var optionalHeaderOffset = ntOffset + 24L;
        // Each section header takes 40 bytes. TryAddOffset guards these sums against long
        // overflow.
        if (!TryAddOffset(optionalHeaderOffset, sizeOfOptionalHeader, out var optionalHeaderEnd)
            || !TryAddOffset(optionalHeaderEnd, numberOfSections * 40L, out var sectionTableEnd)
            || sectionTableEnd > _stream.Length)
        {
            failure = "Optional Header 或 section 表越界。";
            return false;
        }

        var optionalHeader = new byte[sizeOfOptionalHeader];
        if (!TryReadBytes(optionalHeaderOffset, optionalHeader)
            || !TryReadUInt16(optionalHeader, 0, out var optionalMagic)
            || optionalMagic is not (0x10B or 0x20B))
        {
            failure = "Optional Header 格式无效，仅支持 PE32/PE32+。";
            return false;
        }

        // PE32 and PE32+ place NumberOfRvaAndSizes and the directory array at different offsets,
        // because PE32+ has wider fields before them. Each directory entry is 8 bytes, so a
        // 224-byte PE32 header has room for (224 - 96) / 8 = 16 entries, the most that is
        // accepted.
        var directoryCountOffset = optionalMagic == 0x10B ? 92 : 108;
        var dataDirectoryOffset = optionalMagic == 0x10B ? 96 : 112;
        if (!TryReadUInt32(optionalHeader, directoryCountOffset, out var directoryCount)
            || directoryCount > 16
            || dataDirectoryOffset > optionalHeader.Length
            || directoryCount > (optionalHeader.Length - dataDirectoryOffset) / 8)
        {
            failure = "数据目录数量或范围无效。";
            return false;
        }

        // SizeOfHeaders sits at offset 60 in both optional header forms.
        if (!TryReadUInt32(optionalHeader, 60, out _sizeOfHeaders) || _sizeOfHeaders > _stream.Length)
        {
            failure = "SizeOfHeaders 超出文件范围。";
            return false;
        }

        _sections.Clear();
        for (var index = 0; index < numberOfSections; index++)
        {
            var sectionOffset = optionalHeaderEnd + (index * 40L);
            // Offsets within the 40-byte section header: virtual size at 8, virtual address at 12,
            // raw size at 16 and raw data pointer at 20.
            if (!TryReadUInt32(sectionOffset + 8, out var virtualSize)
                || !TryReadUInt32(sectionOffset + 12, out var virtualAddress)
                || !TryReadUInt32(sectionOffset + 16, out var rawSize)
                || !TryReadUInt32(sectionOffset + 20, out var rawAddress))
            {
                failure = "section 表读取失败。";
                return false;
            }

            // A section with raw size 0 is kept but never yields bytes, because TryRvaToFileOffset
            // requires every read to fit within RawSize.
            if (rawSize > 0 && (!TryAddOffset(rawAddress, rawSize, out var rawEnd) || rawEnd > _stream.Length))
            {
                failure = "section raw 数据范围越界。";
                return false;
            }

            _sections.Add(new PeSection
            {
                VirtualAddress = virtualAddress,
                VirtualSize = virtualSize,
                RawAddress = rawAddress,
                RawSize = rawSize
            });
        }

        var imports = new List<GameModuleImport>();
        var diagnostics = new List<string>();
        // Directory 1 is the import table and directory 13 is the delay-load import table. Both
        // append to the same list, tagged by kind, with direct imports first.
        ParseImportDirectory(optionalHeader, dataDirectoryOffset, directoryCount, 1, GameImportKind.Import, imports, diagnostics);
        ParseImportDirectory(optionalHeader, dataDirectoryOffset, directoryCount, 13, GameImportKind.DelayLoadImport, imports, diagnostics);
        data = new PeModuleData
        {
            Machine = machine,
            MachineDisplay = GetMachineDisplay(machine),
            Imports = imports,
            Diagnostics = diagnostics
        };
        return true;
    }

    private void ParseImportDirectory(
        byte[] optionalHeader,
        int directoryOffset,
        uint directoryCount,
        int directoryIndex,
        GameImportKind importKind,
        ICollection<GameModuleImport> imports,
        ICollection<string> diagnostics)
    {
        // If the directory count stops before this index, the file simply has no such directory,
        // and that is not recorded as a diagnostic.
        if (directoryIndex >= directoryCount)
        {
            return;
        }

        if (!TryReadUInt32(optionalHeader, directoryOffset + (directoryIndex * 8), out var rva)
            || !TryReadUInt32(optionalHeader, directoryOffset + (directoryIndex * 8) + 4, out var size))
        {
            diagnostics.Add($"{importKind} 目录项不完整。");
            return;
        }

        if (rva == 0 && size == 0)
        {
            return;
        }

        var descriptorSize = importKind == GameImportKind.Import
            ? ImageImportDescriptorSize : ImageDelayImportDescriptorSize;
        // The size must hold at least one descriptor, and the directory's end must stay within
        // 32-bit RVA space.
        if (rva == 0 || size < descriptorSize || size > MaxDirectorySize
            || (long)rva + size > uint.MaxValue)
        {
            diagnostics.Add($"{importKind} 目录范围无效。");
            return;
        }

        // descriptor 数量同时受目录大小和合理上限的约束，防止损坏文件造成过度循环。
        var directoryEnd = (long)rva + size;
        var sawTerminator = false;
        // A descriptor that does not fit the declared directory, or cannot be mapped to the file,
        // ends the scan. A bad name only skips that one descriptor. Duplicate DLL names are added
        // again.
        for (var index = 0; index < MaxDescriptorCount; index++)
        {
            var descriptorRva = rva + (long)index * descriptorSize;
            if (descriptorRva + descriptorSize > directoryEnd || descriptorRva > uint.MaxValue
                || !TryReadRvaBytes((uint)descriptorRva, descriptorSize, out var descriptor))
            {
                diagnostics.Add($"{importKind} descriptor 超出目录或 section 边界。");
                break;
            }

            // An all-zero descriptor marks the end of the table.
            if (descriptor.All(value => value == 0))
            {
                sawTerminator = true;
                break;
            }

            // The DLL name RVA is at offset 12 of an import descriptor and at offset 4 of a
            // delay-load descriptor.
            var nameRvaOffset = importKind == GameImportKind.Import ? 12 : 4;
            var dependencyNameRva = BinaryPrimitives.ReadUInt32LittleEndian(descriptor.AsSpan(nameRvaOffset, 4));
            string stringError = null;
            // stringError stays null when the name RVA is zero, so the generic message is used in
            // that case.
            if (dependencyNameRva == 0 || !TryReadAsciiString(dependencyNameRva, out var dependencyName, out stringError))
            {
                diagnostics.Add(stringError ?? $"{importKind} descriptor 缺少有效 DLL 名称。");
                continue;
            }

            if (!IsSafeDependencyName(dependencyName))
            {
                diagnostics.Add($"{importKind} 中的 DLL 名称包含不安全路径内容。");
                continue;
            }

            imports.Add(new GameModuleImport
            {
                DependencyName = dependencyName,
                ImportKind = importKind
            });
        }

        // This is reached both when the loop hits MaxDescriptorCount and when it broke on a
        // boundary error, so such a break adds two diagnostics.
        if (!sawTerminator)
        {
            diagnostics.Add($"{importKind} descriptor 数量达到上限或缺少终止项。");
        }
    }

    /// <summary>
    /// Reads up to 260 bytes before a zero byte, mapping each byte through the RVA table
    /// separately. A name that spans two sections adjacent in RVA space is therefore still read.
    /// Bytes above 127 come out as '?' through Encoding.ASCII.
    /// </summary>
    private bool TryReadAsciiString(uint rva, out string value, out string error)
    {
        value = string.Empty;
        error = null;
        var bytes = new List<byte>(Math.Min(MaxImportNameLength, 64));
        for (var index = 0; index < MaxImportNameLength; index++)
        {
            if ((ulong)rva + (uint)index > uint.MaxValue || !TryReadRvaBytes(rva + (uint)index, 1, out var one))
            {
                error = "DLL 名称字符串超出 section 或文件边界。";
                return false;
            }

            if (one[0] == 0)
            {
                value = System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                return true;
            }

            bytes.Add(one[0]);
        }

        error = $"DLL 名称字符串超过 {MaxImportNameLength} 字节且没有终止符。";
        return false;
    }

    private bool TryReadRvaBytes(uint rva, int count, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (count <= 0 || !TryRvaToFileOffset(rva, count, out var fileOffset))
        {
            return false;
        }

        bytes = new byte[count];
        return TryReadBytes(fileOffset, bytes);
    }

    /// <summary>
    /// Header RVAs map one-to-one to file offsets. Otherwise the first section whose range
    /// [VirtualAddress, VirtualAddress + max(VirtualSize, RawSize)) holds rva decides, and the read
    /// must lie inside its raw data. Example: VirtualAddress 0x2000, VirtualSize 0x1800, RawSize
    /// 0x1000, RawAddress 0x600. rva 0x2100 maps to 0x700, while rva 0x3200 is in range but past
    /// RawSize, so false is returned without trying any other section.
    /// </summary>
    private bool TryRvaToFileOffset(uint rva, int count, out long fileOffset)
    {
        fileOffset = 0;
        if (count <= 0)
        {
            return false;
        }

        if (rva < _sizeOfHeaders)
        {
            if ((long)rva + count > _sizeOfHeaders || (long)rva + count > _stream.Length)
            {
                return false;
            }

            fileOffset = rva;
            return true;
        }

        foreach (var section in _sections)
        {
            var mappedSize = Math.Max(section.VirtualSize, section.RawSize);
            if (mappedSize == 0 || rva < section.VirtualAddress || (long)rva - section.VirtualAddress >= mappedSize)
            {
                continue;
            }

            var offsetInSection = (long)rva - section.VirtualAddress;
            if (offsetInSection + count > section.RawSize || section.RawAddress + offsetInSection + count > _stream.Length)
            {
                return false;
            }

            fileOffset = section.RawAddress + offsetInSection;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A zero-byte read before the
    /// buffer is full means the file ended, and the method returns false. Setting Position first
    /// makes every read absolute rather than sequential.
    /// </summary>
    private bool TryReadBytes(long offset, byte[] buffer)
    {
        if (offset < 0 || offset + buffer.Length > _stream.Length)
        {
            return false;
        }

        _stream.Position = offset;
        var total = 0;
        while (total < buffer.Length)
        {
            var read = _stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    private bool TryReadUInt16(long offset, out ushort value)
    {
        value = 0;
        var bytes = new byte[2];
        return TryReadBytes(offset, bytes) && TryReadUInt16(bytes, 0, out value);
    }

    /// <summary>
    /// Signed, so that TryParse can reject a negative e_lfanew.
    /// </summary>
    private bool TryReadInt32(long offset, out int value)
    {
        value = 0;
        var bytes = new byte[4];
        if (!TryReadBytes(offset, bytes))
        {
            return false;
        }

        value = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        return true;
    }

    private bool TryReadUInt32(long offset, out uint value)
    {
        value = 0;
        var bytes = new byte[4];
        if (!TryReadBytes(offset, bytes))
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        return true;
    }

    /// <summary>
    /// These buffer overloads read from the in-memory copy of the optional header, and return false
    /// on a buffer too short for the read.
    /// </summary>
    private static bool TryReadUInt16(byte[] buffer, int offset, out ushort value)
    {
        value = 0;
        if (offset < 0 || offset + 2 > buffer.Length)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset, 2));
        return true;
    }

    private static bool TryReadUInt32(byte[] buffer, int offset, out uint value)
    {
        value = 0;
        if (offset < 0 || offset + 4 > buffer.Length)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset, 4));
        return true;
    }

    /// <summary>
    /// Fails on negative inputs or a sum beyond long.MaxValue, so later range comparisons never see
    /// a wrapped value.
    /// </summary>
    private static bool TryAddOffset(long offset, long size, out long result)
    {
        result = 0;
        if (offset < 0 || size < 0 || offset > long.MaxValue - size)
        {
            return false;
        }

        result = offset + size;
        return true;
    }

    /// <summary>
    /// Only the three listed machine values get names. Any other value is shown as four hex digits.
    /// </summary>
    private static string GetMachineDisplay(ushort machine)
    {
        return machine switch
        {
            0x014C => "x86 (0x014C)",
            0x8664 => "x64 (0x8664)",
            0xAA64 => "ARM64 (0xAA64)",
            _ => $"未知架构 (0x{machine:X4})"
        };
    }
}
