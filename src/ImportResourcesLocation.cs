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
        SpecificFolder,

        /// <summary>
        /// Resources keep their place relative to the document, under the resources folder.
        /// </summary>
        SourceResourceLocation = RelativeToDocument,

        /// <summary>
        /// Resources go to the resources folder, sorted into a subfolder by type.
        /// </summary>
        OneResourceFolder = ProjectResourcesFolder,

        /// <summary>
        /// Resources all go to the resources folder itself.
        /// </summary>
        ExcludeResources = SpecificFolder
    }
}
