/*
 * Stand-in for the Windows Firewall's COM type library: only the types and members that
 * MARSListener.OpenFirewall uses. The interface IDs are this stand-in's own; the objects behind
 * them are served by ole32.c, built into libole32.so.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.CustomMarshalers;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    /// <summary>
    /// The firewall manager, the entry point to the firewall's settings.
    /// </summary>
    [ComImport, Guid("0113C170-0AC6-47DF-9136-2F2CF585DE2B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    [ComImport, Guid("70B39855-6B5A-44DE-AD29-32C7A47080C3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    [ComImport, Guid("DC89F9D1-BC7F-4C8E-8A19-ADCA83613905"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFwProfile
    {
        INetFwOpenPorts GloballyOpenPorts { get; }
    }

    /// <summary>
    /// The ports that the firewall keeps open for every program.
    /// </summary>
    [ComImport, Guid("F9A78D3F-B0BC-45CB-82BB-BB12B06E9BA6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFwOpenPorts : IEnumerable
    {
        void Add(INetFwOpenPort port);

        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(EnumeratorToEnumVariantMarshaler))]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("1B321EFA-A3F7-4FC3-A73F-A7E9E293E6F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INetFwOpenPort
    {
        string Name { get; set; }

        int Port { get; set; }

        NET_FW_IP_PROTOCOL_ Protocol { get; set; }
    }
}
