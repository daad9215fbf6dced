/*
 * Loads four paths from a key=value text file and writes them back in a fixed order.
 */
using System.IO;

namespace RyGT
{
    // The saved game, update, modules and fonts paths, one key=value setting per line.
    internal class Settings
    {
        private readonly string path;
        public string Game = "";
        public string Update = "";
        public string Modules = "";
        public string Fonts = "";

        public Settings(string path)
        {
            this.path = path;
            // A missing file leaves every path empty.
            if (!File.Exists(path))
                return;
            foreach (string line in File.ReadAllLines(path))
            {
                // The line splits at the first '=', so a value may contain '='. Keys are
                // case-sensitive, unknown keys are skipped, and a repeated key keeps its last
                // value.
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (key == "game") Game = value;
                else if (key == "update") Update = value;
                else if (key == "modules") Modules = value;
                else if (key == "fonts") Fonts = value;
            }
        }

        public void Save()
        {
            // Save rewrites the whole file and drops any line the constructor skipped.
            File.WriteAllLines(path, new string[] { "game=" + Game, "update=" + Update, "modules=" + Modules, "fonts=" + Fonts });
        }
    }
}
