/*
 * Holds the options for an HTML import as plain settable properties, with no validation or
 * behavior of its own.
 */
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit.SourceControl;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultHtmlImportKit
{
    public class HtmlImporterSettings
    {
        /// <summary>
        /// Every property is an auto-property with no initializer, so a new instance has null
        /// folders and provider, false flags and the enum's default value.
        /// </summary>
        public IUrl ReportsFolder { get; set; }

        public IUrl RealTargetFolder { get; set; }
        public IUrl TempTargetFolder { get; set; }

        public IUrl TargetFolder { get; set; }
        public IUrl RealProjectFolder { get; set; }

        public IUrl ResourcesFolder { get; set; }
        public bool CreateBackups { get; set; }
        public bool KeepSourceLinks { get; set; }
        public bool ImportLinkedHtmlFiles { get; set; }
        public ImportResourcesLocation ImportResources { get; set; }
        public ISourceControlProvider SourceControlProvider { get; set; }
        public bool InsertEmptyAltText { get; set; }
    }
}
