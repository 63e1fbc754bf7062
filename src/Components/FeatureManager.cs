namespace InstallerStudio.Core.Components
{
    /// <summary>
    /// Makes the package's single feature.
    /// </summary>
    public static class FeatureManager
    {
        /// <summary>
        /// Id "Complete" is the feature FoldersPopulator and the shortcuts attach to.
        /// </summary>
        public static Feature CreateCompleteFeature() => new()
        {
            Id = "Complete",
            Title = "Complete",
            Description = "The complete package.",
            Display = 1,
            Level = 1,
            Attributes = 0,
        };
    }

    /// <summary>
    /// One row of the Feature table.
    /// </summary>
    public class Feature
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Display { get; set; }
        public int Level { get; set; }
        public int Attributes { get; set; }
    }
}
