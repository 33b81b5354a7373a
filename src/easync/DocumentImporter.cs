/*
 * Connects to an Enterprise Architect instance through COM, opens the configured model if the
 * instance has an empty connection string, and finds the root package named by the options. It
 * then either exports that package to a JSON file or writes tagged values from an input JSON file
 * back into the model. The export walks the tree recursively and builds nested JsonObjects under
 * "children": each package gives its diagrams, then its non-package elements (each with its own
 * diagrams and child elements), then its sub-packages. Diagram images go into an "attachments"
 * folder next to the output file as SVG. The instance fields counter and total drive progress
 * logging and are reset at the start of each run. The timing fields add up milliseconds per kind,
 * and each stopwatch is paused around nested calls so that time is not counted twice.
 */
using EA;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace easync;

// import architecture to JSON
// https://sparxsystems.com/enterprise_architect_user_guide/16.1/automation/element.html
// https://sparxsystems.com/enterprise_architect_user_guide/16.1/automation/package2.html

public class DocumentImporter
{
    /// <summary>
    /// Document-level metadata plus the exported tree; WriteJsonData reads guid, author, created,
    /// modified, taggedValueTypes and data into the written file.
    /// </summary>
    private class ArchitectureData
    {
        public string guid = "";
        public string author = "";
        public DateTime created;
        public DateTime modified;
        public string name = "";
        public int lastId = 0;
        /// <summary>
        /// Maps each configured tag name to the Detail text of the matching repository property
        /// type, or to its configured value when the repository has no such type.
        /// </summary>
        public JsonObject taggedValueTypes = new JsonObject();
        /// <summary>
        /// Holds at most one entry, the root package object; it stays empty when the root package
        /// itself is skipped.
        /// </summary>
        public JsonArray data = new JsonArray();
    }

    /// <summary>
    /// Denominator for LogProgress: the result of GetObjectCount on export, or the number of JSON
    /// elements on tag update.
    /// </summary>
    private int total;
    /// <summary>
    /// Advanced once per visited package and per element, including elements that SkipElement
    /// rejects.
    /// </summary>
    private int counter;
    /// <summary>
    /// Milliseconds of each method's own work, without time spent in nested calls; diagTime1 is the
    /// image export and diagTime2 the EMF to SVG conversion.
    /// </summary>
    private int pkgTime;
    private int elemTime;
    private int diagTime;
    private int diagTime1;
    private int diagTime2;

    public DocumentImporter()
    {
    }

    /// <summary>
    /// Looks for an instance in this order: one for eaPath, then a second lookup with an empty
    /// path, then a new instance created through COM activation.
    /// </summary>
    public void Import()
    {
        // connect to EA repository
        EAUtils.Log("Connect to EA instance");
        var path = ProgramOptions.Self.eaPath;
        var repo = MyCOM.GetActiveEARepository(path);
        if (repo == null)
        {
            repo = MyCOM.GetActiveEARepository("");
        }
        if (repo == null)
        {
            EAUtils.Log("Launch new EA instance");
            // If the CLSID lookup returns null, the interop Repository type is used for activation
            // instead.
            Type? eaType = Type.GetTypeFromCLSID(new Guid("{67F4E0FA-46A7-4255-B084-69A9433D08C3}")) ?? typeof(Repository);
            repo = (Repository?)Activator.CreateInstance(eaType!);
        }

        // open repository unless already opened
        if (repo!.ConnectionString == "")
        {
            // Reached only when the connection string is empty; a failed OpenFile aborts the whole
            // run with an IOException.
            EAUtils.Log("Open EA file");
            if (!repo.OpenFile(path))
            {
                throw new System.IO.IOException("Can't open " + ProgramOptions.Self.eaPath);
            }
        }

        // Needs a live repository, because it reports the library version and repository type.
        ProgramOptions.Self.SentrySetup(repo.LibraryVersion, repo.RepositoryType());
        repo.ShowWindow(1);

        // find root package using package GUID or package name
        EAUtils.Log("Find package");
        // packagePath is a sequence of segments, joined with " / " only for the error message; a
        // null result stops the run with an exception.
        var rootPkg = EAUtils.GetPackage(repo, ProgramOptions.Self.packagePath);
        var rootPkgPath = string.Join(" / ", ProgramOptions.Self.packagePath);
        if (rootPkg is null)
        {
            throw new Exception("Can't find package '" + rootPkgPath + "'");
        }

        // Any other mode connects and finds the package, then does nothing more.
        if (ProgramOptions.Self.mode == ProgramOptions.Mode.ImportArch)
        {
            // import objects in the package to JSON
            ArchitectureData archData = ImportArchitecture(rootPkg, repo);

            // write out the JSON object
            var repoJsonData = new JsonObject
            {
                { "version", repo.LibraryVersion },
                { "repositoryType", repo.RepositoryType() }
            };
            WriteJsonData(archData, repoJsonData);

        }
        else if (ProgramOptions.Self.mode == ProgramOptions.Mode.ImportResult)
        {
            // update tags
            UpdateTags(repo);
        }
    }


    // import architecture
    private ArchitectureData ImportArchitecture(Package pkg, Repository repo)
    {
        // prepare output directories
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(ProgramOptions.Self.outputPath)!,
            "attachments/"));

        // create empty returning dictionary
        ArchitectureData archData = new ArchitectureData();
        // The document guid is the project GUID and not the package GUID, so exports of different
        // packages from one project share it.
        archData.guid = repo.ProjectGUID;
        archData.name = pkg.Name;
        archData.lastId = 1;  // to comply with RDTool.ID_RE
        archData.author = "author";
        if (pkg.Element != null)
            archData.author = pkg.Element.Author;
        archData.created = pkg.Created;
        archData.modified = pkg.Modified;

        // prepare known tagged values
        repo.PropertyTypes.Refresh();
        // Overwrites configured tag values in the shared options dictionary, so the later
        // GetTaggedValues and SetTaggedValues calls see the repository's Detail text.
        foreach (PropertyType pt in repo.PropertyTypes)
        {
            if (ProgramOptions.Self.eaTaggedValues.ContainsKey(pt.Tag))
            {
                ProgramOptions.Self.eaTaggedValues[pt.Tag] = pt.Detail;
            }
        }
        // Every configured tag is copied, whether or not the repository defines it.
        foreach (var t in ProgramOptions.Self.eaTaggedValues)
        {
            archData.taggedValueTypes.Add(t.Key, t.Value);
        }

        // count the number of objects to process
        var watch = Stopwatch.StartNew();
        // Counted before the walk so that LogProgress can report progress against a known total.
        total = GetObjectCount(pkg, repo);
        watch.Stop();
        EAUtils.Log("*  objects={0} ellapsed time={1}s", total, watch.ElapsedMilliseconds / 1000);
        counter = 0;
        // The reset lets a second export on the same importer start from zero.
        pkgTime = elemTime = diagTime = diagTime1 = diagTime2 = 0;

        // import all objects recursively
        archData.data = new JsonArray();

        EAUtils.Log("Import packages");
        // Null when the root package carries the reqview.exportDate tag; the written "elements"
        // array is then empty.
        JsonObject? obj = ImportPackage(pkg, repo);
        if (obj != null)
        {
            archData.data.Add(obj);
        }

        // Integer division, so 1999 ms is logged as 1s.
        EAUtils.Log("*  pkgTime={0}s elemTime={1}s diagTime={2}s diagTime1={3}s diagTime2={4}s",
            pkgTime/1000, elemTime/1000, diagTime/1000, diagTime1/1000, diagTime2/1000);
        return archData;
    }

    // Get a number of all elements, packages and diagrams to be processed.
    private int GetObjectCount(Package pkg, Repository repo)
    {
        // The subtraction cancels the 1 that each direct subpackage's recursive call adds for
        // itself. With two empty subpackages and CountObjects returning 5 for the parent, the
        // result is 1 + (1 + 1) + 5 - 2 = 6.
        int count = 1;  // 1 for the package self
        foreach(Package p in pkg.Packages)
        {
            // count objects in a subpackages
            count += GetObjectCount(p, repo);
        }
        count += EAUtils.CountObjects(pkg.PackageID, ProgramOptions.Self.excludedElemTypes, repo);
        count -= pkg.Packages.Count;
        return count;
    }


    // convert EA package to DT data object
    private JsonObject? ImportPackage(Package pkg, Repository repo)
    {
        // Stopped around every nested diagram, element and package call, so pkgTime gets only this
        // package's own work.
        var watch = Stopwatch.StartNew();
        EAUtils.Log("Package \"{0}\"", pkg.Name);

        var taggedValues = new JsonObject();     // tagged values
        var children = new JsonArray();  // child objects

        // The notes are converted from the model's internal format to HTML.
        var formattedNotes = repo.GetFormatFromField("HTML", pkg.Notes.Trim());

        // package data
        var dto = new JsonObject {
            { "guid", pkg.PackageGUID },
            { "name", pkg.Name.Trim() },
            { "type", "Package" },
            { "stereotype", "" },
            { "elementNotes", formattedNotes },
            { "taggedValues", taggedValues },
            { "author", "author" },
            { "created", FormatISO(pkg.Created) },
            { "modified", FormatISO(pkg.Modified) },
            { "status", "" }
        };

        // other fields are available if a package has related element
        if (pkg.Element != null)
        {
            // When the package has an element, its values replace the "Package" type, the empty
            // stereotype and status, and the placeholder author.
            dto["type"] = pkg.Element.Type;
            dto["stereotype"] = pkg.Element.Stereotype;
            dto["author"] = pkg.Element.Author;
            dto["status"] = pkg.Element.Status;

            // extract known tagged values
            var tagged = EAUtils.GetTaggedValues(pkg.Element.ElementID, ProgramOptions.Self.eaTaggedValues, repo);
            foreach (var tv in tagged)
            {
                // A package with this tag is dropped together with its whole subtree, before its
                // diagrams and children are read and before progress is advanced.
                if (tv.Key == "reqview.exportDate")
                    return null;  // skip this object

                if (ProgramOptions.Self.eaTaggedValues.ContainsKey(tv.Key))
                {
                    taggedValues[tv.Key] = tv.Value;
                }
            }

            // add EA attributes
            foreach (var key in ProgramOptions.Self.eaAttributes)
            {
                // TryAdd never overwrites, so a configured attribute that clashes with a fixed
                // field such as "name" keeps the fixed value and is only logged.
                var val = EAUtils.GetProperty(pkg.Element, key);
                if (! dto.TryAdd(key, val))
                {
                    EAUtils.Log("Requested attribute '{0}' is already in the list", key);
                }
            }
        }

        // Counted after the skip check, so a package dropped above does not advance progress.
        EAUtils.LogProgress(++counter, total);

        // export diagrams in this package
        foreach (Diagram d in EAUtils.GetDiagrams(pkg.PackageID, 0, repo))
        {
            watch.Stop();
            var dtd = ImportDiagram(d, repo);
            watch.Start();
            if (dtd != null)
            {
                children.Add(dtd);
            }
        }

        // export child elements in this package
        var list = EAUtils.GetObjectsSorted(pkg.PackageID, 0, ProgramOptions.Self.excludedElemTypes, repo);
        // Two passes over the same sorted list: non-package elements first, then packages.
        // Children therefore come in the order diagrams, elements, sub-packages, each group in
        // list order.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Type != "Package")
            {
                watch.Stop();
                var dte = ImportElement(list[i], repo);
                watch.Start();
                if (dte != null)
                {
                    children.Add(dte);
                }
            }
        }

        // export child packages with their children
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Type == "Package")
            {
                // Package entries are resolved to Package objects by GUID; a null result is
                // skipped without logging.
                Package pkg2 = repo.GetPackageByGuid(list[i].ElementGUID);
                if (pkg2 != null)
                {
                    watch.Stop();
                    var dtp = ImportPackage(pkg2, repo);
                    watch.Start();
                    if (dtp != null)
                    {
                        children.Add(dtp);
                    }
                }
            }
        }

        dto["children"] = children;
        watch.Stop();
        pkgTime += (int)watch.ElapsedMilliseconds;
        return dto;
    }

    /// <summary>
    /// True for excluded types, for elements whose name and trimmed notes are both empty, and for
    /// Text elements whose name starts with "$uicmd=", or starts with "$" and contains "://".
    /// </summary>
    private static bool SkipElement(Element elem, Repository repo)
    {
        if (ProgramOptions.Self.excludedElemTypes.IndexOf(elem.Type) >= 0)
            return true;  // skip

        // Uses EAUtils.GetElemName and not elem.Name, so the emptiness test applies to the same
        // name that is exported.
        var name = EAUtils.GetElemName(elem, repo);
        var elementNotes = elem.Notes.Trim();

        if (name == "" && elementNotes == "")
            return true;  // skip an empty element

        if (elem.Type == "Text" && name.StartsWith("$"))
        {
            // skip elements which are used for standard Sparx Text elements
            if (name.StartsWith("$uicmd=") || name.IndexOf("://") >= 0)
            {
                return true;
            }
        }
        return false;
    }

    // convert EA element to DT data object
    private JsonObject? ImportElement(Element elem, Repository repo)
    {
        // Advanced before the skip checks, so skipped elements and those dropped for
        // reqview.exportDate still count toward total.
        EAUtils.LogProgress(++counter, total);

        if (SkipElement(elem, repo))
            return null;

        var watch = Stopwatch.StartNew();
        var taggedValues = new JsonObject();     // tagged values

        // extract known tagged values
        var tagged = EAUtils.GetTaggedValues(elem.ElementID, ProgramOptions.Self.eaTaggedValues, repo);
        foreach (var tv in tagged)
        {
            // An element with this tag is dropped with all its diagrams and child elements.
            if (tv.Key == "reqview.exportDate")
                return null;  // skip this object

            if (ProgramOptions.Self.eaTaggedValues.ContainsKey(tv.Key))
            {
                taggedValues[tv.Key] = tv.Value;
            }
        }

        // get element name and notes
        var name = EAUtils.GetElemName(elem, repo);
        // Trimmed before and after the HTML conversion, so whitespace added by the conversion does
        // not reach the JSON.
        var formattedNotes = repo.GetFormatFromField("HTML", elem.Notes.Trim()).Trim();

        var children = new JsonArray();  // child objects

        // element data
        var dto = new JsonObject {
            { "guid", elem.ElementGUID },
            { "name", name },
            { "type", elem.Type },
            { "stereotype", elem.Stereotype },
            { "elementNotes", formattedNotes },
            { "taggedValues", taggedValues },
            { "author", elem.Author },
            { "created", FormatISO(elem.Created) },
            { "modified", FormatISO(elem.Modified) },
            { "status", elem.Status }
        };

        // add EA attributres
        foreach (var key in ProgramOptions.Self.eaAttributes)
        {
            var val = EAUtils.GetProperty(elem, key);
            if (!dto.TryAdd(key, val))
            {
                EAUtils.Log("Requested attribute '{0}' is already in the list", key);
            }
        }

        // outgoing links
        var links = EAUtils.GetLinks(elem.ElementID, ProgramOptions.Self.excludedElemTypes, false, repo);
        dto["links"] = new JsonArray(links.ToArray());

        // export diagrams directly linked to this element
        foreach (Diagram d in EAUtils.GetDiagrams(elem.PackageID, elem.ElementID, repo))
        {
            watch.Stop();
            // The diagrams found here are those linked to this element by both its package ID and
            // its element ID.
            var diag = ImportDiagram(d, repo);
            watch.Start();
            if (diag != null)
            {
                children.Add(diag);
            }
        }

        // export child elements in this element
        foreach (Element e in EAUtils.GetObjectsSorted(elem.PackageID, elem.ElementID, ProgramOptions.Self.excludedElemTypes, repo))
        {
            watch.Stop();
            // Depth-first recursion; each child advances progress and adds to elemTime in its own
            // call.
            var child = ImportElement(e, repo);
            watch.Start();
            if (child != null)
            {
                children.Add(child);
            }
        }
        dto["children"] = children;
        watch.Stop();
        elemTime += (int)watch.ElapsedMilliseconds;
        return dto;
    }

    // convert EA diagram to DT data object
    private JsonObject ImportDiagram(Diagram diag, Repository repo)
    {
        EAUtils.Log("Diagram \"{0}\"", diag.Name);

        var watch = Stopwatch.StartNew();
        // Records whether a tab named like the diagram is already open (a nonzero result), so that
        // only a diagram opened by the export is closed afterwards.
        bool open = repo.IsTabOpen(diag.Name) != 0;

        var prj = repo.GetProjectInterface();

        // get diagram image
        string tempPath = System.IO.Path.GetTempFileName();  // EMF
        var watch2 = Stopwatch.StartNew();
        // Only the GUID-to-XML lookup and the image export are timed into diagTime1.
        var xml = prj.GUIDtoXML(diag.DiagramGUID);
        prj.PutDiagramImageToFile(xml, tempPath, 0);
        watch2.Stop();
        diagTime1 += (int)watch2.ElapsedMilliseconds;
        // The file is named by the numeric diagram ID: DiagramID 42 gives "42.svg" in the
        // "diagram" field and attachments/42.svg on disk. The folder is created by
        // ImportArchitecture.
        var path = $"{diag.DiagramID}.svg";
        var savePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ProgramOptions.Self.outputPath)!, "attachments/" + path);

        // https://github.com/NetOffice/MetafileConvert/wiki/Convert-Examples-CS
        watch2 = Stopwatch.StartNew();
        Emf2Svg em = new Emf2Svg();
        em.ConvertEMF(tempPath, savePath);
        // The temporary EMF is deleted once the SVG has been written.
        File.Delete(tempPath);
        watch2.Stop();
        diagTime2 += (int)watch2.ElapsedMilliseconds;

        // close if not open before
        if (!open)
            repo.CloseDiagram(diag.DiagramID);

        // Unlike packages and elements, diagrams get no tagged values, status, links or children.
        string formattedNotes = repo.GetFormatFromField("HTML", diag.Notes.Trim());
        // diagram data
        var dto = new JsonObject {
            { "guid", diag.DiagramGUID },
            { "name", diag.Name.Trim() },
            { "type", "Diagram" },
            { "stereotype", diag.Stereotype },
            { "elementNotes", formattedNotes },
            { "author", diag.Author },
            { "diagram", path },
            { "created", FormatISO(diag.CreatedDate) },
            { "modified", FormatISO(diag.ModifiedDate) }
        };

        // add EA attributres
        foreach (var key in ProgramOptions.Self.eaAttributes)
        {
            var val = EAUtils.GetProperty(diag, key);
            if (! dto.TryAdd(key, val))
            {
                EAUtils.Log("Requested attributes '{0}' is already listed", key);
            }
        }

        watch.Stop();
        diagTime += (int)watch.ElapsedMilliseconds;
        return dto;
    }

    /// <summary>
    /// Builds the output as {"data": {guid, author, created, modified, taggedValueTypes, elements},
    /// "eaInfo": {...}} in that field order.
    /// </summary>
    private void WriteJsonData(ArchitectureData data, JsonObject eaInfo)
    {
        // reorder fields
        var docData = new JsonObject
        {
            { "guid", data.guid }, // guid is used for document merging
            { "author", data.author },
            { "created", FormatISO(data.created) },
            { "modified", FormatISO(data.modified) },
            { "taggedValueTypes", data.taggedValueTypes },
            { "elements", data.data }
        };

        var rootObj = new JsonObject
        {
            { "data", docData },
            { "eaInfo", eaInfo }
        };

        JsonWriterOptions options = new JsonWriterOptions
        {
            Indented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // FileMode.Create replaces any existing output file; the writer is disposed before the
        // stream, so its buffered output is flushed first.
        using (var stream = new FileStream(ProgramOptions.Self.outputPath, FileMode.Create))
        {
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                rootObj.WriteTo(writer, null);
            }
        }
    }

    /// <summary>
    /// Expects "data.elements" to be an object keyed by element GUID, unlike the array the export
    /// writes. A missing "data" key leads to an exception before any update, and an array there
    /// fails the cast.
    /// </summary>
    private void UpdateTags(Repository repo)
    {
        var watch = Stopwatch.StartNew();

        // https://sparxsystems.com.au/enterprise_architect_user_guide/14.0/automation/element.html

        // prepare a cache for tagged values handling
        EAUtils.InitTaggedValues(ProgramOptions.Self.eaTaggedValues, repo);

        // read input JSON
        byte[] jsonBytes = File.ReadAllBytes(ProgramOptions.Self.inputPath);
        // Throws on malformed JSON before any model change is made.
        var root = JsonNode.Parse(jsonBytes);
        var data = ((JsonObject)root!)["data"]!;
        var elements = (JsonObject)data["elements"]!;
        counter = 0;
        // Counts every entry, including entries without tags, because progress advances for each
        // one.
        total = elements.Count;

        // Update all elements - very slow
        foreach (var it in elements)
        {
            var guid = it.Key;
            var obj = (JsonObject?)it.Value;
            var tags = obj!["taggedValues"] as JsonObject;
            // Entries with a missing, non-object or empty taggedValues field are not written but
            // still count toward progress.
            if (tags is not null && tags.Count >= 1)
            {
                try
                {
                    // A failure for one element, such as an unknown GUID, is logged and the rest
                    // are still updated.
                    int id = EAUtils.GetObjectIdByGuid(guid, repo);
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    foreach (var it2 in tags)
                    {
                        // ToString returns string values without quotes and other values as JSON
                        // text; for example {"a":"ok","b":3,"c":null} becomes "ok", "3" and "".
                        var val = (it2.Value != null ? it2.Value.ToString() : "");
                        dict.TryAdd(it2.Key, val);
                    }
                    EAUtils.SetTaggedValues(id, dict, ProgramOptions.Self.eaTaggedValues, repo);
                }
                catch (Exception e)
                {
                    EAUtils.Log("Can't update {0}: {1}", guid, e.Message);
                }
            }
            // Progress is logged after each entry, whether its update succeeded, failed or was
            // skipped.
            EAUtils.LogProgress(++counter, total);
        }
        watch.Stop();
        // Whole seconds from integer division, as in the export timings.
        EAUtils.Log("* time={0}s", watch.ElapsedMilliseconds / 1000);
    }

    /// <summary>
    /// Convert DateTime to ISO format
    /// </summary>
    /// <param name="dt">Date and time</param>
    /// <returns>string</returns>
    public static string FormatISO(DateTime dt)
    {
        // EA's times are local; they are converted to UTC for the trailing Z.
        return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    }
}
