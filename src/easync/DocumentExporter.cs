/*
 * Mirrors a ReqView JSON task into a package of an EA repository and then writes a JSON result
 * next to the input file. Export reads the JSON into a DataNode tree, connects to or opens the
 * repository, and checks the package's reqview.guid. IndexAndReparent then moves nested packages
 * and Requirement elements into a "#DELETE" package while indexing them by guid in eaIndex.
 * ExportUpdate walks the tree three times, for elements, links and reading links back, and moves
 * matched items back out of "#DELETE". The index must be built before that walk, because the walk
 * finds and moves items through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;

namespace easync
{
    public class DocumentExporter
    {
        /// <summary>
        /// Number of nodes in the whole tree, used as the denominator of progress logging; counter
        /// is reset to zero before each of the three passes.
        /// </summary>
        private int total;
        private int counter;
        /// <summary>
        /// Sum of the counts returned by EAUtils.SetOutgoingLinks over all nodes, logged once the
        /// export finishes.
        /// </summary>
        private int ignoredLinks;

        // Navigation index
        public class EAIndex
        {
            // REQIF:ID -> Package:ID (references from REQIF.spec to specification package)
            public Dictionary<string, Int32> pkgId = new Dictionary<string, Int32>();
            // REQIF:ID -> Element:ID (references from REQIF.object to prototype element)
            public Dictionary<string, Int32> elemId = new Dictionary<string, Int32>();
        }
        /// <summary>
        /// Rebuilt by IndexAndReparent, extended by ExportElements when it creates items, and only
        /// read by ExportLinks and ReadLinks.
        /// </summary>
        private EAIndex eaIndex = new EAIndex();

        /// <summary>
        /// One object of the JSON tree; the ea* fields come from the input file, and rvAttributes
        /// and rvLinks are filled from the repository for the output file.
        /// </summary>
        public class DataNode
        {
            // EA attributes from JSON
            public Dictionary<string, string> eaAttributes = new Dictionary<string, string>();
            /// <summary>
            /// Filled from the "taggedValues" object; its "reqview.guid" entry is the key by which
            /// the node is matched to repository items across runs.
            /// </summary>
            public Dictionary<string, string> eaTaggedValues = new Dictionary<string, string>();
            // ReqView attributes read back from the EA element
            public Dictionary<string, string> rvAttributes = new Dictionary<string, string>();
            /// <summary>
            /// ExportLinks adds "targetId" or "sourceId" to these objects in place before passing
            /// them on.
            /// </summary>
            public List<JsonObject> eaLinks = new List<JsonObject>();
            /// <summary>
            /// Starts empty and is replaced by ReadLinks only for nodes indexed as elements.
            /// </summary>
            public List<JsonObject> rvLinks = new List<JsonObject>();

            public List<DataNode> children = new List<DataNode>();
        }

        public class TaskData
        {
            public DataNode data;
            /// <summary>
            /// Maps each stereotype to the "type" of the first node that used it.
            /// </summary>
            public Dictionary<string, string> stereotypes = new Dictionary<string, string>();
        }

        public DocumentExporter()
        {
        }

        public void Export()
        {
            EAUtils.Log("Read JSON document");
            TaskData taskData = ReadJsonTask(ProgramOptions.Self.inputPath);

            EAUtils.Log("Connect to EA instance");
            string eaPath = ProgramOptions.Self.eaPath;
            EA.Repository repo = MyCOM.GetActiveEARepository(eaPath);
            // Falls back to any running instance when none matches the configured path.
            if (repo == null) repo = MyCOM.GetActiveEARepository("");
            if (repo == null)
            {
                EAUtils.Log("Launch new EA instance");
                repo = new EA.Repository();
            }
            // An empty connection string means no model is open, so the file is created from the
            // base model if it is missing, then opened.
            if (repo.ConnectionString == "")
            {
                if (!System.IO.File.Exists(ProgramOptions.Self.eaPath))
                {
                    EAUtils.Log("Create EA file");
                    if (!repo.CreateModel(EA.CreateModelType.cmEAPFromBase, ProgramOptions.Self.eaPath, 0)) throw new System.IO.IOException("Can't create new model in " + ProgramOptions.Self.eaPath);
                }
                EAUtils.Log("Open EA file");
                if (!repo.OpenFile(eaPath)) throw new System.IO.IOException("Can't open " + eaPath);
            }
            // Sentry breadcrumbs, tags and context
            ProgramOptions.Self.SentrySetup(repo.LibraryVersion, repo.RepositoryType());

            repo.ShowWindow(1);
            EAUtils.InitTaggedValues(ProgramOptions.Self.eaTaggedValues, repo);
            EAUtils.InitStereotypes(taskData.stereotypes, repo);

            var taskGuid = taskData.data.eaTaggedValues.GetValueOrDefault("reqview.guid", "");
            var pkg = EAUtils.CreatePackage(repo, ProgramOptions.Self.packagePath);
            var pkgGuid = EAUtils.GetTaggedValue(pkg.Element.ElementID, "reqview.guid", null, repo);
            // An unstamped package takes the task's guid; a package stamped with another guid,
            // e.g. "A" against "B", aborts before anything is moved.
            if (pkgGuid == "")
            {
                EAUtils.SetTaggedValue(pkg.Element.ElementID, "reqview.guid", null, taskGuid, repo);
            }
            else if (pkgGuid != taskGuid)
            {
                throw new Exception($"Package \"{String.Join(" / ", ProgramOptions.Self.packagePath)}\" exists but it was created from a different reqview document. Aborting");
            }
            EAUtils.SetTaggedValue(pkg.Element.ElementID, "reqview.version", null, ProgramOptions.Self.rvVersion, repo);

            EAUtils.Log("Build EA index");
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Must run before ExportUpdate, which finds existing items only through the index this
            // builds.
            var tempPkg = IndexAndReparent(pkg, repo);
            stopwatch.Stop();
            // Integer division truncates, so 2999 ms logs as 2.
            EAUtils.Log("* time={0}s", stopwatch.ElapsedMilliseconds / 1000);

            stopwatch = System.Diagnostics.Stopwatch.StartNew();
            ExportUpdate(taskData.data, repo);
            // Items that no JSON node claimed stay in "#DELETE", so it is deleted only when
            // nothing is left in it.
            if (tempPkg.Packages.Count == 0 && tempPkg.Elements.Count == 0 && tempPkg.Diagrams.Count == 0)
            {
                EAUtils.DeletePackage(tempPkg, repo);
            }
            repo.ReloadPackage(pkg.PackageID);
            stopwatch.Stop();
            EAUtils.Log("ignored links={0}", ignoredLinks);
            EAUtils.Log("* time={0}s", stopwatch.ElapsedMilliseconds / 1000);

            // Write outgoing JSON data
            var outPath = System.IO.Path.ChangeExtension(ProgramOptions.Self.inputPath, "out.json");
            var eaInfo = new JsonObject()
            {
                {"version", repo.LibraryVersion},
                {"repositoryType", repo.RepositoryType()},
            };
            WriteJsonDocument(taskData.data, outPath, eaInfo);
        }

        private TaskData ReadJsonTask(string fpath)
        {
            // JSON with task data from ReqView
            var bytes = System.IO.File.ReadAllBytes(fpath);
            // Comments are skipped and trailing commas accepted. If "data" is absent or not an
            // object, task.data stays null.
            var options = new System.Text.Json.JsonReaderOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            };
            var reader = new System.Text.Json.Utf8JsonReader(bytes, options);
            var jnode = JsonNode.Parse(ref reader);
            TaskData task = new TaskData();
            if (jnode["data"] is JsonObject jdata)
            {
                task.data = ReadJsonObject(jdata, task.stereotypes);
            }
            return task;
        }

        private DataNode ReadJsonObject(JsonObject jobj, Dictionary<string, string>stereotypes)
        {
            DataNode data = new DataNode();
            foreach (var kv in jobj)
            {
                if (kv.Key == "taggedValues")
                {
                    // ToString on a JSON string value yields the bare text, while objects and
                    // arrays yield their JSON text.
                    foreach (var tv in kv.Value as JsonObject) { data.eaTaggedValues.Add(tv.Key, tv.Value.ToString()); }
                }
                else if (kv.Key == "links")
                {
                    foreach (var lv in kv.Value as JsonArray) { data.eaLinks.Add(lv as JsonObject); }
                }
                else if (kv.Key == "elements" || kv.Key == "children")
                {
                    // "elements" and "children" feed the same list, in the order the keys appear.
                    foreach (var child in kv.Value as JsonArray) { data.children.Add(ReadJsonObject(child as JsonObject, stereotypes)); }
                }
                else
                {
                    data.eaAttributes.Add(kv.Key, kv.Value.ToString());
                }
            }
            // TryAdd keeps the first pair, so stereotype "X" seen with types "Requirement" then
            // "Feature" stays "Requirement"; a missing type maps to "".
            if (data.eaAttributes.TryGetValue("stereotype", out string stereotype))
            {
                var name = data.eaAttributes.GetValueOrDefault("type", "");
                stereotypes.TryAdd(stereotype, name);
            }
            return data;
        }

        private int GetTotalCount(DataNode node)
        {
            // Counts the node and all its descendants: a root with two children that each have one
            // child gives 1 + 2 × (1 + 1) = 5.
            int count = 1;
            foreach (var child in node.children)
            {
                count += GetTotalCount(child);
            }
            return count;
        }

        // Records ReqView references to packages and objects (use IDs for quick access)
        // Reparent EA packages for device to support update API

        private EA.Package IndexAndReparent(EA.Package pkg, EA.Repository repo)
        {
            // Whether GetByName throws or returns null for a missing "#DELETE", the catch block
            // creates the package.
            eaIndex = new EAIndex();
            EA.Package temp = null;
            try
            {
                temp = pkg.Packages.GetByName("#DELETE");
                if (temp == null)
                {
                    throw new Exception();
                }
            }
            catch
            {
                temp = pkg.Packages.AddNew("#DELETE", "Package");
                temp.Update();
            }

            // Starts at level 0, so the root package itself is indexed but never moved.
            DoIndexAndReparent(pkg, temp, 0, repo);
            repo.ReloadPackage(temp.PackageID);
            return temp;
        }

        private void DoIndexAndReparent(EA.Package pkg, EA.Package tmpPkg, int level, EA.Repository repo)
        {
            // Every nested package except "#DELETE" itself is moved directly under "#DELETE",
            // flattening the tree; recursion still walks its contents.
            if (level > 0 && pkg.PackageID != tmpPkg.PackageID)
            {
                pkg.ParentID = tmpPkg.PackageID;
                pkg.Update();
            }
            // Object has ReqView:ID
            var reqifId = EAUtils.GetTaggedValue(pkg.Element.ElementID, "reqview.guid", null, repo);
            if (reqifId != "")
            {
                // TryAdd keeps the first package found for a guid, as for elements below, so a
                // package met again inside tmpPkg is not indexed twice.
                eaIndex.pkgId.TryAdd(reqifId, pkg.PackageID);
            }
            // Packages arrive as element rows and are fetched as EA.Package by GUID before
            // recursing; every other row goes to the element overload.
            foreach (dynamic obj in EAUtils.GetObjectsUnsorted(pkg.PackageID, -1, ProgramOptions.Self.excludedElemTypes, repo))
            {
                if (obj.Type == "Package")
                {
                    EA.Package obj2 = repo.GetPackageByGuid(obj.ElementGUID);
                    DoIndexAndReparent(obj2, tmpPkg, level + 1, repo);
                }
                else
                {
                    DoIndexAndReparent(obj, tmpPkg, repo);
                }
            }
        }

        private void DoIndexAndReparent(dynamic elem, EA.Package tmpPkg, EA.Repository repo)
        {
            // Only Requirement elements are moved to "#DELETE" and indexed; elements of other
            // types stay where they are.
            if (elem.Type != "Requirement")
            {
                return;
            }
            // Reparent to #DELETE for update algorithm which re-parents them back as needed
            elem.PackageID = tmpPkg.PackageID;
            elem.Update();
            string guid = EAUtils.GetTaggedValue(elem.ElementID, "reqview.guid", null, repo);
            // Object has ReqView:ID
            if (guid != "")
            {
                eaIndex.elemId.TryAdd(guid, elem.ElementID);
            }
        }


        // Update single package
        private void ExportUpdate(DataNode jnode, EA.Repository repo)
        {
            // Each pass visits every node once, so counter climbs from 0 to total in each of them.
            total = GetTotalCount(jnode);
            counter = 0;
            ExportElements(jnode, null, null, 0, repo);
            counter = 0;
            ignoredLinks = ExportLinks(jnode, repo);
            counter = 0;
            ReadLinks(jnode, repo);
        }

        private void ExportElements(DataNode jnode, EA.Package parentPkg, EA.Element parentElem, int index, EA.Repository repo)
        {
            // A node without a reqview.guid is never indexed, so each such node gets an item of its
            // own.
            string name = jnode.eaAttributes.GetValueOrDefault("name", "xxx");
            var guid = jnode.eaTaggedValues.GetValueOrDefault("reqview.guid", "");
            // Export Package (module)
            if (parentPkg == null && parentElem == null)
            {
                // Reuse root package (just rename is current name)
                var pkgId = eaIndex.pkgId.GetValueOrDefault(guid, -1);
                // The root node's guid is the one Export stamped on the package, and
                // IndexAndReparent indexed that package at level 0, so this finds it.
                EA.Package pkg = repo.GetPackageByID(pkgId);
                UpdateAttributes(pkg.Element, jnode, repo);
                // Get back all rvAttributes
                ReadAttributes(pkg.Element, jnode);
                // Recursively export other objects with known root 
                this.counter++;
                EAUtils.LogProgress(counter, total);
                for (int i = 0; i < jnode.children.Count; i++)
                {
                    ExportElements(jnode.children[i], pkg, null, i, repo);
                }
                return;
            }

            // Horizontal specification children (and thier child vertical elements too?) will be "Requirement
            var objType = jnode.eaAttributes.GetValueOrDefault("type", "Requirement");
            // parentPkg is null here only when the parent is an element, so a Package below an
            // element is created as a Requirement instead.
            if (objType == "Package" && parentPkg == null)
            {
                // top EA (topElements-0) is EA-Project not package, then package is outside EA importing area
                // translate "Package" to "Requirement"
                objType = "Requirement";
            }

            // Find correspnding EA package/element or create new one
            EA.Package objPkg = null;
            EA.Element objElem = null;
            int objElemId = -1;
            int objPkgId = -1;
            // Only the index matching the type is consulted, so a guid found only in the other
            // index is handled as a new item.
            if (objType == "Package")
            {
                objPkgId = eaIndex.pkgId.GetValueOrDefault(guid, -1);
            }
            else
            {
                objElemId = eaIndex.elemId.GetValueOrDefault(guid, -1);
            }

            if (objPkgId >= 0)
            {
                // Update package
                objPkg = repo.GetPackageByID(objPkgId);
                // parentPkg is never null here, because a Package with a null parentPkg was turned
                // into a Requirement above; this moves the package back out of "#DELETE".
                objPkg.ParentID = parentPkg.PackageID;
                objPkg.Update();
                objElem = objPkg.Element;
            }
            else if (objElemId >= 0)
            {
                // Update element
                objElem = repo.GetElementByID(objElemId);
                // Sets the element's package, that of its parent element when it has no parent
                // package, and its parent. The Update call below stores them and moves the
                // element out of tmpPkg.
                objElem.PackageID = parentPkg != null ? parentPkg.PackageID : parentElem.PackageID;
                if (parentElem != null) objElem.ParentID = parentElem.ElementID;
            }
            else if (objType == "Package")
            {
                // Create new package
                objPkg = parentPkg.Packages.AddNew(name, objType);
                objPkg.Update();
                // New items are added to the index so that ExportLinks and ReadLinks can find them
                // in the later passes.
                if (guid != "") eaIndex.pkgId[guid] = objPkg.PackageID;
                objElem = objPkg.Element;
            }
            else
            {
                // Create new element
                if (parentElem != null)
                {
                    // A child of an element is created inside that element, not inside the
                    // package.
                    objElem = parentElem.Elements.AddNew(name, objType);
                }
                else
                {
                    objElem = parentPkg.Elements.AddNew(name, objType);
                }
                objElem.Update();
                if (guid != "") eaIndex.elemId[guid] = objElem.ElementID;
            }
            // TreePos is the 1-based position among siblings: the third child, index 2, gets
            // TreePos 3.
            objElem.TreePos = index + 1;
            UpdateAttributes(objElem, jnode, repo);
            // Get back all rvAttributes
            ReadAttributes(objElem, jnode);
            // Stores the package and parent changes, the TreePos and the attribute values in a
            // single update.
            objElem.Update();
            this.counter++;
            EAUtils.LogProgress(counter, total);
            // Recursively export children
            for (int i = 0; i < jnode.children.Count; i++)
            {
                // For an element objPkg is null, so its children take the parentElem branches
                // above.
                ExportElements(jnode.children[i], objPkg, objElem, i, repo);
            }
        }

        private void UpdateAttributes(EA.Element elem, DataNode jnode, EA.Repository repo)
        {
            // Every key from the JSON that was not routed elsewhere is set as a property,
            // including "type" and "stereotype".
            foreach (var attr in jnode.eaAttributes)
            {
                EAUtils.SetProperty(elem, attr.Key, attr.Value, repo);
            }
            EAUtils.SetTaggedValues(elem.ElementID, jnode.eaTaggedValues, ProgramOptions.Self.eaTaggedValues, repo);
        }

        private void ReadAttributes(EA.Element elem, DataNode jnode)
        {
            // "guid" always holds the repository GUID; the configured attributes are read back
            // afterwards, overwriting any earlier values.
            jnode.rvAttributes["guid"] = elem.ElementGUID;
            foreach (var attr in ProgramOptions.Self.eaAttributes)
            {
                jnode.rvAttributes[attr] = EAUtils.GetProperty(elem, attr);
            }
        }

        // Export hyperlinks in requirement text
        private int ExportLinks(DataNode jnode, EA.Repository repo)
        {
            // Only nodes indexed as elements get links; packages and unmatched nodes add nothing
            // but are still counted for progress. Returns the ignored count for the whole subtree.
            var guid = jnode.eaTaggedValues.GetValueOrDefault("reqview.guid", "");
            int ignored = 0;
            // Element may have been ignored in ExportElements (Package -> Package)
            if (eaIndex.elemId.TryGetValue(guid, out int elemId))
            {
                // Update links (replace all)
                foreach (var link in jnode.eaLinks)
                {
                    // Both ids are resolved from this one guid; a "target" or "source" key decides
                    // which is set, and an unindexed guid adds neither.
                    var refReqId = link["reqview.guid"].ToString();
                    if (link.TryGetPropertyValue("target", out var nd) && eaIndex.elemId.TryGetValue(refReqId, out int targetId))
                    {
                        // See EAUtils.GetLinksToReqView() method
                        link["targetId"] = targetId;
                    }
                    if (link.TryGetPropertyValue("source", out var nds) && eaIndex.elemId.TryGetValue(refReqId, out int sourceId))
                    {
                        // See EAUtils.GetLinksToReqView() method
                        link["sourceId"] = sourceId;
                    }
                }
                // Returns how many of the links were ignored.
                ignored = EAUtils.SetOutgoingLinks(elemId, jnode.eaLinks, repo);
            }
            this.counter++;
            EAUtils.LogProgress(counter, total);
            foreach (var child in jnode.children)
            {
                ignored += ExportLinks(child, repo);
            }
            return ignored;
        }

        private void ReadLinks(DataNode jnode, EA.Repository repo)
        {
            var guid = jnode.eaTaggedValues.GetValueOrDefault("reqview.guid", "");
            // Packages are skipped; only indexed elements get their links read back, replacing
            // rvLinks.
            if (!eaIndex.pkgId.TryGetValue(guid, out int pkgId))
            {
                if (eaIndex.elemId.TryGetValue(guid, out int elemId))
                {
                    jnode.rvLinks = EAUtils.GetLinks(elemId, ProgramOptions.Self.excludedElemTypes, false, repo);
                }
            }
            this.counter++;
            EAUtils.LogProgress(counter, total);
            foreach (var child in jnode.children)
            {
                ReadLinks(child, repo);
            }
        }

        /**
         * Writes JSON document
         */
        private void WriteJsonDocument(DataNode node, string path, JsonObject eaInfo)
        {
            using FileStream fstream = new FileStream(path, FileMode.Create);
            // Output shape is {"guid": root GUID, "elements": {...}, "eaInfo": {...}};
            // FileMode.Create overwrites an earlier output file.
            var options = new System.Text.Json.JsonWriterOptions { Indented = true };
            using var writer = new System.Text.Json.Utf8JsonWriter(fstream, options);

            writer.WriteStartObject();

            var guid = node.rvAttributes.GetValueOrDefault("guid", "");
            writer.WriteString("guid", guid);

            // Export JSON in dictionary
            writer.WriteStartObject("elements");
            // The root's own attributes are not written, apart from its guid. All its descendants
            // appear in this one object, keyed by reqview.guid.
            foreach (var child in node.children)
            {
                WriteJsonNode(child, 0, writer);
            }
            writer.WriteEndObject();

            writer.WritePropertyName("eaInfo");
            eaInfo.WriteTo(writer);
            writer.WriteEndObject();
        }

        private void WriteJsonNode(DataNode node, int level, System.Text.Json.Utf8JsonWriter writer)
        {
            var guid = node.eaTaggedValues.GetValueOrDefault("reqview.guid", "");
            // A node without reqview.guid is written under the key "".
            writer.WriteStartObject(guid);
            foreach (var attr in node.rvAttributes)
            {
                // A value beginning with ';' becomes an array: ";a;b" gives ["a","b"], ";" gives
                // [], ";a;;b" gives ["a","","b"], and "a;b" stays a string.
                if (attr.Value.Length >= 1 && attr.Value[0] == ';')
                {
                    writer.WriteStartArray(attr.Key);
                    if (attr.Value.Length > 1)
                    {
                        var items = attr.Value[1..].Split(";");
                        foreach (var item in items)
                        {
                            writer.WriteStringValue(item);
                        }
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    writer.WriteString(attr.Key, attr.Value);
                }
            }

            // Output links
            writer.WriteStartArray("links");
            foreach (var link in node.rvLinks)
            {
                writer.WriteStartObject();
                foreach (var attr in link)
                {
                    // Every link value is written as a string, so a numeric id 12 becomes "12".
                    writer.WriteString(attr.Key, attr.Value.ToString());
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();

            // Children are written after this node's object is closed, so all levels sit side by
            // side in "elements".
            foreach (var child in node.children)
            {
                WriteJsonNode(child, level + 1, writer);
            }
        }

    }
}
