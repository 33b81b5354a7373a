/*
 * Finds a running Enterprise Architect instance through COM and returns its repository.
 * GetActiveEARepository walks the running object table and keeps only entries whose display name
 * contains the EA application marker. It compares each instance's connection string with the
 * requested one through EAPathsEqual. It releases the table, enumerator, monikers, bind contexts
 * and non-matching objects before returning. GetActiveObject is a separate ProgID lookup through
 * the OLE automation API.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;

//  avoids GetActiveObject
//  https://stackoverflow.com/questions/2422263/find-running-processes-of-other-com-apartments

namespace easync
{

public class MyCOM
{
    const string EAProgId = "EA.App";

    [DllImport("ole32")]
    static extern int CLSIDFromProgIDEx(
        [MarshalAs(UnmanagedType.LPWStr)] string lpszProgID,
        out Guid lpclsid);

    [DllImport("oleaut32")]
    static extern int GetActiveObject(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            IntPtr pvReserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    [DllImport("ole32")]
    public static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

    [DllImport("ole32")]
    public static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

    /// <summary>
    /// Resolves the ProgID to a CLSID, then asks OLE for the registered active instance of that
    /// class; a negative HRESULT from either step is turned into the matching .NET exception.
    /// </summary>
    public static object GetActiveObject(string progId)
    {
        if (progId == null) throw new ArgumentNullException("progId");
        int hr;

        // Get the Class-ID from the progId:
        Guid clsid;
        if ((hr = CLSIDFromProgIDEx(progId, out clsid)) < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
            return null;
        }

        object activeObject;
        if ((hr = GetActiveObject(clsid, IntPtr.Zero, out activeObject)) < 0)
        {
            Marshal.ThrowExceptionForHR(hr);
            return null;
        }

        return activeObject;
    }

    /// <summary>
    /// Returns null when not on Windows, when the ROT can't be obtained or when no instance
    /// matches; procId stays 0 unless a chosen entry's display name yields a number.
    /// </summary>
    public static EA.Repository GetActiveEARepository (string connectionString, out int procId)
    {
        IntPtr nFetched = IntPtr.Zero;
        IRunningObjectTable runningObjectTable = null;
        IEnumMoniker monikerEnumerator = null;
        IMoniker[] monikers = new IMoniker[1];
        EA.Repository ret = null;
        procId = 0;
        if (!OperatingSystem.IsWindows()) return null;

        try
        {
            // retvalue 0 = S_OK, success
            if (0 != GetRunningObjectTable(0, out runningObjectTable))
            {
                return null;
            }

            runningObjectTable.EnumRunning(out monikerEnumerator);
            monikerEnumerator.Reset();

            // Next returns 0 (S_OK) only while it fetched the single requested moniker; a zero
            // fetched-count pointer is allowed when asking for one element.
            while (0 == monikerEnumerator.Next(1, monikers, nFetched))
            {
                IBindCtx ctx;
                if (0 == CreateBindCtx(0, out ctx))
                {
                    string runningObjectName;
                    monikers[0].GetDisplayName(ctx, null, out runningObjectName);
                    // Entries without the EA marker are never bound with GetObject.
                    if (runningObjectName.IndexOf("Sparx.EA.App") >= 0)
                    {
                        object runningObjectVal;
                        runningObjectTable.GetObject(monikers[0], out runningObjectVal);
                        if(runningObjectVal != null)
                        {
                            EA.App eaApp = runningObjectVal as EA.App;
                            if (eaApp !=null && EAPathsEqual(eaApp.Repository.ConnectionString, connectionString))
                            {
                                // A visible instance replaces an earlier match, while a hidden one
                                // is taken only when nothing matched yet; e.g. hidden A then
                                // visible B yields B.
                                if(eaApp.Visible || ret == null)
                                {
                                    ret = eaApp.Repository;
                                    try
                                    {
                                        // The process id is the text after the first colon, e.g.
                                        // "!Sparx.EA.App:4321" gives 4321; if parsing fails the
                                        // earlier procId value is kept.
                                        string pids = runningObjectName.Substring(runningObjectName.IndexOf(":") + 1);
                                        procId = Int32.Parse(pids);
                                    }
                                    catch{}
                                }
                            }
                            else
                            {
                                Marshal.ReleaseComObject(runningObjectVal);
                            }
                        }

                    }
                    Marshal.ReleaseComObject(ctx);
                }
                Marshal.ReleaseComObject(monikers[0]);
            }
        }
        finally
        {
            // Releases the table and enumerator even when an enumeration call throws; each moniker,
            // bind context and non-matching object is released in the loop.
            if (runningObjectTable != null)
            {
                Marshal.ReleaseComObject(runningObjectTable);
            }

            if (monikerEnumerator != null)
            {
                Marshal.ReleaseComObject(monikerEnumerator);
            }
        }

        return ret;
    }

    public static EA.Repository GetActiveEARepository (string connectionString)
    {
        int procId;
        return GetActiveEARepository(connectionString, out procId);
   }

    // careful with Path.GetFullPath().. does not work with sql
    // path2 = connection string
    public static bool EAPathsEqual(string path1, string path2)
    {
        // Compares case-insensitively after turning each doubled backslash, then each single
        // backslash, into "/", so C:\Models\A.eapx matches c:/models/a.eapx; no full-path
        // resolution is done, and a null path1 throws NullReferenceException.
        string str1 = path1.ToLower().Replace("\\\\", "/").Replace("\\", "/");
        string str2 = path2.ToLower();
        str2 = str2.Replace("\\\\", "/");
        str2 = str2.Replace("\\", "/");
        return str1 == str2;
    }
}

} // namespace
