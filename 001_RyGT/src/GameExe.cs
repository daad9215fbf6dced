/*
 * Marks a Windows executable as prepared by giving it an icon group and the GUI subsystem. HasIcon
 * looks for group icon 1 through a resource-only load, and ReadSubsystem reads the PE optional
 * header directly. Prepare runs ApplyIcon or WriteSubsystem only for whichever check fails, so a
 * second call changes nothing. ApplyIcon stages all icon resources in one update that is either
 * committed or discarded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RyGT
{
    // Writes the launcher's icon and the GUI subsystem into the game's executable.
    internal static class GameExe
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr BeginUpdateResource(string file, bool deleteExisting);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateResource(IntPtr update, IntPtr type, IntPtr name, ushort language, byte[] data, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool EndUpdateResource(IntPtr update, bool discard);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string file, IntPtr reserved, uint flags);
        [DllImport("kernel32.dll")]
        static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr module);

        /// <summary>
        /// These are the Win32 resource types RT_ICON and RT_GROUP_ICON, and
        /// IMAGE_SUBSYSTEM_WINDOWS_GUI.
        /// </summary>
        const int RtIcon = 3;
        const int RtGroupIcon = 14;
        const ushort GuiSubsystem = 2;

        public static bool IsPrepared(string exe)
        {
            return HasIcon(exe) && ReadSubsystem(exe) == GuiSubsystem;
        }

        public static void Prepare(string exe)
        {
            if (!HasIcon(exe))
                ApplyIcon(exe);
            if (ReadSubsystem(exe) != GuiSubsystem)
                WriteSubsystem(exe, GuiSubsystem);
        }

        static long SubsystemOffset(BinaryReader reader)
        {
            // 0x3C in the DOS header holds e_lfanew, the file offset of the PE signature.
            reader.BaseStream.Position = 0x3C;
            int peOffset = reader.ReadInt32();
            // PE signature (4) + COFF header (20) + Subsystem's offset in the optional header (68).
            return peOffset + 4 + 20 + 68;
        }

        static ushort ReadSubsystem(string exe)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(exe)))
            {
                reader.BaseStream.Position = SubsystemOffset(reader);
                return reader.ReadUInt16();
            }
        }

        static void WriteSubsystem(string exe, ushort subsystem)
        {
            using (FileStream stream = new FileStream(exe, FileMode.Open, FileAccess.ReadWrite))
            {
                // The reader is left undisposed because disposing a BinaryReader closes the stream
                // that the write still needs.
                stream.Position = SubsystemOffset(new BinaryReader(stream));
                stream.Write(BitConverter.GetBytes(subsystem), 0, 2);
            }
        }

        // Checked first so a restart never rewrites the resources.
        static bool HasIcon(string exe)
        {
            // 0x22 is LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE, so the file is
            // mapped only for resource lookup. A file that fails to load counts as having no icon.
            IntPtr module = LoadLibraryEx(exe, IntPtr.Zero, 0x22);
            if (module == IntPtr.Zero)
                return false;
            try
            {
                return FindResource(module, (IntPtr)1, (IntPtr)RtGroupIcon) != IntPtr.Zero;
            }
            finally { FreeLibrary(module); }
        }

        static void ApplyIcon(string exe)
        {
            byte[] icon;
            using (Stream stream = typeof(GameExe).Assembly.GetManifestResourceStream("ryGT.ico"))
            {
                if (stream == null)
                    throw new Exception("RyGT.exe has no embedded icon.");
                icon = new byte[stream.Length];
                stream.Read(icon, 0, icon.Length);
            }

            // ICONDIR starts with 16-bit reserved, type and count fields, so count sits at byte 4
            // and the 16-byte entries start at byte 6.
            int count = BitConverter.ToUInt16(icon, 4);
            // Passing false keeps the executable's other resources.
            IntPtr update = BeginUpdateResource(exe, false);
            if (update == IntPtr.Zero)
                throw new Exception("Could not open " + exe + " (error " + Marshal.GetLastWin32Error() + ").");

            bool committed = false;
            try
            {
                using (MemoryStream group = new MemoryStream())
                using (BinaryWriter groupWriter = new BinaryWriter(group))
            {
                groupWriter.Write((ushort)0);          // reserved
                groupWriter.Write((ushort)1);          // type: icon
                groupWriter.Write((ushort)count);
                for (int i = 0; i < count; i++)
                {
                    // For example, the third image (i = 2) has its entry at byte 38, with its size
                    // at +8 and its data offset within the .ico at +12.
                    int entry = 6 + 16 * i;
                    int size = BitConverter.ToInt32(icon, entry + 8);
                    int offset = BitConverter.ToInt32(icon, entry + 12);
                    byte[] payload = new byte[size];
                    Array.Copy(icon, offset, payload, 0, size);
                    if (!UpdateResource(update, (IntPtr)RtIcon, (IntPtr)(i + 1), 0, payload, (uint)size))
                        throw new Exception("Could not add the icon (error " + Marshal.GetLastWin32Error() + ").");

                    // ICONDIR entries are byte-for-byte GRPICONDIRENTRY except for the
                    // trailing file offset, which resources drop.
                    groupWriter.Write(icon, entry, 12);
                    // This ID takes the place of the file offset and points the entry at RT_ICON i
                    // + 1. Each group entry is 14 bytes, so three images give a 6 + 3*14 = 48 byte
                    // group.
                    groupWriter.Write((ushort)(i + 1));
                }
                byte[] groupData = group.ToArray();
                if (!UpdateResource(update, (IntPtr)RtGroupIcon, (IntPtr)1, 0, groupData, (uint)groupData.Length))
                    throw new Exception("Could not add the icon group (error " + Marshal.GetLastWin32Error() + ").");
                // This is reached only after both resource kinds are staged. Any exception before
                // it leaves the flag false.
                committed = true;
            }
            }
            finally
            {
                // Uncommitted changes are discarded. A failure here is raised only after a commit,
                // so an earlier exception is not masked.
                if (!EndUpdateResource(update, !committed) && committed)
                    throw new Exception("Could not write the icon into " + exe + " (error " + Marshal.GetLastWin32Error() + ").");
            }
        }
    }
}
