using System;
using System.IO;

namespace RyGT
{
    // Stand-in for the game's emulated executable that RyGT starts as game.exe: it reads the settings
    // file it is given, prints the folders and tells which eboot.bin it would run.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Settings settings = new Settings(args[0]);
            Console.WriteLine("game: " + settings.Game);
            Console.WriteLine("update: " + settings.Update);
            Console.WriteLine("modules: " + settings.Modules);
            Console.WriteLine("fonts: " + settings.Fonts);
            string eboot = Path.Combine(settings.Update, "eboot.bin");
            if (settings.Update == "" || !File.Exists(eboot))
                eboot = Path.Combine(settings.Game, "eboot.bin");
            if (!File.Exists(eboot))
            {
                Console.WriteLine("no eboot.bin to run");
                return 1;
            }
            Console.WriteLine("would run " + eboot + (Self.IsElf(File.ReadAllBytes(eboot)) ? ", a plain ELF" : ", not a plain ELF"));
            return 0;
        }
    }
}
