// Stands in for EA's automation interface (EA.Collection): the rows that its owner reads when it
// is asked for, in a stable order. GetAt, GetByName and AddNew return dynamic, as EA's embedded
// interop types do.
using System.Collections;

namespace EA
{
    public class Collection : IEnumerable
    {
        readonly Func<List<object>> load;
        readonly Func<string, string, object>? addNew;
        readonly Action<object>? delete;
        List<object> items;

        internal Collection(Func<List<object>> load, Func<string, string, object>? addNew = null, Action<object>? delete = null)
        {
            this.load = load;
            this.addNew = addNew;
            this.delete = delete;
            items = load();
        }

        public short Count
        {
            get { return (short)items.Count; }
        }

        public dynamic GetAt(short index)
        {
            return items[index];
        }

        // Null when nothing has that name.
        public dynamic? GetByName(string name)
        {
            return items.FirstOrDefault(item => ((dynamic)item).Name == name);
        }

        // The new object is stored by its own Update().
        public dynamic AddNew(string name, string type)
        {
            return addNew!(name, type);
        }

        public void Delete(short index)
        {
            delete!(items[index]);
            items.RemoveAt(index);
        }

        public void Refresh()
        {
            items = load();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
