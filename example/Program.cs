/*
 * Turns the command line into HtmlImporter settings, runs the import to completion, then prints
 * the import log and every file it wrote. The project folder and its Content subfolder become the
 * target and project folders, and the resources folder comes from --resources-folder or follows
 * from the chosen layout. ImportAsync has to finish before ExecContext.Log and the written-file
 * lists are read.
 */
using System;
using System.IO;
using System.Linq;
using TELTATRO.CatapultHtmlImportKit;
using TELTATRO.CoreKit;

// The host's part: imports HTML files into the Content/ folder of a project.
// Example.exe PROJECT [--resources NoImport|OneResourceFolder|SourceResourceLocation|ExcludeResources]
//   [--resources-folder DIR] [--linked] [--keep-source-links] [--empty-alt] FILE...
internal static class Program
{
	private static int Main(string[] args)
	{
		// The project path plus at least one more argument is needed; exit code 2 marks wrong
		// usage.
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: Example.exe PROJECT [--resources LAYOUT] [--resources-folder DIR] [--linked] [--keep-source-links] [--empty-alt] FILE...");
			return 2;
		}

		var project = new Url(Path.GetFullPath(args[0]) + "/");
		var content = project.AddFolder("Content");
		// Enum.Parse is case-sensitive here and throws on a name outside ImportResourcesLocation.
		var layout = Option(args, "--resources") is string name ? (ImportResourcesLocation)Enum.Parse(typeof(ImportResourcesLocation), name) : ImportResourcesLocation.NoImport;
		// --resources-folder wins; otherwise SourceResourceLocation keeps resources in Content
		// itself and every other layout uses Content/Resources.
		var resources = Option(args, "--resources-folder") is string folder ? new Url(Path.GetFullPath(folder) + "/")
		  : layout == ImportResourcesLocation.SourceResourceLocation ? content : content.AddFolder("Resources");
		// Index i counts from args[1], so args[i] is the argument just before a: for "P
		// --resources NoImport a.htm", NoImport follows --resources and is dropped, while a.htm is
		// kept.
		var files = args.Skip(1).Where((a, i) => !a.StartsWith("--") && (i == 0 || args[i] is not "--resources" and not "--resources-folder"));

		var importer = new HtmlImporter
		{
			Settings = new HtmlImporterSettings
			{
				TargetFolder = content,
				RealTargetFolder = content,
				TempTargetFolder = project,
				RealProjectFolder = project,
				ResourcesFolder = resources,
				ImportResources = layout,
				ImportLinkedHtmlFiles = args.Contains("--linked"),
				KeepSourceLinks = args.Contains("--keep-source-links"),
				InsertEmptyAltText = args.Contains("--empty-alt")
			},
			SourceUrls = new UrlList(files.Select(f => new Url(Path.GetFullPath(f))))
		};

		// Blocks until the asynchronous import is done.
		importer.ImportAsync().GetAwaiter().GetResult();
		importer.ExecContext.Log.ForEach(Console.WriteLine);
		Console.WriteLine("Written:");

		foreach (var written in importer.ConvertedFilesMap.Keys.Concat(importer.LinkedFiles).Concat(importer.Resources))
		{
			Console.WriteLine("  " + written.ToFileSystemPath());
		}

		return 0;
	}

	private static string Option(string[] args, string name)
	{
		var at = Array.IndexOf(args, name);
		// Gives the argument after the first match, or null when the option is absent or comes
		// last.
		return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
	}
}
