/*
 * Runs WMI queries in a given namespace against the machine at MachineAddress. It returns the
 * matching objects, a management class by path, or a single property value as a string.
 */
#region using
using System.Collections.Generic;
using System.Management;
#endregion

namespace IxlaNo.Wmi
{
    public interface IWmiExecutor
    {
        string MachineAddress { get; }

        IEnumerable<ManagementObject> GetManagementObjects(string query, string ns);

        ManagementClass GetManagementClass(string path, string ns);

        string GetManagementObjectProperty(string query, string propertyName, string ns);
    }
}
