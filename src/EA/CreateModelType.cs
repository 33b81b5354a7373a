// enum unavailable in EA14.2
namespace EA {
    /// <summary>
    /// Declares the EA type library enum locally so it can be used with EA 14.2, whose interop
    /// lacks it; the attributes tie it to the COM type identity.
    /// </summary>
    [System.Runtime.InteropServices.Guid("1BA83CC3-2F30-48D4-9299-CA440CA707F5")]
    [System.Runtime.InteropServices.TypeIdentifier("64fb2bf4-9efa-11d2-8307-c45586000000", "EA.CreateModelType")]
    public enum CreateModelType
    {
cmEAPFromBase = 0,
cmEAPFromSQLRepository = 1
    }
}
