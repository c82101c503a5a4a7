namespace TELTATRO.CatapultHtmlImportKit
{
    /// <summary>
    /// Where supporting resources of imported HTML documents are placed.
    /// </summary>
    public enum ImportResourcesLocation
    {
        /// <summary>
        /// Resources are not imported.
        /// </summary>
        NoImport,
        RelativeToDocument,
        ProjectResourcesFolder,
        SpecificFolder
    }
}
