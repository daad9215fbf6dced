using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RyGT
{
    public class LoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, removed by
        /// Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rygt-test-" + Guid.NewGuid().ToString("N"));

        public LoaderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // A plain ELF with one program header for each type, each segment 16 bytes of its number from 1.
        private static byte[] Elf(params uint[] types)
        {
            // The layout is a 64-byte ELF64 header, 56-byte program headers from 64, and data from
            // 0x100. Three headers end at 232, which is below 0x100.
            byte[] elf = new byte[0x100 + types.Length * 16];
            new byte[] { 0x7F, 0x45, 0x4C, 0x46 }.CopyTo(elf, 0);
            // Offset 32 holds e_phoff and offset 56 holds e_phnum.
            BitConverter.GetBytes(64L).CopyTo(elf, 32);
            BitConverter.GetBytes((ushort)types.Length).CopyTo(elf, 56);
            for (int i = 0; i < types.Length; i++)
            {
                int ph = 64 + i * 56;
                // Each header gets p_type at 0, p_flags at 4, p_offset at 8 and p_filesz at 32.
                BitConverter.GetBytes(types[i]).CopyTo(elf, ph);
                BitConverter.GetBytes(4u).CopyTo(elf, ph + 4);
                BitConverter.GetBytes(0x100L + i * 16).CopyTo(elf, ph + 8);
                BitConverter.GetBytes(16L).CopyTo(elf, ph + 32);
                for (int j = 0; j < 16; j++)
                    elf[0x100 + i * 16 + j] = (byte)(i + 1);
            }
            return elf;
        }

        private static byte[] Segment(byte[] elf, int index)
        {
            return elf.Skip(0x100 + index * 16).Take(16).ToArray();
        }

        // The SELF that wraps elf: its table of entries, the ELF header and program headers, then each
        // entry's bytes.
        private static byte[] Wrap(byte[] elf, params Tuple<long, byte[]>[] entries)
        {
            // The table starts with a 32-byte head and then 32 bytes per entry. Each entry holds
            // its info word, the offset of its bytes and their length.
            int phnum = BitConverter.ToUInt16(elf, 56), head = 32 + entries.Length * 32;
            List<byte> self = new List<byte>(new byte[head + 64 + phnum * 56]);
            for (int i = 0; i < 64 + phnum * 56; i++)
                self[head + i] = elf[i];
            for (int i = 0; i < entries.Length; i++)
            {
                // The offset is the list's length so far, so each entry's bytes follow the last.
                // For example, one entry with one program header puts its bytes at 64 + 120 = 184.
                byte[] entry = BitConverter.GetBytes(entries[i].Item1).Concat(BitConverter.GetBytes((long)self.Count))
                    .Concat(BitConverter.GetBytes((long)entries[i].Item2.Length)).ToArray();
                for (int j = 0; j < entry.Length; j++)
                    self[32 + i * 32 + j] = entry[j];
                self.AddRange(entries[i].Item2);
            }
            byte[] data = self.ToArray();
            // The magic, total size and entry count go in last, over the zeros the list began
            // with.
            new byte[] { (byte)'O', 0x15, (byte)'=', 0x1D }.CopyTo(data, 0);
            BitConverter.GetBytes((long)data.Length).CopyTo(data, 16);
            BitConverter.GetBytes((ushort)entries.Length).CopyTo(data, 24);
            return data;
        }

        private static Tuple<long, byte[]> Entry(int header, byte[] data, long flags = 0)
        {
            // The program header index starts at bit 20. For example, header 1 with no flags gives
            // 0x100800.
            return Tuple.Create(0x800 | (long)header << 20 | flags, data);
        }

        private static IEnumerable<T> All<T>(Control control) where T : Control
        {
            foreach (Control child in control.Controls)
            {
                if (child is T)
                    yield return (T)child;
                foreach (T inner in All<T>(child))
                    yield return inner;
            }
        }

        [Fact]
        public void LaunchWritesTheElfPreparesGameExeAndSavesTheFoldersForTheNextStart()
        {
            string home = Path.GetDirectoryName(typeof(LoaderForm).Assembly.Location);
            string exe = Path.Combine(home, "game.exe"), ini = Path.Combine(home, "RyGT.ini");
            // File.Delete ignores a missing file, so these only clear what an earlier run left.
            File.Delete(ini);
            File.Delete(exe + ".rsrc");
            string game = Path.Combine(dir, "game"), update = Path.Combine(dir, "update");
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(update);
            byte[] elf = Elf(0x61000010, 1);
            // The game's own eboot must stay untouched, because the update has one.
            byte[] gameEboot = Wrap(Elf(1), Entry(0, new byte[16]));
            File.WriteAllBytes(Path.Combine(game, "eboot.bin"), gameEboot);
            File.WriteAllBytes(Path.Combine(update, "eboot.bin"), Wrap(elf, Entry(0, Segment(elf, 0)), Entry(1, Segment(elf, 1))));

            using (LoaderForm form = new LoaderForm())
            {
                form.Show();
                // The boxes come in the order the rows were added: Game, Update, Modules, Fonts.
                TextBox[] boxes = All<TextBox>(form).ToArray();
                boxes[0].Text = game;
                boxes[1].Text = update;
                boxes[2].Text = "/modules";
                boxes[3].Text = "/fonts";
                All<Button>(form).Single(b => b.Tag as string == "accent").PerformClick();
            }

            Assert.Equal(Self.RelroToLoad(elf), File.ReadAllBytes(Path.Combine(update, "eboot.bin")));
            Assert.Equal(gameEboot, File.ReadAllBytes(Path.Combine(game, "eboot.bin")));
            Assert.True(GameExe.IsPrepared(exe));
            Assert.Equal(new[] { "game=" + game, "update=" + update, "modules=/modules", "fonts=/fonts" }, File.ReadAllLines(ini));
            using (LoaderForm again = new LoaderForm())
                Assert.Equal(new[] { game, update, "/modules", "/fonts" }, All<TextBox>(again).Select(box => box.Text));
        }

        [Fact]
        public void SelfSegmentsAreCopiedThroughTheTableAndALaterEntryWins()
        {
            byte[] elf = Elf(1, 1);
            // Entries are applied in table order, so the last one for header 0 replaces the zeros
            // before it.
            Assert.Equal(elf, Self.ToElf(Wrap(elf, Entry(1, Segment(elf, 1)), Entry(0, new byte[16]), Entry(0, Segment(elf, 0))), "eboot.bin"));
        }

        [Theory]
        [InlineData(2L, "encrypted or compressed")]
        [InlineData(-1L, "neither a SELF nor an ELF")]
        public void SelfRefusesWhatItCannotTurnIntoAnElf(long flags, string message)
        {
            byte[] elf = Elf(1);
            // A negative value stands for 64 zero bytes with no SELF or ELF header at all.
            byte[] data = flags < 0 ? new byte[64] : Wrap(elf, Entry(0, Segment(elf, 0), flags));
            Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Self.ToElf(data, "eboot.bin")).Message);
        }

        [Fact]
        public void SelfReturnsAnElfAsItIsAndReflagsRelro()
        {
            byte[] elf = Elf(0x61000010, 1);
            // An ELF comes back as the same array, not a copy.
            Assert.Same(elf, Self.ToElf(elf, "eboot.bin"));
            byte[] load = Self.RelroToLoad((byte[])elf.Clone());
            // Only the first program header's type and flags change. Everything from 120 on, which
            // is the second header and the data, stays as it was.
            Assert.Equal(new byte[] { 1, 0, 0, 0, 6, 0, 0, 0 }, load.Skip(64).Take(8));
            Assert.Equal(elf.Skip(120), load.Skip(120));
        }

        [Fact]
        public void SettingsFollowTheRulesOfTheirFile()
        {
            string path = Path.Combine(dir, "RyGT.ini");
            // The lines show the rules. A line without '=' is skipped, keys are trimmed, and a
            // value splits at the first '='. An unknown key is ignored, and the last of two
            // duplicates wins.
            File.WriteAllLines(path, new[] { "no setting", " game = /g=1 ", "color=red", "update=/a", "update=/b" });
            Settings settings = new Settings(path);
            Assert.Equal(new[] { "/g=1", "/b", "", "" }, new[] { settings.Game, settings.Update, settings.Modules, settings.Fonts });
            settings.Fonts = " /f ";
            settings.Save();
            // All four keys are written in a fixed order, with values as set. Trimming happens
            // only on reading.
            Assert.Equal(new[] { "game=/g=1", "update=/b", "modules=", "fonts= /f " }, File.ReadAllLines(path));
            Assert.Equal("/f", new Settings(path).Fonts);
        }

        [Fact]
        public void GameExePreparedTwiceIsTheSameFile()
        {
            string exe = Path.Combine(dir, "game.exe");
            // Works on a copy in the test's folder.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(LoaderForm).Assembly.Location), "game.exe"), exe);
            GameExe.Prepare(exe);
            byte[] once = File.ReadAllBytes(exe);
            Assert.True(GameExe.IsPrepared(exe));
            GameExe.Prepare(exe);
            Assert.Equal(once, File.ReadAllBytes(exe));
        }
    }
}
