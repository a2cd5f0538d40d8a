namespace CyleNia.MiscSupport
{
    /// <summary>
    /// Which product the running process is, as far as <see cref="DefaultFilesSeeder.SeedFor"/> needs to know.
    /// The caller fills it.
    /// </summary>
    public class ProductIdentity
    {
        /// <summary>A classic product, whose data folder is never seeded.</summary>
        public bool IsClassic { get; set; }

        /// <summary>Name of the product's folder under <see cref="SharedDefaultsRoot"/>.</summary>
        public string DataFolderName { get; set; }

        /// <summary>Folder the program runs from; its DefaultFilesAndFolders holds the bundled defaults.</summary>
        public string ProgramFolder { get; set; }

        /// <summary>Folder that holds the shared data folders of every product.</summary>
        public string SharedDefaultsRoot { get; set; }
    }
}
