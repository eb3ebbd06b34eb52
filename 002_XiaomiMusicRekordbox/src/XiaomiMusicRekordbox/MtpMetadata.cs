/*
 * Lists connected portable devices whose identifiers contain "usb" (case-insensitive) and prints a
 * JSON array to standard output, giving each one's id, brand and model. Main asks the device
 * manager COM object for identifier strings and passes each one to ReadDevice. ReadDevice opens
 * the device with a client value set, requests two properties of the "DEVICE" object, and reads
 * them as strings through Read. Devices that throw, or that lack either value, are skipped. If
 * enumeration itself fails, the exit code is set to 1, but whatever was gathered is still printed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

/// <summary>
/// Sequential layout places a GUID followed by a 32-bit id, so the struct can be passed by
/// reference as a native property key.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct PropertyKey {
    public Guid format;
    public uint id;
    public PropertyKey(string guid, uint pid) { format = new Guid(guid); id = pid; }
}

[ComImport, Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface Values {
    /// <summary>
    /// The placeholder methods hold vtable slots so that later methods map to the right native
    /// entries. Removing or reordering a method in any of these interfaces would call a different
    /// native method. PreserveSig returns the raw HRESULT, which callers pass to Check.
    /// </summary>
    [PreserveSig] int UnusedGetCount();
    [PreserveSig] int UnusedGetAt();
    [PreserveSig] int UnusedSetValue();
    [PreserveSig] int UnusedGetValue();
    [PreserveSig] int SetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    /// <summary>
    /// The callee allocates the returned string; Read frees it with FreeCoTaskMem.
    /// </summary>
    [PreserveSig] int GetStringValue(ref PropertyKey key, out IntPtr value);
    [PreserveSig] int SetUnsignedIntegerValue(ref PropertyKey key, uint value);
}
[ComImport, Guid("dada2357-e0ad-492e-98db-dd61c53ba353"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface Keys {
    [PreserveSig] int UnusedGetCount();
    [PreserveSig] int UnusedGetAt();
    [PreserveSig] int Add(ref PropertyKey key);
}
[ComImport, Guid("7f6d695c-03df-4439-a809-59266beee3a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface Properties {
    [PreserveSig] int UnusedGetSupportedProperties();
    [PreserveSig] int UnusedGetPropertyAttributes();
    [PreserveSig] int GetValues([MarshalAs(UnmanagedType.LPWStr)] string id, Keys keys, out Values values);
}
[ComImport, Guid("6a96ed84-7c73-4480-9938-bf5af477d426"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface Content { [PreserveSig] int UnusedEnumObjects(); [PreserveSig] int Properties(out Properties properties); }
[ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface Device {
    [PreserveSig] int Open([MarshalAs(UnmanagedType.LPWStr)] string id, Values client);
    [PreserveSig] int UnusedSendCommand();
    [PreserveSig] int Content(out Content content);
    [PreserveSig] int UnusedCapabilities();
    [PreserveSig] int UnusedCancel();
    [PreserveSig] int Close();
}
[ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface DeviceManager { [PreserveSig] int GetDevices(IntPtr ids, ref uint count); }

public class WpdMetadata {
    static object Create(string clsid) { return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(clsid))); }
    /// <summary>
    /// Throws for failure HRESULTs; success codes pass through silently.
    /// </summary>
    static void Check(int hr) { Marshal.ThrowExceptionForHR(hr); }
    static void Release(object obj) { if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj); }
    static string Read(Values values, PropertyKey key) {
        IntPtr ptr = IntPtr.Zero;
        // A null result pointer yields an empty string rather than null. The finally block frees
        // the buffer even when Check throws.
        try { Check(values.GetStringValue(ref key, out ptr)); return Marshal.PtrToStringUni(ptr) ?? ""; }
        finally { if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr); }
    }
    static Dictionary<string, string> ReadDevice(string id) {
        Device device = null;
        Values client = null;
        Values values = null;
        Content content = null;
        Properties properties = null;
        Keys keys = null;
        // Set only after Open succeeds, so Close is never called on a device that failed to open.
        bool opened = false;
        try {
            device = (Device)Create("728a21c5-3d9e-48d7-9810-864848f0f404");
            client = (Values)Create("0c15d503-d017-47ce-9016-7b3f978721cc");
            PropertyKey access = new PropertyKey("204D9F0C-2292-4080-9F42-40664E70F859", 9);
            // The access value must be set on the client values before Open, which receives them.
            Check(client.SetUnsignedIntegerValue(ref access, 0x80000000u));
            Check(device.Open(id, client));
            opened = true;
            Check(device.Content(out content));
            Check(content.Properties(out properties));
            keys = (Keys)Create("de2d022d-2480-43be-97f0-d1fa2cf98f4f");
            PropertyKey brand = new PropertyKey("26D4979A-E643-4626-9E2B-736DC0C92FDC", 7);
            PropertyKey model = new PropertyKey("26D4979A-E643-4626-9E2B-736DC0C92FDC", 8);
            Check(keys.Add(ref brand));
            Check(keys.Add(ref model));
            // The keys must be added before this call, because only the requested properties are
            // returned.
            Check(properties.GetValues("DEVICE", keys, out values));
            string b = Read(values, brand), m = Read(values, model);
            // A blank brand or model makes the whole device count as absent, rather than producing
            // a record with empty fields.
            if (String.IsNullOrWhiteSpace(b) || String.IsNullOrWhiteSpace(m)) return null;
            return new Dictionary<string, string>() { {"id", id}, {"brand", b}, {"model", m} };
        } finally {
            // Objects obtained from the device are released first, then the device is closed, and
            // the device and client are released last.
            Release(values); Release(keys); Release(properties); Release(content);
            if (opened) device.Close();
            Release(device); Release(client);
        }
    }
    [STAThread] public static void Main() {
        List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
        DeviceManager manager = null;
        IntPtr ids = IntPtr.Zero;
        uint count = 0;
        try {
            manager = (DeviceManager)Create("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
            uint needed = 0;
            // With a null buffer, this call only reports how many identifiers exist.
            Check(manager.GetDevices(IntPtr.Zero, ref needed));
            // The count is capped at 32. For example, 40 devices give a 32-slot buffer, which is
            // 256 bytes in a 64-bit process.
            count = Math.Min(needed, 32);
            if (count > 0) {
                ids = Marshal.AllocCoTaskMem((int)count * IntPtr.Size);
                // Zeroing every slot lets the finally block free only the strings the second call
                // actually wrote.
                for (int i = 0; i < count; i++) Marshal.WriteIntPtr(ids, i * IntPtr.Size, IntPtr.Zero);
                needed = count;
                Check(manager.GetDevices(ids, ref needed));
                // The second call may report fewer identifiers than slots, so reading stops at the
                // smaller of the two.
                for (int i = 0; i < Math.Min(needed, count); i++) {
                    string id = Marshal.PtrToStringUni(Marshal.ReadIntPtr(ids, i * IntPtr.Size)) ?? "";
                    if (id.IndexOf("usb", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // A failure on one device is swallowed so the remaining devices are still
                    // read.
                    try { Dictionary<string, string> item = ReadDevice(id); if (item != null) result.Add(item); } catch {}
                }
            }
        } catch { Environment.ExitCode = 1; }
        finally {
            if (ids != IntPtr.Zero) {
                // Each identifier string is owned by this code and freed before the array holding
                // the pointers.
                for (int i = 0; i < count; i++) { IntPtr ptr = Marshal.ReadIntPtr(ids, i * IntPtr.Size); if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr); }
                Marshal.FreeCoTaskMem(ids);
            }
            Release(manager);
        }
        // Still runs after a failure caught above, printing the devices collected so far, or [] if
        // there are none.
        Console.Write(new JavaScriptSerializer().Serialize(result));
    }
}
