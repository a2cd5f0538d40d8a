using System;
using System.IO;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Copies the default files bundled with the program into the shared data folder, skipping files that already match.
    /// </summary>
    public static class DefaultFilesSeeder
    {
        /// <summary>Seeds the specific shared data folder used by the running process.  Never throws.</summary>
        public static int SeedFor(ProductIdentity identity)
        {
            try
            {
                // Classic identities and those without a data folder name are never seeded, and 0
                // means nothing was copied.
                if (identity == null || identity.IsClassic || String.IsNullOrEmpty(identity.DataFolderName)) return 0;
                string programFolder = identity.ProgramFolder ?? String.Empty;
                string sourceBase = Path.Combine(programFolder, "DefaultFilesAndFolders");
                string targetBase = Path.Combine(identity.SharedDefaultsRoot, identity.DataFolderName);
                return Seed(sourceBase, targetBase);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>Testable source/target copy operation.  Never throws.</summary>
        public static int Seed(string bundleFolder, string targetFolder)
        {
            int copied = 0;
            try
            {
                if (String.IsNullOrEmpty(bundleFolder) || String.IsNullOrEmpty(targetFolder) || !Directory.Exists(bundleFolder)) return 0;
                // A trailing separator is removed and then exactly one is added back, so the
                // Substring below gives a path relative to the folder with no leading separator.
                string source = Path.GetFullPath(bundleFolder).TrimEnd('\\', '/');
                string sourcePrefix = source + Path.DirectorySeparatorChar.ToString();
                foreach (string file in Directory.GetFiles(sourcePrefix, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        string relative = file.Substring(sourcePrefix.Length);
                        string destination = Path.Combine(targetFolder, relative);
                        FileInfo sourceInfo = new FileInfo(file);
                        if (File.Exists(destination))
                        {
                            FileInfo destinationInfo = new FileInfo(destination);
                            // A file that matches on length and modification time is counted as
                            // already seeded; a file whose content changed but kept both values is
                            // not recopied.
                            if (destinationInfo.Length == sourceInfo.Length && destinationInfo.LastWriteTimeUtc == sourceInfo.LastWriteTimeUtc)
                                continue;
                            // Read-only or hidden attributes would make the overwriting File.Copy
                            // fail.
                            File.SetAttributes(destination, FileAttributes.Normal);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        }
                        File.Copy(file, destination, true);
                        // The copy keeps the source's attributes, so they are reset to keep the
                        // next run able to overwrite it.
                        File.SetAttributes(destination, FileAttributes.Normal);
                        ++copied;
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return copied;
        }
    }
}
