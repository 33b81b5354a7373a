/*
 * Static helpers that a sync tool uses to read and change an EA repository. Most reads go through
 * RunQuery, which runs raw SQL through the repository and returns the XML result rows. Most writes
 * build SQL text, quote strings with SQLEscape and pass the text to repo.Execute. Tagged values,
 * stereotypes and connectors are handled at table level, while packages, elements and diagrams go
 * through the automation objects and their collections. A type detail string, such as those
 * InitTaggedValues writes into its dictionary, decides whether the tagged value methods use the
 * value column or the notes column. SetOutgoingLinks builds on GetLinks and GetObjectIdByGuid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Xml;

using Sentry;

namespace easync
{
    internal class EAUtils
    {
        /// <summary>
        /// Names of the tagged values registered by InitTaggedValues; the strings are stored in the
        /// repository, so changing one stops existing values from being found.
        /// </summary>
        public const string RvGuidAttr = "reqview.guid";
        public const string RvUrlAttr = "reqview.url";
        public const string RvIdAttr = "reqview.id";
        public const string RvExportDateAttr = "reqview.exportDate";
        public const string RvExportedByAttr = "reqview.exportedBy";
        public const string RvVersionAttr = "reqview.version";
        public const string RvAddin = "ReqViewAddin";

        /// <summary>
        /// Uses msg as a composite format string. It prints to the console only when the verbose
        /// option is set, but every call adds the formatted text as a Sentry breadcrumb.
        /// </summary>
        public static void Log(string msg, params object[] args)
        {
            if (ProgramOptions.Self.verbose)
            {
                Console.WriteLine(msg, args);
            }

            SentrySdk.AddBreadcrumb(string.Format(msg, args));
        }

        /// <summary>
        /// Prints regardless of the verbose option and, unlike Log, leaves no breadcrumb.
        /// </summary>
        public static void ForceLog(string msg, params object[] args)
        {
            Console.WriteLine(msg, args);
        }

        /// <summary>
        /// Prints a percentage roughly every 5% of total, choosing the counter value closest to
        /// each multiple of per. The last call, where counter equals total, always prints.
        /// </summary>
        public static void LogProgress(int counter, int total)
        {
            bool show = counter == total;

            // Example: total 200 gives per 10. At counter 10, rem is 0 and remPrev is 9, so the
            // first branch fires and "5%" is printed; at counter 9 neither branch fires.
            var per = 5 * total / 100.0;

            var rem = counter % per;
            var remNext = (counter + 1) % per;
            var remPrev = (counter - 1) % per;

            if (counter > 0 && rem <= per / 2 && remPrev > per / 2 && (per - remPrev) > rem)
            {
                show = true;
            }
            else if (rem > per / 2 && remNext < per / 2 && remNext > (per - rem))
            {
                show = true;
            }

            if (show)
            {
                Console.WriteLine("{0}%", Math.Round(100.0 * counter / total));
            }
        }

        /// <summary>
        /// Accepts either a shortcut file whose first line starts with "EAConnectString:" or a
        /// plain repository path or connection string.
        /// </summary>
        public static string GetConnectionString(string fname)
        {
            try
            {
                using (var reader = File.OpenText(fname))
                {
                    var line = reader.ReadLine();
                    if (line == null || !line.StartsWith("EAConnectString:"))
                    {
                        // Reaches the catch below, so a file without the prefix is treated the
                        // same as a value that isn't a file.
                        throw new Exception();
                    }

                    // Example: the first line "EAConnectString:  abc " yields "abc".
                    return line.Substring("EAConnectString:".Length).Trim();
                }
            }
            catch (Exception)
            {
                // A missing or unreadable file also lands here, so the argument itself is used as
                // the connection string.
                return fname;
            }
        }

        /// <summary>
        /// Adds the ReqView entries to the caller's dictionary, which is modified in place. It then
        /// makes the repository's property types match that dictionary: existing tags that are in
        /// the dictionary get their Detail overwritten, and tags that don't exist yet are created.
        /// </summary>
        public static void InitTaggedValues(Dictionary<string, string> types, EA.Repository repo)
        {
            types[RvGuidAttr] = "Type=Const;";
            types[RvIdAttr] = "Type=Const;";
            types[RvUrlAttr] = "Type=URL;";
            types[RvExportDateAttr] = "Type=Const;";
            types[RvExportedByAttr] = "Type=Const;";
            types[RvVersionAttr] = "Type=Const;";

            // Refreshes first so the loop below sees property types added since the collection was
            // loaded.
            repo.PropertyTypes.Refresh();

            // Records every tag already present, so the second loop creates only the missing ones
            // and adds no duplicate tag.
            var existing = new SortedSet<string>();
            for (short i = 0; i < repo.PropertyTypes.Count; i++)
            {
                EA.PropertyType propType = repo.PropertyTypes.GetAt(i);
                existing.Add(propType.Tag);

                string detail;
                if (types.TryGetValue(propType.Tag, out detail))
                {
                    propType.Detail = detail;
                    propType.Update();
                }
            }

            foreach (var tv in types)
            {
                string found;
                if (!existing.TryGetValue(tv.Key, out found))
                {
                    EA.PropertyType newType = repo.PropertyTypes.AddNew(tv.Key, "");
                    newType.Detail = tv.Value;
                    newType.Update();
                }
            }
        }

        /// <summary>
        /// Keys are stereotype names and values are the element kind they apply to. A stereotype
        /// already in t_stereotypes is left unchanged. Each value must be non-empty, because its
        /// first character is read.
        /// </summary>
        public static void InitStereotypes(Dictionary<string, string> stereotypes, EA.Repository repo)
        {
            foreach (var st in stereotypes)
            {
                var q = $"SELECT stereotype AS stereotype, appliesTo AS appliesTo FROM t_stereotypes WHERE stereotype = '{SQLEscape(st.Key)}'";
                if (RunQuery(q, repo).Count == 0)
                {
                    var appliesTo = st.Value;
                    // The stored appliesTo starts with a lower-case letter, for example
                    // "Requirement" becomes "requirement".
                    var appliesToLower = SQLEscape(appliesTo.Substring(0, 1).ToLower() + appliesTo.Substring(1));
                    var style = "<STYLE fill=\"-1\" text=\"-1\" border=\"-1\" groupname=\"\" type=\"metafile\"/>";
                    // Braced, upper-case GUID text, for example "{0A1B...}", in the same form that
                    // SetOutgoingLinks writes for connectors.
                    var guid = Guid.NewGuid().ToString("B").ToUpper();

                    q = $"INSERT INTO t_stereotypes (stereotype, appliesTo, MFEnabled, style, ea_guid) VALUES ('{SQLEscape(st.Key)}', '{appliesToLower}', 1, '{style}', '{guid}') ";
                    repo.Execute(q);
                }
            }

            // Rows inserted by raw SQL aren't seen by the cached collections until they are
            // refreshed.
            repo.Stereotypes.Refresh();
            repo.RefreshModelView(0);
        }

        /// <summary>
        /// Returns "" when the element has no such tagged value; when there are several rows, only
        /// the first is read.
        /// </summary>
        public static string GetTaggedValue(int elemId, string name, string type, EA.Repository repo)
        {
            var q = $"SELECT value AS value, notes AS notes FROM t_objectproperties WHERE object_id = {elemId} AND property = '{SQLEscape(name)}'";
            var xnl = RunQuery(q, repo);
            if(xnl.Count == 0)
            {
                return "";
            }

            var val = xnl.Item(0).SelectSingleNode("value").InnerText;

            // Memo values and values whose type lists ReqViewAddin are kept in the notes column;
            // their CRLF line breaks are turned into LF so that SetTaggedValues can round-trip
            // them.
            if((type?.Contains("Type=Memo") == true) || (type?.Contains("Values=ReqViewAddin") == true))
            {
                val = xnl.Item(0).SelectSingleNode("notes").InnerText;
                val = val.Replace("\r\n", "\n");
            }

            return val;
        }

        /// <summary>
        /// A null type means the value is written to the plain value column.
        /// </summary>
        public static void SetTaggedValue(int elemId, string name, string type, string value, EA.Repository repo)
        {
            SetTaggedValues(elemId, new Dictionary<string, string> { { name, value } }, type == null ? null : new Dictionary<string, string> { { name, type } }, repo);
        }

        /// <summary>
        /// Reads all tagged values of one element in a single query. If a property name appears
        /// twice, the later row wins. tvTypes may be null, in which case every value is read from
        /// the value column.
        /// </summary>
        public static Dictionary<string, string> GetTaggedValues(int elemId, Dictionary<string, string> tvTypes, EA.Repository repo)
        {
            var q = $"SELECT property AS property, value AS value, notes AS notes FROM t_objectproperties WHERE object_id = {elemId}";

            var res = new Dictionary<string, string>();
            foreach(XmlNode el in RunQuery(q, repo))
            {
                var prop = el.SelectSingleNode("property").InnerText;

                string val;
                string ptype;
                if((tvTypes != null) && tvTypes.TryGetValue(prop, out ptype) &&
                    (ptype.Contains("Type=Memo") || ptype.Contains("Values=ReqViewAddin")))
                {
                    val = el.SelectSingleNode("notes").InnerText;
                    val = val.Replace("\r\n", "\n");
                }
                else
                {
                    val = el.SelectSingleNode("value").InnerText;
                }

                res[prop] = val;
            }
            return res;
        }

        /// <summary>
        /// Replaces the listed tagged values: the matching rows are deleted first and then one row
        /// per entry is inserted. Because the statements run one by one, a failing insert leaves
        /// that property deleted.
        /// </summary>
        public static void SetTaggedValues(int elemId, Dictionary<string, string> tvs, Dictionary<string, string> tvTypes, EA.Repository repo)
        {
            // delete existing
            var sql = $"DELETE FROM t_objectproperties WHERE object_id = {elemId} AND property IN ('" + string.Join("','", tvs.Keys.Select(SQLEscape)) + "')";
            repo.Execute(sql);

            var repoType = repo.RepositoryType();

            // For these repository types the value column name is bracketed in the INSERT below,
            // while other types get it unquoted.
            var sqlServer = (repoType == "JET" || repoType == "ACCESS2007" || repoType == "SQLSVR");

            // insert new
            foreach(var tv in tvs)
            {
                var f = sqlServer ? "[value]" : "value";
                var val = tv.Value;

                string type;
                if((tvTypes != null) && tvTypes.TryGetValue(tv.Key, out type) &&
                    (type.Contains("Type=Memo") || type.Contains("Values=ReqViewAddin")))
                {
                    f = "notes";
                    // Example: "a\r\nb" becomes "a\nb" and then "a\r\nb", so existing CRLF pairs
                    // don't turn into "\r\r\n".
                    val = val.Replace("\r", ""); // since EA does it implicitly
                    val = val.Replace("\n", "\r\n");
                }

                // An empty value is stored as NULL rather than as an empty string.
                var v = val.Length > 0 ? ("'" + SQLEscape(val) + "'") : "NULL";

                sql = $"INSERT INTO t_objectproperties (object_id, property, {f}) VALUES ({elemId}, '{SQLEscape(tv.Key)}', {v}) ";

                repo.Execute(sql);
            }
        }

        /// <summary>
        /// Reads an element property by its lower-camel name through reflection, for example "name"
        /// reads Name. An unknown property, a null property value or an empty name is logged and
        /// gives "".
        /// </summary>
        public static string GetProperty(EA.Element elem, string name)
        {
            if (name == "guid")
            {
                return elem.ElementGUID;
            }

            try
            {
                var propName = name.Substring(0, 1).ToUpper() + name.Substring(1);
                return elem.GetType().InvokeMember(propName, BindingFlags.GetProperty, null, elem, null).ToString();
            }
            catch (Exception)
            {
                Log("Requested EA element attribute \"{0}\" doesn't exist", name);
                return "";
            }
        }

        /// <summary>
        /// Same lookup as the element overload, applied to a diagram.
        /// </summary>
        public static string GetProperty(EA.Diagram diag, string name)
        {
            if (name == "guid")
            {
                return diag.DiagramGUID;
            }

            try
            {
                var propName = name.Substring(0, 1).ToUpper() + name.Substring(1);
                return diag.GetType().InvokeMember(propName, BindingFlags.GetProperty, null, diag, null).ToString();
            }
            catch (Exception)
            {
                Log("Requested EA diagram attribute \"{0}\" doesn't exist", name);
                return "";
            }
        }

        /// <summary>
        /// Writes an element property by its lower-camel name. Only the in-memory object is
        /// changed, because no Update call is made here. An unknown name throws an exception that
        /// carries the name, and a bad date for created or modified throws from DateTime.Parse.
        /// </summary>
        public static void SetProperty(EA.Element elem, string name, string value, EA.Repository repo)
        {
            // The GUID is never overwritten.
            if (name == "guid")
            {
                return;
            }

            if (name == "elementNotes")
            {
                // The incoming notes are HTML and are converted into EA's own notes format.
                elem.Notes = repo.GetFieldFromFormat("HTML", value);
                return;
            }

            if (name == "created")
            {
                elem.Created = DateTime.Parse(value);
                return;
            }

            if (name == "modified")
            {
                elem.Modified = DateTime.Parse(value);
                return;
            }

            try
            {
                var propName = name.Substring(0, 1).ToUpper() + name.Substring(1);
                var args = new object[] { value };
                elem.GetType().InvokeMember(propName, BindingFlags.SetProperty, null, elem, args);
            }
            catch (Exception)
            {
                throw new Exception($"can't set unknown property \"{name}\"");
            }
        }

        /// <summary>
        /// Gives the element's display name as formatted by the repository, with surrounding spaces
        /// trimmed.
        /// </summary>
        public static string GetElemName(EA.Element elem, EA.Repository repo)
        {
            return repo.GetFormattedName(elem.ElementGUID, 128, "", 0).Trim();
        }

        /// <summary>
        /// Lists every connector that touches the element. Each link records the other end's guid
        /// under "source" for incoming links or "target" for outgoing links, together with the
        /// other end's name. Links whose other end has an object type in excludeTypes are dropped,
        /// so excludeTypes must not be null. With withObjectId the numeric ids and the raw
        /// direction are added as strings.
        /// </summary>
        public static List<JsonObject> GetLinks(int elemId, List<string> excludeTypes, bool withObjectId, EA.Repository repo)
        {
            var links = new List<JsonObject>();

            var q = "SELECT c.connector_id AS connector_id, c.ea_guid AS ea_guid, c.connector_type AS type, c.stereotype AS stereotype, c.direction AS direction, " +
                "s.object_id AS object_id1, s.ea_guid AS ea_guid1, s.name AS name1, s.object_type AS type1, " +
                "e.object_id AS object_id2, e.ea_guid AS ea_guid2, e.name AS name2, e.object_type AS type2 " +
                "FROM (t_connector c INNER JOIN t_object s ON c.start_object_id = s.object_id) INNER JOIN t_object e ON c.end_object_id = e.object_id " +
                $"WHERE start_object_id = {elemId} OR end_object_id = {elemId}";

            foreach (XmlNode node in RunQuery(q, repo))
            {
                var direction = node.SelectSingleNode("direction").InnerText;

                string src, dst;
                // Swaps the roles of the start and end columns. Example: a connector stored with
                // start 5 and end 9 in this direction has source 9 and target 5.
                if (direction == "Destination -> Source")
                {
                    src = "2";
                    dst = "1";
                }
                else
                {
                    src = "1";
                    dst = "2";
                }

                var sourceId = node.SelectSingleNode("object_id" + src).InnerText;
                var targetId = node.SelectSingleNode("object_id" + dst).InnerText;

                var link = new JsonObject
                {
                    ["guid"] = node.SelectSingleNode("ea_guid").InnerText,
                    ["type"] = node.SelectSingleNode("type").InnerText,
                    ["stereotype"] = node.SelectSingleNode("stereotype").InnerText
                };

                if (withObjectId)
                {
                    link["connectorId"] = node.SelectSingleNode("connector_id").InnerText;
                    link["sourceId"] = sourceId;
                    link["targetId"] = targetId;
                    link["direction"] = direction;
                }

                // When an element links to itself, the link counts as incoming.
                if (targetId == elemId.ToString())
                {
                    var srcType = node.SelectSingleNode("type" + src).InnerText;
                    if (excludeTypes.IndexOf(srcType) >= 0)
                    {
                        continue;
                    }

                    link["source"] = node.SelectSingleNode("ea_guid" + src).InnerText;
                    link["name"] = node.SelectSingleNode("name" + src).InnerText;
                }
                else
                {
                    var dstType = node.SelectSingleNode("type" + dst).InnerText;
                    if (excludeTypes.IndexOf(dstType) >= 0)
                    {
                        continue;
                    }

                    link["target"] = node.SelectSingleNode("ea_guid" + dst).InnerText;
                    link["name"] = node.SelectSingleNode("name" + dst).InnerText;
                }

                links.Add(link);
            }

            return links;
        }

        /// <summary>
        /// Makes the element's outgoing connectors match outLinks. Every existing connector whose
        /// resolved source is the element starts as obsolete. Each wanted link either matches one
        /// of them, which keeps it, or is inserted as a new Dependency. Whatever is still obsolete
        /// at the end is deleted. Returns how many targets couldn't be resolved by guid.
        /// </summary>
        public static int SetOutgoingLinks(int elemId, List<JsonObject> outLinks, EA.Repository repo)
        {
            var links = GetLinks(elemId, new List<string>(), true, repo);

            var obsolete = new List<string>();
            foreach (var link in links)
            {
                if (int.Parse(link["sourceId"].ToString()) == elemId)
                {
                    obsolete.Add(link["connectorId"].ToString());
                }
            }

            var failed = 0;
            foreach (var outLink in outLinks)
            {
                int sourceId = 0;
                int targetId = 0;

                JsonNode targetIdNode;
                // A numeric targetId takes precedence over the target guid.
                if (outLink.TryGetPropertyValue("targetId", out targetIdNode) && targetIdNode.ToString() != "")
                {
                    targetId = int.Parse(targetIdNode.ToString());
                    sourceId = elemId;
                }
                else
                {
                    JsonNode targetNode;
                    if (!outLink.TryGetPropertyValue("target", out targetNode) || targetNode.ToString() == "")
                    {
                        // A link with no target at all is skipped without counting as a failure.
                        continue;
                    }

                    try
                    {
                        // GetObjectIdByGuid throws when the guid is unknown, which is what feeds
                        // the failure count.
                        targetId = GetObjectIdByGuid(targetNode.ToString(), repo);
                    }
                    catch
                    {
                        failed++;
                        continue;
                    }

                    sourceId = elemId;
                }

                var type = "Dependency";
                // The stored form is compared, and only the INSERT below escapes it.
                var stereotype = outLink["stereotype"].ToString();
                var direction = "Source -> Destination";
                var create = true;

                // Only an exact match on ids, type, stereotype and direction keeps a connector. An
                // existing one stored as "Destination -> Source" therefore stays obsolete and is
                // replaced by a new one.
                foreach (var link in links)
                {
                    if (int.Parse(link["sourceId"].ToString()) == sourceId &&
                        int.Parse(link["targetId"].ToString()) == targetId &&
                        link["type"].ToString() == type &&
                        link["stereotype"].ToString() == stereotype &&
                        link["direction"].ToString() == direction)
                    {
                        create = false;
                        obsolete.Remove(link["connectorId"].ToString());
                        break;
                    }
                }

                if (create)
                {
                    var guid = Guid.NewGuid().ToString("B").ToUpper();
                    // The two style strings make the connector navigable only towards its
                    // destination.
                    var sourceStyle = "Union=0;Derived=0;AllowDuplicates=0;Owned=0;Navigable=Non-Navigable;";
                    var destStyle = "Union=0;Derived=0;AllowDuplicates=0;Owned=0;Navigable=Navigable;";

                    var sql = "INSERT INTO t_connector (ea_guid, direction, connector_type, stereotype, start_object_id, end_object_id, " +
                        "sourceAccess, sourceContainment, sourceIsNavigable, sourceChangeable, sourceTS, sourceStyle, " +
                        "destAccess, destContainment, destIsNavigable, destChangeable, destTS, destStyle, virtualInheritance, lineColor, routeStyle ) " +
                        $"VALUES ('{guid}', '{direction}', '{type}', '{SQLEscape(stereotype)}', {sourceId}, {targetId}, " +
                        $"'Public', 'Unspecified', 0, 'none', 'instance', '{sourceStyle}', " +
                        $"'Public', 'Unspecified', 1, 'none', 'instance', '{destStyle}', 0, -1, 3 )";
                    repo.Execute(sql);
                }
            }

            // Skipped when nothing is obsolete, since an empty IN () list isn't valid SQL.
            if (obsolete.Count > 0)
            {
                var sql = $"DELETE FROM t_connector WHERE connector_id IN ({string.Join(",", obsolete)}) ";
                repo.Execute(sql);
            }

            return failed;
        }

        /// <summary>
        /// Walks a path of package names from the model roots down, creating every level that is
        /// missing. Example: ["Root", "Reqs"] finds or creates the model "Root" and then "Reqs"
        /// under it. The path must not be empty.
        /// </summary>
        public static EA.Package CreatePackage(EA.Repository repo, List<string> path)
        {
            repo.Models.Refresh();
            return CreatePackage(repo.Models, path);
        }

        private static EA.Package CreatePackage(EA.Collection pkgs, List<string> path)
        {
            var name = path[0];

            EA.Package pkg;
            try
            {
                // A missing name may either throw or return null here, and both cases lead to
                // creating the package.
                pkg = pkgs.GetByName(name);
                if (pkg == null)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                pkg = pkgs.AddNew(name, "Package");
                pkg.Update();
            }

            if (path.Count == 1)
            {
                return pkg;
            }

            return CreatePackage(pkg.Packages, path.Slice(1, path.Count - 1));
        }

        /// <summary>
        /// Read-only form of CreatePackage: returns null as soon as one level of the path is
        /// missing.
        /// </summary>
        public static EA.Package GetPackage(EA.Repository repo, List<string> path)
        {
            repo.Models.Refresh();
            return GetPackage(repo.Models, path);
        }

        private static EA.Package GetPackage(EA.Collection pkgs, List<string> path)
        {
            var name = path[0];

            EA.Package pkg;
            try
            {
                pkg = pkgs.GetByName(name);
                if (pkg == null)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            if (path.Count == 1)
            {
                return pkg;
            }

            return GetPackage(pkg.Packages, path.Slice(1, path.Count - 1));
        }

        /// <summary>
        /// Deletes a package through its parent's Packages collection, matching by PackageID.
        /// Returns false when no child of the parent has that id.
        /// </summary>
        public static bool DeletePackage(EA.Package pkg, EA.Repository repo)
        {
            var parent = repo.GetPackageByID(pkg.ParentID);
            for (short i = 0; i < parent.Packages.Count; i++)
            {
                EA.Package child = parent.Packages.GetAt(i);
                if (child.PackageID == pkg.PackageID)
                {
                    parent.Packages.Delete(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// excludeTypes must not be null; an empty list produces NOT IN (''), which filters out
        /// only an empty object type.
        /// </summary>
        public static int CountObjects(int pkgId, List<string> excludeTypes, EA.Repository repo)
        {
            var types = string.Join("', '", excludeTypes.Select(SQLEscape));
            var q = $"SELECT object_id AS object_id FROM t_object WHERE package_id = {pkgId} AND object_type NOT IN ('{types}')";

            return repo.GetElementSet(q, 2).Count;
        }

        /// <summary>
        /// A null excludeTypes skips the type filter, and a negative parentId skips the parent
        /// filter. The elements come back untyped and in no guaranteed order.
        /// </summary>
        public static List<object> GetObjectsUnsorted(int pkgId, int parentId, List<string> excludeTypes, EA.Repository repo)
        {
            List<object> objects = new List<object>();

            var q = $"SELECT object_id AS object_id FROM t_object WHERE package_id = {pkgId} ";

            if(excludeTypes != null)
            {
                q += $"AND object_type NOT IN ('{string.Join("', '", excludeTypes.Select(SQLEscape))}') ";
            }

            if(parentId >= 0)
            {
                q += $"AND parentid = {parentId}";
            }

            var objectIds = repo.GetElementSet(q, 2);
            foreach(var oid in objectIds)
            {
                objects.Add(oid);
            }

            return objects;
        }

        /// <summary>
        /// Sorts by tree position within each parent, then by type, name and qualified name.
        /// ElementID is the last tie-breaker, so the order is the same across runs.
        /// </summary>
        public static List<EA.Element> GetObjectsSorted(int pkgId, int parentId, List<string> excludeTypes, EA.Repository repo)
        {
            var objects = GetObjectsUnsorted(pkgId, parentId, excludeTypes, repo);
            var sortedObjects = new List<EA.Element>();
            foreach(dynamic obj in objects)
            {
                sortedObjects.Add((EA.Element)obj);
            }

            sortedObjects.Sort(delegate(EA.Element a, EA.Element b)
            {
                if(a.ParentID != b.ParentID)
                    return a.ParentID.CompareTo(b.ParentID);
                if(a.TreePos != b.TreePos)
                    return a.TreePos.CompareTo(b.TreePos);
                if(a.Type != b.Type)
                    return a.Type.CompareTo(b.Type);
                if(a.Name != b.Name)
                    return a.Name.CompareTo(b.Name);
                if(a.FQName != b.FQName)
                    return a.FQName.CompareTo(b.FQName);

                return a.ElementID.CompareTo(b.ElementID);
            }
            );

            return sortedObjects;
        }

        public static List<EA.Diagram> GetDiagrams(int pkgId, int parentId, EA.Repository repo)
        {
            var diagrams = new List<EA.Diagram>();

            // tpos is read from the table because the sort below needs each diagram's tree
            // position.
            var q = $"SELECT diagram_id AS diagram_id, tpos AS tpos FROM t_diagram WHERE package_id = {pkgId} ";

            if(parentId >= 0)
            {
                q += $"AND parentid = {parentId}";
            }

            var xnl = RunQuery(q, repo);

            var treePos = new Dictionary<int, int>();

            foreach(XmlNode responseNode in xnl)
            {
                var did = int.Parse(responseNode.SelectSingleNode("diagram_id").InnerText);
                var diagram = repo.GetDiagramByID(did);
                diagrams.Add(diagram);

                int tp;
                // An empty or non-numeric tpos sorts as 0.
                if(!int.TryParse(responseNode.SelectSingleNode("tpos").InnerText, out tp))
                {
                    tp = 0;
                }

                treePos.Add(did, tp);
            }

            // Uses the same ordering scheme as GetObjectsSorted, ending with DiagramID so that the
            // order is stable.
            diagrams.Sort(
                delegate(EA.Diagram a, EA.Diagram b){
                    if(a.ParentID != b.ParentID)
                        return a.ParentID.CompareTo(b.ParentID);
                    var atp = treePos[a.DiagramID];
                    var btp = treePos[b.DiagramID];
                    if(atp != btp)
                        return atp.CompareTo(btp);
                    if(a.Type != b.Type)
                        return a.Type.CompareTo(b.Type);
                    if(a.Name != b.Name)
                        return a.Name.CompareTo(b.Name);

                    return a.DiagramID.CompareTo(b.DiagramID);
                }
                );

            return diagrams;
        }

        /// <summary>
        /// Returns the object_id of the first element with this GUID and throws when there is none.
        /// </summary>
        public static int GetObjectIdByGuid(string guid, EA.Repository repo)
        {
            var q = $"SELECT object_id AS object_id FROM t_object WHERE ea_guid = '{SQLEscape(guid)}'";
            var xnl = RunQuery(q, repo);
            foreach(XmlNode responseNode in xnl)
            {
                return int.Parse(responseNode.SelectSingleNode("object_id").InnerText);
            }

            throw new Exception($"EAUtils.GetObjectIdByGuid: Element '{guid}' doesn't exist");
        }

        /// <summary>
        /// Runs a SELECT through the repository and returns the result rows. Each row holds one
        /// child node per column alias, which is why the queries alias every column to the name
        /// later read with SelectSingleNode. Any parse failure is turned into one generic
        /// exception.
        /// </summary>
        private static XmlNodeList RunQuery(string sql, EA.Repository repo)
        {
            XmlNodeList xnl = null;

            try
            {
                XmlDocument xdRes = new XmlDocument();
                xdRes.LoadXml(repo.SQLQuery(sql));
                xnl= xdRes.SelectNodes("/EADATA/Dataset_0/Data/Row");
            }
            catch (Exception)
            {
            }

            if(xnl == null)
            {
                throw new Exception("EAUtils.RunQuery: Internal error");
            }

            return xnl;
        }

        /// <summary>
        /// Doubles single quotes for use inside an SQL string literal, for example it's becomes
        /// it''s. A null string throws.
        /// </summary>
        private static string SQLEscape(string str)
        {
            return str.Replace("'", "''");
        }
    }
}
