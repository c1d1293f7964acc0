/*
 * Declares a COM callback interface whose single method receives two float arrays, gains and
 * excitations, for visualization updates.
 */
using System.Runtime.InteropServices;

namespace GalviVia
{
    [ComVisible(true)]
    [Guid("156AB8DE-D8FD-406E-910B-7ABC935F2E28")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGalviViaVisualizationEvent
    {
        void OnVisualizationChanged(float[] gains, float[] excitations);
    }
}
