// Stands in for EA's automation interface (EA.Package): a row of t_package. A package other than
// a root model has an element of type "Package" with the same ea_guid in its parent package;
// Update() keeps the two in step.
namespace EA
{
    public class Package
    {
        readonly Repository repo;

        internal Package(Repository repo, string name, int parentID)
        {
            this.repo = repo;
            Name = name;
            ParentID = parentID;
            PackageGUID = Repository.NewGuid();
            Created = Modified = DateTime.Now;
        }

        internal Package(Repository repo, Dictionary<string, object> row)
        {
            this.repo = repo;
            PackageID = Repository.Number(row, "package_id");
            Name = Repository.Text(row, "name");
            ParentID = Repository.Number(row, "parent_id");
            PackageGUID = Repository.Text(row, "ea_guid");
            Notes = Repository.Text(row, "notes");
            Created = Repository.Date(row, "createddate");
            Modified = Repository.Date(row, "modifieddate");
        }

        public int PackageID { get; private set; }
        public string PackageGUID { get; private set; }
        public string Name { get; set; }
        public string Notes { get; set; } = "";
        public int ParentID { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        public Collection Packages
        {
            get
            {
                return new Collection(() => repo.LoadPackages("parent_id = @p0", PackageID),
                    (name, type) => new Package(repo, name, PackageID), repo.DeletePackage);
            }
        }

        // The package's own elements; sub-packages are in Packages.
        public Collection Elements
        {
            get
            {
                return new Collection(() => repo.LoadElements("package_id = @p0 AND parentid = 0 AND object_type <> 'Package'", PackageID),
                    (name, type) => new Element(repo, name, type, PackageID, 0));
            }
        }

        public Collection Diagrams
        {
            get { return new Collection(() => repo.LoadDiagrams("package_id = @p0 AND parentid = 0", PackageID)); }
        }

        // Null for a root model, which has no element.
        public Element? Element
        {
            get { return repo.GetElementByGuid(PackageGUID); }
        }

        /// <summary>
        /// This always returns true. A failing statement surfaces as an exception from
        /// Microsoft.Data.Sqlite, whereas EA's Update returns false and leaves the reason in
        /// GetLastError.
        /// </summary>
        public bool Update()
        {
            if (PackageID == 0)
            {
                PackageID = repo.Insert("INSERT INTO t_package (name, parent_id, ea_guid, notes, createddate, modifieddate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                    Name, ParentID, PackageGUID, Notes, Repository.Date(Created), Repository.Date(Modified));
                if (ParentID != 0)
                {
                    repo.Run("INSERT INTO t_object (object_type, name, note, package_id, ea_guid, pdata1, createddate, modifieddate) VALUES ('Package', @p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                        Name, Notes, ParentID, PackageGUID, PackageID.ToString(), Repository.Date(Created), Repository.Date(Modified));
                }
                return true;
            }
            repo.Run("UPDATE t_package SET name = @p0, parent_id = @p1, notes = @p2, createddate = @p3, modifieddate = @p4 WHERE package_id = @p5",
                Name, ParentID, Notes, Repository.Date(Created), Repository.Date(Modified), PackageID);
            repo.Run("UPDATE t_object SET name = @p0, package_id = @p1, note = @p2 WHERE ea_guid = @p3", Name, ParentID, Notes, PackageGUID);
            return true;
        }
    }
}
