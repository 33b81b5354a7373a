// Stands in for EA's automation interface (EA.PropertyType): a tagged value type, a row of
// t_propertytypes.
namespace EA
{
    public class PropertyType
    {
        readonly Repository repo;

        internal PropertyType(Repository repo, string tag, string detail)
        {
            this.repo = repo;
            Tag = tag;
            Detail = detail;
        }

        public string Tag { get; }
        public string Detail { get; set; }

        public bool Update()
        {
            var found = repo.Rows("SELECT property FROM t_propertytypes WHERE property = @p0", Tag).Count > 0;
            repo.Run(found ? "UPDATE t_propertytypes SET notes = @p1 WHERE property = @p0" : "INSERT INTO t_propertytypes (property, notes) VALUES (@p0, @p1)", Tag, Detail);
            return true;
        }
    }
}
