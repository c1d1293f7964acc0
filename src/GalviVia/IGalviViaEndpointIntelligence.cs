using System.Runtime.InteropServices;

namespace GalviVia
{
    /// <summary>
    /// The method order defines the vtable and must stay as it is, including both SelectPeripheral
    /// overloads.
    /// </summary>
    [ComVisible(true)]
    [Guid("81042F98-ED3F-4210-832E-28BB56A98EEB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGalviViaEndpointIntelligence
    {
        // Endpoint
        // Number of endpoints
        int EndpointCount { get; }

        // Query for endpoint data
        void GetEndpointData(int nIndex, out string friendlyName, out uint formFactor, out bool offloaded, out bool defaultDevice);

        // Return the index of endpoint currently supported by server
        int SelectedEndpoint
        {
            get;
            set;
        }

        // Number of peripherals
        int PeripheralCount { get; }

        // Query for peripheral data
        void GetPeripheralData(int index, out string brand, out string model, out byte[] deviceBitmap);

        // Select peripheral for an endpoint
        void SelectPeripheral(int endpointIndex, int periferalIndex);

        // Return the peripheral selected for an endpoint
        int GetSelectedPeripheral(int endpointIndex);

        // Select peripheral
        void SelectPeripheral(int peripheralIndex);
    }
}
