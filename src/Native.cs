using System.Runtime.InteropServices;

namespace ScDoctor;

/// <summary>Мониторы через user32 (EnumDisplayDevices + EnumDisplaySettings); вне Windows — пустой список.</summary>
internal static class Native
{
    const int ENUM_CURRENT_SETTINGS = -1;
    const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1;
    const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;

    public static List<DisplayInfo> GetDisplays()
    {
        var list = new List<DisplayInfo>();
        // Off Windows, no user32 call is made and the list stays empty.
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            var dev = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // cb must equal the struct size before every call, so it is reset each iteration on
            // the reused struct. The loop ends when the call returns false.
            for (uint i = 0; EnumDisplayDevices(null, i, ref dev, 0); i++, dev.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
            {
                if ((dev.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
                // dmSize must be set, or EnumDisplaySettings rejects the buffer.
                var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                if (!EnumDisplaySettings(dev.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) continue;
                // Имя монитора — у первого устройства, подключённого к этому выходу адаптера.
                var monitor = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                // Querying with the adapter's DeviceName and index 0 gives the first attached
                // monitor. If there is none, the adapter name is used instead.
                var name = EnumDisplayDevices(dev.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : dev.DeviceName;
                list.Add(new DisplayInfo(name, mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency,
                    (dev.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0));
            }
        }
        catch (Exception e) { Log.Warn("мониторы", "список мониторов не прочитан: " + e.Message); }
        Log.Info("мониторы", string.Join(", ", list.Select(d => $"{d.Width}×{d.Height} @ {d.RefreshHz} Гц")));
        return list;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        /// <summary>
        /// ByValTStr sizes must match the fixed Win32 character arrays, so that Marshal.SizeOf
        /// gives the size the API expects in cb.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        /// <summary>
        /// Field order follows the display variant of the Win32 DEVMODEW union. Reordering any
        /// field shifts every value after it.
        /// </summary>
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
