// Stands in for EA's automation interface (EA.Element): a row of t_object, whose columns are the
// properties that the program reads and sets by name.
namespace EA
{
    public class Element
    {
        readonly Repository repo;

        internal Element(Repository repo, string name, string type, int packageID, int parentID)
        {
            this.repo = repo;
            Name = name;
            Type = type;
            PackageID = packageID;
            ParentID = parentID;
            ElementGUID = Repository.NewGuid();
            Created = Modified = DateTime.Now;
        }

        internal Element(Repository repo, Dictionary<string, object> row)
        {
            this.repo = repo;
            ElementID = Repository.Number(row, "object_id");
            Type = Repository.Text(row, "object_type");
            Name = Repository.Text(row, "name");
            Alias = Repository.Text(row, "alias");
            Notes = Repository.Text(row, "note");
            Stereotype = Repository.Text(row, "stereotype");
            Author = Repository.Text(row, "author");
            Status = Repository.Text(row, "status");
            Version = Repository.Text(row, "version");
            Phase = Repository.Text(row, "phase");
            PackageID = Repository.Number(row, "package_id");
            ParentID = Repository.Number(row, "parentid");
            TreePos = Repository.Number(row, "tpos");
            ElementGUID = Repository.Text(row, "ea_guid");
            Created = Repository.Date(row, "createddate");
            Modified = Repository.Date(row, "modifieddate");
        }

        public int ElementID { get; private set; }
        public string ElementGUID { get; private set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Stereotype { get; set; } = "";
        public string Author { get; set; } = "";
        public string Status { get; set; } = "";
        public string Version { get; set; } = "";
        public string Phase { get; set; } = "";
        public int PackageID { get; set; }
        public int ParentID { get; set; }
        public int TreePos { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        // The names of the packages that hold the element, from the root model down, and its own.
        public string FQName
        {
            get
            {
                var name = Name;
                for (var pkg = repo.LoadPackages("package_id = @p0", PackageID).FirstOrDefault() as Package; pkg != null;
                    pkg = repo.LoadPackages("package_id = @p0", pkg.ParentID).FirstOrDefault() as Package)
                {
                    name = pkg.Name + "." + name;
                }
                return name;
            }
        }

        public Collection Elements
        {
            get { return new Collection(() => repo.LoadElements("parentid = @p0", ElementID), (name, type) => new Element(repo, name, type, PackageID, ElementID)); }
        }

        /// <summary>
        /// Stores the element. An element whose PackageID was changed while its ParentID was not
        /// leaves its parent element for the top of that package; otherwise both are stored as they
        /// are given. Child elements are not carried along: each element is moved by itself. The
        /// package that a "Package" element stands for takes its name, notes and place.
        /// </summary>
        public bool Update()
        {
            if (ElementID != 0)
            {
                // Compared with the stored row, a new package alone takes the element out of its parent.
                var stored = repo.GetElementByID(ElementID);
                if (PackageID != stored.PackageID && ParentID == stored.ParentID)
                {
                    ParentID = 0;
                }
            }
            if (ParentID != 0)
            {
                // A "Package" element stands for its package: an element put under it lies in
                // that package.
                var parent = repo.GetElementByID(ParentID);
                var parentPkg = repo.GetPackageByGuid(parent.ElementGUID);
                if (parentPkg != null)
                {
                    PackageID = parentPkg.PackageID;
                    ParentID = 0;
                }
            }
            var values = new object[] { Type, Name, Alias, Notes, Stereotype, Author, Status, Version, Phase, PackageID, ParentID, TreePos, Repository.Date(Created), Repository.Date(Modified), ElementGUID };
            if (ElementID == 0)
            {
                ElementID = repo.Insert("INSERT INTO t_object (object_type, name, alias, note, stereotype, author, status, version, phase, package_id, parentid, tpos, createddate, modifieddate, ea_guid) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)", values);
                return true;
            }
            repo.Run("UPDATE t_object SET object_type = @p0, name = @p1, alias = @p2, note = @p3, stereotype = @p4, author = @p5, status = @p6, version = @p7, phase = @p8, " +
                "package_id = @p9, parentid = @p10, tpos = @p11, createddate = @p12, modifieddate = @p13 WHERE ea_guid = @p14", values);
            repo.Run("UPDATE t_package SET name = @p0, notes = @p1, parent_id = @p2 WHERE ea_guid = @p3", Name, Notes, PackageID, ElementGUID);
            return true;
        }
    }
}
