// Stands in for EA's automation interface (EA.Repository). EA is a Windows host program that
// can't run here: this stand-in keeps a model in an SQLite file with EA's table and column names,
// so that the SQL that the program sends and the object calls read and write the same rows.
using System.Globalization;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace EA
{
    public class Repository
    {
        const string Schema =
            "CREATE TABLE t_package (package_id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, parent_id INTEGER DEFAULT 0, ea_guid TEXT, notes TEXT, tpos INTEGER DEFAULT 0, createddate TEXT, modifieddate TEXT);" +
            "CREATE TABLE t_object (object_id INTEGER PRIMARY KEY AUTOINCREMENT, object_type TEXT, name TEXT, alias TEXT, note TEXT, stereotype TEXT, author TEXT, status TEXT, version TEXT, phase TEXT, " +
            "package_id INTEGER DEFAULT 0, parentid INTEGER DEFAULT 0, tpos INTEGER DEFAULT 0, ea_guid TEXT, pdata1 TEXT, createddate TEXT, modifieddate TEXT);" +
            "CREATE TABLE t_objectproperties (propertyid INTEGER PRIMARY KEY AUTOINCREMENT, object_id INTEGER, property TEXT, value TEXT, notes TEXT);" +
            "CREATE TABLE t_connector (connector_id INTEGER PRIMARY KEY AUTOINCREMENT, ea_guid TEXT, direction TEXT, connector_type TEXT, stereotype TEXT, start_object_id INTEGER, end_object_id INTEGER, " +
            "sourceAccess TEXT, sourceContainment TEXT, sourceIsNavigable INTEGER, sourceChangeable TEXT, sourceTS TEXT, sourceStyle TEXT, " +
            "destAccess TEXT, destContainment TEXT, destIsNavigable INTEGER, destChangeable TEXT, destTS TEXT, destStyle TEXT, virtualInheritance INTEGER, lineColor INTEGER, routeStyle INTEGER);" +
            "CREATE TABLE t_diagram (diagram_id INTEGER PRIMARY KEY AUTOINCREMENT, package_id INTEGER, parentid INTEGER DEFAULT 0, diagram_type TEXT, name TEXT, author TEXT, stereotype TEXT, notes TEXT, " +
            "tpos INTEGER DEFAULT 0, ea_guid TEXT, createddate TEXT, modifieddate TEXT);" +
            "CREATE TABLE t_stereotypes (stereotype TEXT, appliesTo TEXT, MFEnabled INTEGER, style TEXT, ea_guid TEXT);" +
            "CREATE TABLE t_propertytypes (property TEXT, notes TEXT);" +
            "CREATE TABLE t_project (guid TEXT);";

        SqliteConnection? connection;

        public string ConnectionString { get; private set; } = "";

        // The stand-in's own version number.
        public int LibraryVersion { get; } = 1;

        public string RepositoryType()
        {
            return "SQLITE";
        }

        /// <summary>
        /// Writes a new, empty model file; an existing file at that path is replaced.
        /// </summary>
        public bool CreateModel(CreateModelType type, string filePath, int parentWnd)
        {
            File.Delete(filePath);
            using (var created = new SqliteConnection(Connect(filePath, SqliteOpenMode.ReadWriteCreate)))
            {
                created.Open();
                Run(created, Schema);
                Run(created, "INSERT INTO t_project (guid) VALUES (@p0)", NewGuid());
            }
            return true;
        }

        public bool OpenFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            connection?.Dispose();
            connection = new SqliteConnection(Connect(filePath, SqliteOpenMode.ReadWrite));
            connection.Open();
            ConnectionString = filePath;
            return true;
        }

        public string ProjectGUID
        {
            get { return Text(Rows("SELECT guid FROM t_project")[0], "guid"); }
        }

        public Collection Models
        {
            get { return new Collection(() => LoadPackages("parent_id = 0"), (name, type) => new Package(this, name, 0), DeletePackage); }
        }

        public Collection PropertyTypes
        {
            get
            {
                return new Collection(() => Rows("SELECT * FROM t_propertytypes ORDER BY rowid").Select(row => (object)new PropertyType(this, Text(row, "property"), Text(row, "notes"))).ToList(),
                    (name, type) => new PropertyType(this, name, ""));
            }
        }

        /// <summary>
        /// The items are stereotype names as plain strings, whereas EA's Repository.Stereotypes
        /// holds Stereotype objects.
        /// </summary>
        public Collection Stereotypes
        {
            get { return new Collection(() => Rows("SELECT stereotype FROM t_stereotypes ORDER BY rowid").Select(row => (object)Text(row, "stereotype")).ToList()); }
        }

        public Package GetPackageByID(int packageID)
        {
            return LoadPackages("package_id = @p0", packageID).FirstOrDefault() as Package ?? throw new ArgumentException("Can't find matching ID");
        }

        public Package? GetPackageByGuid(string guid)
        {
            return LoadPackages("ea_guid = @p0", guid).FirstOrDefault() as Package;
        }

        public Element GetElementByID(int elementID)
        {
            return LoadElements("object_id = @p0", elementID).FirstOrDefault() as Element ?? throw new ArgumentException("Can't find matching ID");
        }

        public Element? GetElementByGuid(string guid)
        {
            return LoadElements("ea_guid = @p0", guid).FirstOrDefault() as Element;
        }

        public Diagram GetDiagramByID(int diagramID)
        {
            return LoadDiagrams("diagram_id = @p0", diagramID).FirstOrDefault() as Diagram ?? throw new ArgumentException("Can't find matching ID");
        }

        public Diagram? GetDiagramByGuid(string guid)
        {
            return LoadDiagrams("ea_guid = @p0", guid).FirstOrDefault() as Diagram;
        }

        /// <summary>
        /// The elements whose object_id the query's first column returns, in the query's order.
        /// </summary>
        public Collection GetElementSet(string idList, int options)
        {
            // options is ignored and idList always runs as an SQL query. EA reads idList as a
            // comma-separated list of element IDs unless options is 2.
            var ids = Rows(idList).Select(row => row.Values.First()).ToList();
            return new Collection(() => ids.SelectMany(id => LoadElements("object_id = @p0", id)).ToList());
        }

        /// <summary>
        /// Answers as EA does: /EADATA/Dataset_0/Data/Row with one child element per column, named
        /// as the query names it, empty for NULL.
        /// </summary>
        public string SQLQuery(string sql)
        {
            var doc = new XmlDocument();
            var data = doc.AppendChild(doc.CreateElement("EADATA"))!.AppendChild(doc.CreateElement("Dataset_0"))!.AppendChild(doc.CreateElement("Data"))!;
            foreach (var row in Rows(sql))
            {
                var rowNode = data.AppendChild(doc.CreateElement("Row"))!;
                foreach (var column in row.Keys)
                {
                    rowNode.AppendChild(doc.CreateElement(column))!.InnerText = Text(row, column);
                }
            }
            return doc.OuterXml;
        }

        public bool Execute(string sql)
        {
            Run(connection!, sql);
            return true;
        }

        public string GetFormattedName(string guid, int maxLen, string format, int flags)
        {
            return GetElementByGuid(guid)?.Name ?? "";
        }

        // Notes are kept as they are given: both formats pass through unchanged.
        public string GetFieldFromFormat(string format, string text)
        {
            return text;
        }

        public string GetFormatFromField(string format, string text)
        {
            return text;
        }

        public Project GetProjectInterface()
        {
            return new Project(this);
        }

        // The stand-in has no window: no tab is open, and showing or refreshing a view does
        // nothing.
        public int IsTabOpen(string tabName)
        {
            return 0;
        }

        public void CloseDiagram(int diagramID)
        {
        }

        public void ShowWindow(int show)
        {
        }

        public void RefreshModelView(int packageID)
        {
        }

        public void ReloadPackage(int packageID)
        {
        }

        /// <summary>
        /// Writes one line naming what EA would show in its project browser.
        /// </summary>
        public void ShowInProjectView(object item)
        {
            switch (item)
            {
                case Element elem:
                    Console.WriteLine("Element {0} {1} \"{2}\"", elem.ElementID, elem.ElementGUID, elem.Name);
                    break;
                case Package pkg:
                    Console.WriteLine("Package {0} {1} \"{2}\"", pkg.PackageID, pkg.PackageGUID, pkg.Name);
                    break;
                case Diagram diag:
                    Console.WriteLine("Diagram {0} {1} \"{2}\"", diag.DiagramID, diag.DiagramGUID, diag.Name);
                    break;
            }
        }

        internal List<object> LoadPackages(string where, params object[] args)
        {
            return Rows($"SELECT * FROM t_package WHERE {where} ORDER BY tpos, package_id", args).Select(row => (object)new Package(this, row)).ToList();
        }

        internal List<object> LoadElements(string where, params object[] args)
        {
            return Rows($"SELECT * FROM t_object WHERE {where} ORDER BY tpos, object_id", args).Select(row => (object)new Element(this, row)).ToList();
        }

        internal List<object> LoadDiagrams(string where, params object[] args)
        {
            return Rows($"SELECT * FROM t_diagram WHERE {where} ORDER BY tpos, diagram_id", args).Select(row => (object)new Diagram(row)).ToList();
        }

        /// <summary>
        /// Removes a package with its sub-packages, elements, diagrams and its own element in the
        /// parent package, and the tagged values and connectors of each removed element.
        /// </summary>
        internal void DeletePackage(object item)
        {
            var pkg = (Package)item;
            foreach (Package child in LoadPackages("parent_id = @p0", pkg.PackageID))
            {
                DeletePackage(child);
            }
            DeleteObjects("package_id = @p0", pkg.PackageID);
            DeleteObjects("ea_guid = @p0", pkg.PackageGUID);
            Run(connection!, "DELETE FROM t_diagram WHERE package_id = @p0", pkg.PackageID);
            Run(connection!, "DELETE FROM t_package WHERE package_id = @p0", pkg.PackageID);
        }

        void DeleteObjects(string where, object arg)
        {
            var ids = $"SELECT object_id FROM t_object WHERE {where}";
            Run(connection!, $"DELETE FROM t_objectproperties WHERE object_id IN ({ids})", arg);
            Run(connection!, $"DELETE FROM t_connector WHERE start_object_id IN ({ids}) OR end_object_id IN ({ids})", arg);
            Run(connection!, $"DELETE FROM t_object WHERE {where}", arg);
        }

        internal List<Dictionary<string, object>> Rows(string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var command = Command(connection!, sql, args))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        internal void Run(string sql, params object[] args)
        {
            Run(connection!, sql, args);
        }

        // Runs an INSERT and returns the new row's id.
        internal int Insert(string sql, params object[] args)
        {
            Run(connection!, sql, args);
            return Convert.ToInt32(Rows("SELECT last_insert_rowid() AS id")[0]["id"]);
        }

        static void Run(SqliteConnection db, string sql, params object[] args)
        {
            using (var command = Command(db, sql, args))
            {
                command.ExecuteNonQuery();
            }
        }

        // Values are passed as parameters @p0, @p1, ... in the order given.
        static SqliteCommand Command(SqliteConnection db, string sql, object[] args)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        static string Connect(string filePath, SqliteOpenMode mode)
        {
            return new SqliteConnectionStringBuilder { DataSource = filePath, Mode = mode, Pooling = false }.ToString();
        }

        // GUIDs are written as EA writes them: upper case, in braces.
        internal static string NewGuid()
        {
            return Guid.NewGuid().ToString("B").ToUpper();
        }

        // Text columns that hold NULL read as "", as EA gives them.
        internal static string Text(Dictionary<string, object> row, string column)
        {
            return Convert.ToString(row[column], CultureInfo.InvariantCulture) ?? "";
        }

        internal static int Number(Dictionary<string, object> row, string column)
        {
            return int.TryParse(Text(row, column), out int value) ? value : 0;
        }

        internal static DateTime Date(Dictionary<string, object> row, string column)
        {
            return DateTime.TryParse(Text(row, column), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value : DateTime.MinValue;
        }

        internal static string Date(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
