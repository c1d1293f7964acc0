using GalviVia;
using System.Runtime.InteropServices;

namespace CSClient
{
    /// <summary>
    /// The service's COM class; creating it activates the GalviVia object of the running service.
    /// </summary>
    [ComImport]
    [Guid(Constant.ClassId)]
    public class DAX2API
    {
    }
}
