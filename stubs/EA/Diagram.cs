// Stands in for EA's automation interface (EA.Diagram): a row of t_diagram.
namespace EA
{
    public class Diagram
    {
        internal Diagram(Dictionary<string, object> row)
        {
            DiagramID = Repository.Number(row, "diagram_id");
            ParentID = Repository.Number(row, "parentid");
            Type = Repository.Text(row, "diagram_type");
            Name = Repository.Text(row, "name");
            Author = Repository.Text(row, "author");
            Stereotype = Repository.Text(row, "stereotype");
            Notes = Repository.Text(row, "notes");
            DiagramGUID = Repository.Text(row, "ea_guid");
            CreatedDate = Repository.Date(row, "createddate");
            ModifiedDate = Repository.Date(row, "modifieddate");
        }

        public int DiagramID { get; }
        public int ParentID { get; }
        public string Type { get; }
        /// <summary>
        /// Name, Author, Stereotype and Notes can only be read in this stub, unlike EA's Diagram,
        /// where they can be set and then stored with Update().
        /// </summary>
        public string Name { get; }
        public string Author { get; }
        public string Stereotype { get; }
        public string Notes { get; }
        public string DiagramGUID { get; }
        public DateTime CreatedDate { get; }
        public DateTime ModifiedDate { get; }
    }
}
