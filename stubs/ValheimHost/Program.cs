// Stand-in for the game's executable: `ValheimHost [--root DIR] [--open] [SCRIPT]` starts the world and runs the script lines
// (from the file, else from standard input); every log line goes to standard output.
using System.IO;

namespace ValheimHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run", script = null;
            bool open = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--open") open = true;
                else script = args[i];
            }
            Host.Start(root, open);
            using (TextReader reader = script != null ? File.OpenText(script) : System.Console.In)
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (!Host.Run(line)) break;
            }
            Host.Stop();
            return 0;
        }
    }
}
