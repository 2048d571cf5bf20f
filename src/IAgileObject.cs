using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>COM marker interface: an object that implements it may be called from any apartment without marshalling.</summary>
[ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAgileObject { }
