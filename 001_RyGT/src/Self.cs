using System;
using System.Collections.Generic;

namespace RyGT
{
    // Turns a decrypted SELF dump back into the plain ELF it wraps: the ELF header
    // and program headers follow the SELF's segment table, and each segment is
    // copied from the file range the table points at.
    internal static class Self
    {
        // True for a dump that is already a plain ELF.
        public static bool IsElf(byte[] data)
        {
            return data.Length >= 4 && data[0] == 0x7F && data[1] == 0x45 && data[2] == 0x4C && data[3] == 0x46;
        }

        // Reassembles a SELF as the ELF its segments hold: the ELF header and program
        // headers that follow the SELF table, and each segment read back through the
        // table's extents.
        public static byte[] ToElf(byte[] data, string name)
        {
            if (IsElf(data))
                return data; // Already a plain ELF.
            // The header must be at least 32 bytes, because the segment table starts there.
            if (data.Length < 32 || data[0] != 'O' || data[1] != 0x15 || data[2] != '=' || data[3] != 0x1D)
                throw new Exception(name + " is neither a SELF nor an ELF file.");

            // The entry count is at byte 24. Each 32-byte entry holds flags, offset and size.
            int entries = BitConverter.ToUInt16(data, 24);
            Dictionary<long, long[]> segments = new Dictionary<long, long[]>();
            for (int i = 0; i < entries; i++)
            {
                long propertyFlags = (long)BitConverter.ToUInt64(data, 32 + i * 32);
                long offset = (long)BitConverter.ToUInt64(data, 40 + i * 32);
                long filesz = (long)BitConverter.ToUInt64(data, 48 + i * 32);
                if ((propertyFlags & 10) != 0) // encrypted | compressed
                    throw new Exception(name + " has encrypted or compressed segments. The dump must be decrypted.");
                // Bit 0x800 marks an entry that holds a program header's data, and bits 20-31 give
                // that header's index. A later entry for the same index wins.
                if ((propertyFlags & 0x800) != 0)
                    segments[(propertyFlags >> 20) & 0xFFF] = new long[] { offset, filesz };
            }

            // The ELF header follows the table directly. For example, 4 entries put it at 32 + 128
            // = 160.
            int ehOffset = 32 + entries * 32;
            long phOffset = (long)BitConverter.ToUInt64(data, ehOffset + 32);
            int phnum = BitConverter.ToUInt16(data, ehOffset + 56);
            // With e_phoff at 64, the program headers follow the 64-byte header, so both are
            // copied as one block. For example, phnum 5 gives 64 + 280 = 344 bytes.
            if (phOffset != 64)
                throw new Exception(name + ": unexpected ELF header layout.");

            int phTableEnd = 64 + phnum * 56;
            long elfLen = phTableEnd;
            List<long[]> phdrs = new List<long[]>();
            for (int i = 0; i < phnum; i++)
            {
                int ph = ehOffset + 64 + i * 56;
                long p_type = BitConverter.ToUInt32(data, ph);
                long p_offset = (long)BitConverter.ToUInt64(data, ph + 8);
                long p_filesz = (long)BitConverter.ToUInt64(data, ph + 32);
                phdrs.Add(new long[] { p_type, p_offset, p_filesz });
                // The output is sized to the furthest segment end. Segments with no data left to
                // copy stay zero-filled.
                elfLen = Math.Max(elfLen, p_offset + p_filesz);
            }

            byte[] elf = new byte[elfLen];
            Array.Copy(data, ehOffset, elf, 0, phTableEnd);
            long selfSize = (long)BitConverter.ToUInt64(data, 16);
            for (int index = 0; index < phdrs.Count; index++)
            {
                long p_type = phdrs[index][0];
                long p_offset = phdrs[index][1];
                long p_filesz = phdrs[index][2];
                if (p_filesz == 0)
                    continue;
                long[] segment;
                if (segments.TryGetValue(index, out segment))
                    Array.Copy(data, segment[0], elf, p_offset, Math.Min(segment[1], p_filesz));
                else if (p_type == 0x6FFFFF01 && selfSize + p_filesz <= data.Length)
                    Array.Copy(data, selfSize, elf, p_offset, p_filesz);
            }
            return elf;
        }

        // Re-flags every RELRO program header as a read-write PT_LOAD.
        public static byte[] RelroToLoad(byte[] elf)
        {
            // e_phoff is at 32 and e_phnum at 56. Each 64-bit program header is 56 bytes, with
            // p_flags at +4.
            long phOffset = (long)BitConverter.ToUInt64(elf, 32);
            int phnum = BitConverter.ToUInt16(elf, 56);
            const uint PT_RELRO = 0x61000010;
            for (int i = 0; i < phnum; i++)
            {
                int o = (int)phOffset + i * 56;
                if (BitConverter.ToUInt32(elf, o) == PT_RELRO)
                {
                    BitConverter.GetBytes(1u).CopyTo(elf, o);        // PT_LOAD
                    BitConverter.GetBytes(6u).CopyTo(elf, o + 4);    // PF_R | PF_W
                }
            }
            return elf;
        }
    }
}
