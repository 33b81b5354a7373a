/*
 * Runs the program's export, import, import-result and ea-select jobs end to end through Easync,
 * then checks both the JSON files they write and the rows left in the SQLite model, which it reads
 * directly with Microsoft.Data.Sqlite. xUnit builds a new instance for each test, so each test
 * gets its own Easync and disposes it afterwards. Most tests first call Export, which builds the
 * model from Document and Config and returns the out file's elements keyed by reqview.guid. Later
 * steps then use the GUIDs and ids that this first export assigned, and Query reads them back as
 * rows of pipe-joined column values.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace easync.Tests;

public class EAJobsTests : IDisposable
{
    // A document with a section package, nested requirements, tagged values (one of them a
    // memo), a stereotype with its type and links both ways.
    const string Document = """
        {"name": "SRS", "taggedValues": {"reqview.guid": "DOC"},
         "children": [
           {"type": "Package", "name": "Section", "taggedValues": {"reqview.guid": "S1"},
            "children": [
              {"name": "Login", "alias": "SRS-1", "status": "Approved", "stereotype": "Functional", "type": "Requirement",
               "taggedValues": {"reqview.guid": "R1", "priority": "High", "description": "one\ntwo"},
               "links": [{"reqview.guid": "R3", "target": "", "stereotype": "satisfy"}],
               "children": [{"name": "Password", "alias": "SRS-2", "taggedValues": {"reqview.guid": "R2"},
                 "children": [{"name": "Strength", "taggedValues": {"reqview.guid": "R4"}}]}]}]},
           {"name": "Logout", "alias": "SRS-3", "taggedValues": {"reqview.guid": "R3"},
            "links": [{"reqview.guid": "R1", "target": "", "stereotype": ""}]}]}
        """;
    /// <summary>
    /// This is not JSON on its own, because it opens with a comma. It names alias and status as
    /// attributes and priority as a tagged value, and it types description as a memo, which is why
    /// the first test finds that text in the notes column of t_objectproperties.
    /// </summary>
    const string Config = """, "eaAttributes": ["alias", "status"], "eaTaggedValues": ["priority"], "taggedValueTypes": {"description": "Type=Memo;"}""";

    readonly Easync run = new Easync();

    /// <summary>
    /// xUnit calls this after each test, so each test's Easync is disposed before the next test
    /// builds its own.
    /// </summary>
    public void Dispose()
    {
        run.Dispose();
    }

    JsonNode Export(string document = Document)
    {
        // Passing error as the message makes a failed run show the program's error output in the
        // test result.
        var (code, _, error) = Easync.Run(run.Task("task.json", "export", document, Config));
        Assert.True(code == 0, error);
        return JsonNode.Parse(File.ReadAllText(run.PathOf("task.out.json")))!["elements"]!;
    }

    List<string> Query(string sql)
    {
        // With pooling off, disposing the connection really closes the file, so no pooled handle
        // stays open between these reads and the program's own runs.
        using var db = new SqliteConnection("Data Source=" + run.PathOf("model.qea") + ";Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            // Each row becomes one string of column values joined by "|". A NULL comes back as
            // DBNull, which prints as empty, so it shows as an empty field.
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        }
        return rows;
    }

    [Fact]
    public void ExportCreatesTheModelAndUpdatesItOnTheNextRun()
    {
        var first = Export();
        // The keys follow the document depth first: Section, Login, its child Password, Password's
        // child Strength, then Logout. The document's own DOC guid is not among them.
        Assert.Equal(new[] { "S1", "R1", "R2", "R4", "R3" }, first.AsObject().Select(item => item.Key));
        Assert.Equal("SRS-1", first["R1"]!["alias"]!.ToString());
        Assert.Equal("Approved", first["R1"]!["status"]!.ToString());
        Assert.Equal(first["R3"]!["guid"]!.ToString(), first["R1"]!["links"]![0]!["target"]!.ToString());
        Assert.Equal("satisfy", first["R1"]!["links"]![0]!["stereotype"]!.ToString());
        // Section is an element in package 2 and is also package 4, which holds Login and its
        // descendants. Each parentid is the object_id of the parent requirement, and tpos is the
        // position under the parent, so Logout comes second after Section.
        Assert.Equal(new[] { "Package|Section|2|0|1", "Requirement|Login|4|0|1", "Requirement|Password|4|4|1", "Requirement|Strength|4|5|1", "Requirement|Logout|2|0|2" },
            Query("SELECT object_type, name, package_id, parentid, tpos FROM t_object WHERE object_id > 1 ORDER BY object_id"));
        // The "\n" in the JSON is stored as CRLF in the memo.
        Assert.Equal(new[] { "one\r\ntwo" }, Query("SELECT notes FROM t_objectproperties WHERE property = 'description'"));
        // The stereotype is registered once, as applying to "requirement" in lower case.
        Assert.Equal(new[] { "Functional|requirement" }, Query("SELECT stereotype, appliesTo FROM t_stereotypes"));

        // Logout and Strength leave the document, Password stays under Login, Login is renamed,
        // and an item without a reqview.guid is added.
        var document = JsonNode.Parse(Document.Replace("\"Login\"", "\"Sign in\""))!;
        // This drops Logout, the root's second child.
        document["children"]!.AsArray().RemoveAt(1);
        // Section, then Login, then Password: removing Password's first child drops Strength.
        document["children"]![0]!["children"]![0]!["children"]![0]!["children"]!.AsArray().RemoveAt(0);
        // Note has no taggedValues and so no reqview.guid.
        document["children"]![0]!["children"]!.AsArray().Add(JsonNode.Parse("""{"name": "Note"}"""));
        var second = Export(document.ToJsonString());
        // Logout and Strength are gone from the output, and Note, which has no reqview.guid,
        // appears under the empty key.
        Assert.Equal(new[] { "S1", "R1", "R2", "" }, second.AsObject().Select(item => item.Key));
        foreach (var item in second.AsObject().Where(item => item.Key != ""))
        {
            // Kept items keep their first-run GUIDs, even Login after the rename.
            Assert.Equal(first[item.Key]!["guid"]!.ToString(), item.Value!["guid"]!.ToString());
        }
        // Removed requirements still exist: they now sit in a package named #DELETE with parentid
        // 0. Password's parentid is still Login's object_id.
        Assert.Equal(new[] { "Sign in|Section|0", "Password|Section|4", "Strength|#DELETE|0", "Logout|#DELETE|0", "Note|Section|0" },
            Query("SELECT o.name, p.name, o.parentid FROM t_object o JOIN t_package p ON o.package_id = p.package_id WHERE o.object_type = 'Requirement' ORDER BY o.object_id"));
        // There are two connectors, as many as the document's two links.
        Assert.Equal(new[] { "2" }, Query("SELECT COUNT(*) FROM t_connector"));
    }

    [Fact]
    public void ExportRefusesAPackageOfAnotherDocument()
    {
        Export();
        // Only the root's reqview.guid changes, and that alone makes the job exit with 1.
        var (code, _, error) = Easync.Run(run.Task("task.json", "export", Document.Replace("\"DOC\"", "\"OTHER\""), Config));
        Assert.Equal(1, code);
        Assert.Contains("created from a different reqview document. Aborting", error);
    }

    [Fact]
    public void ImportWritesThePackageTreeAndDiagramPictures()
    {
        var exported = Export();
        // This is the table's first diagram, so SQLite's AUTOINCREMENT gives it diagram_id 1.
        Query("INSERT INTO t_diagram (package_id, parentid, diagram_type, name, ea_guid) VALUES (2, 0, 'Logical', 'Overview', '{0A0A0A0A-0000-0000-0000-000000000001}')");

        // The import task carries only the config, with no document.
        var (code, _, error) = Easync.Run(run.Task("import.json", "import", config: Config));
        Assert.True(code == 0, error);
        var root = JsonNode.Parse(File.ReadAllText(run.PathOf("import.out.json")))!["data"]!["elements"]![0]!;
        Assert.Equal("Requirements", root["name"]!.ToString());
        var children = root["children"]!.AsArray();
        // Under the root, the diagram comes first, then the package's own element Logout, then the
        // sub-package Section.
        Assert.Equal(new[] { "Diagram|Overview", "Requirement|Logout", "Package|Section" }, children.Select(child => child!["type"] + "|" + child["name"]));
        Assert.Equal("1.svg", children[0]!["diagram"]!.ToString());
        Assert.Contains("Overview", File.ReadAllText(run.PathOf("attachments/1.svg")));

        // Login is the first child of the Section package.
        var login = children[2]!["children"]![0]!;
        Assert.Equal(exported["R1"]!["guid"]!.ToString(), login["guid"]!.ToString());
        Assert.Equal("Functional", login["stereotype"]!.ToString());
        // reqview.guid is not among the returned tagged values, and the memo's CRLF comes back as
        // "\n".
        Assert.Equal("""{"priority":"High","description":"one\ntwo"}""", login["taggedValues"]!.ToJsonString());
        Assert.Equal(exported["R3"]!["guid"]!.ToString(), login["links"]![0]!["target"]!.ToString());
        Assert.Equal("Password", login["children"]![0]!["name"]!.ToString());
    }

    [Fact]
    public void ImportOfAMissingPackageFails()
    {
        Export();
        // This reuses the import task file with its package path changed, so the job looks for
        // 'Model / Nowhere' and fails with 1.
        File.WriteAllText(run.PathOf("import.json"), File.ReadAllText(run.Task("import.json", "import")).Replace("Requirements", "Nowhere"));
        var (code, _, error) = Easync.Run(run.PathOf("import.json"));
        Assert.Equal(1, code);
        Assert.Contains("Can't find package 'Model / Nowhere'", error);
    }

    [Fact]
    public void ImportResultWritesTaggedValuesByGuid()
    {
        var guid = Export()["R2"]!["guid"]!.ToString();
        // Only the entry carrying Password's GUID leaves a row. The other entry adds nothing, and
        // the job still exits with 0.
        var data = """{"elements": {"GUID": {"taggedValues": {"verified": "yes"}}, "{00000000-0000-0000-0000-000000000000}": {"taggedValues": {"verified": "no"}}}}""".Replace("GUID", guid);

        var (code, _, error) = Easync.Run(run.Task("result.json", "import-result", data));
        Assert.True(code == 0, error);
        Assert.Equal(new[] { "Password|yes" }, Query("SELECT o.name, p.value FROM t_objectproperties p JOIN t_object o ON o.object_id = p.object_id WHERE p.property = 'verified'"));
    }

    [Fact]
    public void EASelectShowsTheObjectOfTheUrl()
    {
        var guid = Export()["R1"]!["guid"]!.ToString();
        Query("INSERT INTO t_diagram (package_id, name, ea_guid) VALUES (2, 'Overview', '{0A0A0A0A-0000-0000-0000-000000000001}')");
        var model = run.PathOf("model.qea");
        // Query returns the id as text, ready to splice into the URL.
        var id = Query($"SELECT object_id FROM t_object WHERE ea_guid = '{guid}'")[0];

        // The part after "#" is E, P or D followed by an id, or a bare GUID in braces. The output
        // is the one line that ShowInProjectView prints.
        Assert.Equal($"Element {id} {guid} \"Login\"", Easync.Run("ea-select", model + "#E" + id).output.Trim());
        Assert.StartsWith("Package 4 {", Easync.Run("ea-select", model + "#P4").output);
        Assert.Equal("Diagram 1 {0A0A0A0A-0000-0000-0000-000000000001} \"Overview\"", Easync.Run("ea-select", model + "#D1").output.Trim());
        Assert.Equal($"Element {id} {guid} \"Login\"", Easync.Run("ea-select", model + "#" + guid).output.Trim());
        Assert.Equal("Diagram 1", Easync.Run("ea-select", model + "#{0A0A0A0A-0000-0000-0000-000000000001}").output[..9]);
        var notFound = Easync.Run("ea-select", model + "#E99");
        // An unknown id is not an error: the exit code is 0, nothing goes to output, and "Not
        // found" goes to the error stream.
        Assert.Equal((0, "", "Not found"), (notFound.code, notFound.output, notFound.error.Trim()));

        // A URL with no "#" part exits with 1.
        var (code, _, error) = Easync.Run("ea-select", model);
        Assert.Equal(1, code);
        Assert.Contains("URL is wrong", error);
    }
}
