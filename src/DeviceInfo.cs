namespace CrazySound
{
    // One audio endpoint as Core.List reads it; Aliases.Apply fills Alias, OrigDesc and Display.
    class DeviceInfo
    {
        public string Id, Name, Desc, Adapter, Format = "", FormatShort = "", Alias, OrigDesc, Display;
        public int Flow, State;
        public bool IsDefault, IsComm, IsLoopback;
    }
}
