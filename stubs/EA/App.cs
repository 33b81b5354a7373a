// Stands in for EA's automation interface (EA.App): the running EA application, which the
// running object table would hand out on Windows.
namespace EA
{
    public class App
    {
        public Repository Repository { get; } = new Repository();
        public bool Visible { get; set; }
    }
}
