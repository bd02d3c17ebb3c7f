/*
 * Installs, repairs and removes a fixed set of files embedded in the running assembly, placing
 * them in a named folder under a chosen parent, either from command-line switches or from a small
 * window. Install copies every embedded file into a uniquely named staging folder beside the
 * target. A new target receives a receipt file and is created by moving the whole staging folder,
 * while an existing target must hold a matching receipt before each file is replaced in place.
 * Remove checks the same receipt, deletes only the known files and the receipt, and removes the
 * folder only when it is empty. A linked item on the target, the receipt or an installed file
 * stops either operation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TrueSight {
    internal static class Setup {
        /// <summary>
        /// Also used as the receipt's contents, so changing it makes existing installs fail the
        /// receipt check.
        /// </summary>
        internal const string Folder = "TrueSight-TargetMatch-0.2.0";
        internal static readonly string[] Files =
            { "TrueSight.exe", "game.mjs", "sdk.mjs", "play.html" };

        /// <summary>
        /// A relative parent is resolved against the current directory.
        /// </summary>
        internal static string Target(string parent) {
            return Path.Combine(Path.GetFullPath(parent), Folder); }

        /// <summary>
        /// A path that does not exist passes; only an existing reparse point throws.
        /// </summary>
        static void RejectLink(string path) {
            if ((File.Exists(path) || Directory.Exists(path))
                && (File.GetAttributes(path) &
                    FileAttributes.ReparsePoint) != 0) throw new IOException(
                "The installation path contains a linked item: " +
                Path.GetFileName(path)); }

        internal static void Install(string parent) {
            string dest = Target(parent), stage;
            // The parent must exist before the staging folder can be created inside it.
            Directory.CreateDirectory(parent); RejectLink(dest);
            // Staging in the same parent keeps the later Directory.Move on one volume, and the
            // GUID makes the name unique per run.
            stage = Path.Combine(parent, Folder + ".stage-" +
                     Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                // CreateNew throws if the file already exists, so a staged file is never
                // overwritten.
                foreach (string file in Files) using (Stream data =
                    Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(file))
                using (FileStream copy = new FileStream(
                       Path.Combine(stage, file), FileMode.CreateNew)) data.CopyTo(copy);
                // For a new target, the receipt is written into staging so it arrives with the
                // files in a single move.
                if (!Directory.Exists(dest)) {
                    File.WriteAllText(Path.Combine(stage, ".truesight-owner"), Folder);
                    // After the move the staging folder is gone, so the finally block does
                    // nothing.
                    Directory.Move(stage, dest); return; }
                RequireReceipt(dest);
                foreach (string file in Files) {
                    string staged = Path.Combine(stage, file),
                        installed = Path.Combine(dest, file);
                    RejectLink(installed);
                    // The staged file is consumed by Replace or Move, so only files that were not
                    // placed remain for cleanup.
                    if (File.Exists(installed)) File.Replace(staged, installed, null);
                    else File.Move(staged, installed); }
            } finally { if (Directory.Exists(stage)) {
                          foreach (string file in Files)
                              File.Delete(Path.Combine(stage, file));
                          File.Delete(Path.Combine(stage, ".truesight-owner"));
                          Directory.Delete(stage); } }
        }

        /// <summary>
        /// The receipt must exist, must not be a link, and must hold exactly the folder name.
        /// </summary>
        static void RequireReceipt(string dest) { string proof =
                Path.Combine(dest, ".truesight-owner"); RejectLink(proof);
            if (!File.Exists(proof)) throw new IOException(
                "A folder with this name already exists and does not belong to this installer.");
            if (File.ReadAllText(proof) != Folder) throw new IOException(
                "Installation receipt mismatch."); }

        internal static void Remove(string parent) { string dest = Target(parent);
            RejectLink(dest); if (!Directory.Exists(dest)) return;
            RequireReceipt(dest);
            // Every file is checked before any is deleted, so a link stops removal before anything
            // changes.
            foreach (string file in Files) RejectLink(Path.Combine(dest, file));
            foreach (string file in Files) File.Delete(Path.Combine(dest, file));
            File.Delete(Path.Combine(dest, ".truesight-owner"));
            // Any other entry keeps the folder in place.
            if (Directory.GetFileSystemEntries(dest).Length == 0) Directory.Delete(dest); }

        /// <summary>
        /// Exit codes are 0 for success, 1 when an exception occurred (its message goes to standard
        /// error), and 2 for unrecognised arguments.
        /// </summary>
        [STAThread] static int Main(string[] args) {
            try {
                if (args.Length == 2 && args[0] == "--install-to") {
                    Install(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--remove-from") {
                    Remove(args[1]); return 0; }
                if (args.Length != 0) return 2;
                Application.EnableVisualStyles(); Application.Run(new SetupWindow());
                return 0;
            } catch (Exception failure) { Console.Error.WriteLine(failure.Message); return 1; }
        }
    }

    internal sealed class SetupWindow : Form {
        readonly string parent = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData);
        readonly Label status = new Label();
        internal SetupWindow() {
            Text = "TrueSight Setup"; ClientSize = new Size(610, 210);
            StartPosition = FormStartPosition.CenterScreen;
            Label title = new Label { Text = "TrueSight Target Match",
                Bounds = new Rectangle(18, 16, 520, 26),
                Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 14) };
            Label summary = new Label { Text =
                "Installs a game-file verifier and local match for this Windows user. Playing requires Node.js 22 or later.",
                Bounds = new Rectangle(20, 55, 570, 40) };
            Button install = new Button { Text = "Install or repair",
                Bounds = new Rectangle(20, 108, 145, 32) };
            Button open = new Button { Text = "Open launcher",
                Bounds = new Rectangle(176, 108, 145, 32) };
            Button remove = new Button { Text = "Uninstall",
                Bounds = new Rectangle(332, 108, 120, 32) };
            // Before any action, the status line shows the target path.
            status.SetBounds(20, 154, 570, 52); status.Text = Setup.Target(parent);
            install.Click += delegate { Try(delegate { Setup.Install(parent);
                status.Text = "Installed. Choose Open launcher to play."; }); };
            open.Click += delegate { Try(delegate { Process.Start(
                Path.Combine(Setup.Target(parent), "TrueSight.exe")); }); };
            remove.Click += delegate { if (MessageBox.Show(
                "Remove this version of TrueSight Target Match?", Text, MessageBoxButtons.YesNo)
                 == DialogResult.Yes) Try(delegate { Setup.Remove(parent); status.Text = "Uninstalled."; }); };
            Controls.AddRange(new Control[] { title, summary, install, open, remove, status });
        }
        /// <summary>
        /// Errors from a button action appear in the status line instead of escaping the click
        /// handler.
        /// </summary>
        void Try(Action action) { try { action(); } catch (Exception failure) { status.Text = failure.Message; } }
    }
}
