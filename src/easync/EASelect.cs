using EA;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace easync;

// select EA elements
public class EASelect
{
    private const int SW_RESTORE = 9;  // Activates and displays the window. If the window is minimized or maximized, the system restores it to its original size and position. An application should specify this flag when restoring a minimized window.

    [DllImport("user32")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32")]
    public static extern bool IsIconic(IntPtr handle);

    public EASelect()
    {
    }

    public void Select()
    {
        // absolute path of EAP file and object ID or GUID
        // Example: "C:/DOCS/path/architecture.eap#E1" (Element ID=1)
        // Example: "C:/DOCS/path/architecture.eap#{B28FAD0B-21DE-46cb-B878-64FC6F461300}"
        var standalone = ProgramOptions.Self.standalone;

        // cut off the file path and get the rest
        int i = standalone.IndexOf('#');
        // Needs at least two characters after '#': a type letter and an ID, or '{' and a GUID.
        if (i < 0 || i + 2 >= standalone.Length)
        {
            throw new ArgumentException("URL is wrong");
        }

        var eaPath = standalone.Substring(0, i);
        var idChar = standalone[i + 1];
        string guid = "";
        int id = 0;
        if (idChar == '{')
        {
            // The GUID keeps its opening brace, as in "{B28F...}".
            guid = standalone.Substring(i + 1);
        }
        else
        {
            // Throws FormatException for a non-numeric ID; "#E1" gives id = 1.
            id = int.Parse(standalone.Substring(i + 2));
        }

        // connect to EA repository
        EAUtils.Log("Connect to EA instance");
        int processId;
        // processId is later used to bring the EA window to the front.
        var repo = MyCOM.GetActiveEARepository(eaPath, out processId);
        if (repo == null)
        {
            // launch EA
            // https://sparxsystems.com/enterprise_architect_user_guide/17.1/automation/application.html
            EAUtils.Log("Launch new EA instance");
            // Records the EA processes running before the launch, so the new process can be told
            // apart afterwards.
            var p = Process.GetProcessesByName("EA");
            var procIds = new List<int>();
            foreach (var proc in p)
            {
                procIds.Add(proc.Id);
            }

            Type? eaType = Type.GetTypeFromCLSID(new Guid("{67F4E0FA-46A7-4255-B084-69A9433D08C3}")) ?? typeof(Repository);
            repo = (Repository?)Activator.CreateInstance(eaType!);
            p = Process.GetProcessesByName("EA");
            foreach (var proc in p)
            {
                // If several new EA processes appear, the last one found wins; if none does,
                // processId keeps its earlier value.
                if (procIds.IndexOf(proc.Id) < 0)
                {
                    processId = proc.Id;
                }
            }

            // open repository unless already opened
            EAUtils.Log("Open EA file");
            if (!repo!.OpenFile(eaPath))
            {
                throw new System.IO.IOException("Can't open " + eaPath);
            }
        }

        ProgramOptions.Self.SentrySetup(repo.LibraryVersion, repo.RepositoryType());

        // find the object
        object obj;
        if (idChar == 'E')
        {
            // Lookup exceptions become null through TryCatch, so a missing object goes to "Not
            // found" rather than throwing.
            obj = TryCatch<EA.Element>(() => repo.GetElementByID(id));
        }
        else if (idChar == 'P')
        {
            obj = TryCatch<EA.Package>(() => repo.GetPackageByID(id));
        }
        else if (idChar == 'D')
        {
            obj = TryCatch<EA.Diagram>(() => repo.GetDiagramByID(id));
        }
        else if (idChar == '{')
        {
            // try element/package first
            obj = TryCatch<EA.Element>(() => repo.GetElementByGuid(guid));
            if (obj == null)
            {
                // try diagram next
                obj = TryCatch<object>(() => repo.GetDiagramByGuid(guid));
            }
        }
        else
        {
            throw new ArgumentException("URL is wrong");
        }

        if (obj == null)
        {
            Console.Error.WriteLine("Not found");
            return;
        }
        EAUtils.Log("Found");

        // show object in the browser
        repo.ShowWindow(1);
        repo.ShowInProjectView(obj);
        ActivateEAWindow(processId);
    }

    private static T TryCatch<T>(Func<T> fun)
    {
        try
        {
            return fun.Invoke();
        }
        catch (Exception)
        {
            // For reference types default is null, which the callers test for.
            return default!;
        }
    }

    private static void ActivateEAWindow(int procId)
    {
        // Window activation is best effort; a vanished process or missing handle is ignored.
        try
        {
            Process proc = Process.GetProcessById(procId);
            IntPtr hWnd;
            hWnd = proc.MainWindowHandle;
            // A minimized window must be restored first; SetForegroundWindow alone does not
            // un-minimize it.
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }
            SetForegroundWindow(hWnd);
        }
        catch
        {

        }
    }
}
