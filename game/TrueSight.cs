using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TrueSight {
    /// <summary>
    /// Checks the game files beside it against the copies embedded in it, then starts the local
    /// match with Node.js.
    /// </summary>
    internal static class Launcher {
        static readonly string[] Files = { "game.mjs", "sdk.mjs", "play.html" };

        static int Main() {
            try { string folder = AppDomain.CurrentDomain.BaseDirectory;
                // Every file is checked before node starts, so a changed file never runs.
                foreach (string file in Files) { string path = Path.Combine(folder, file);
                    using (Stream data = Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream(file))
                    using (MemoryStream embedded = new MemoryStream()) { data.CopyTo(embedded);
                        if (!File.Exists(path) || !File.ReadAllBytes(path)
                            .SequenceEqual(embedded.ToArray())) {
                            Console.Error.WriteLine("Game file failed verification: " + file);
                            return 1; } } }
                // No shell, so the match prints its URL in this console.
                using (Process match = Process.Start(new ProcessStartInfo("node", "game.mjs") {
                       WorkingDirectory = folder, UseShellExecute = false })) {
                    match.WaitForExit(); return match.ExitCode; }
            } catch (Exception failure) { Console.Error.WriteLine(failure.Message); return 1; }
        }
    }
}
