/*
 * Runs WMI queries and gets management classes on one machine, using the loopback address when
 * none is given. Each namespace gets one ManagementScope, which is created on first use with
 * packet-privacy authentication, impersonation and privileges enabled. The scope is then cached
 * and reconnected whenever it is not connected. Object queries are streamed lazily, and property
 * reads return the first match's value as a string, or null when nothing matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Net;

namespace IxlaNo.Wmi
{
  public class WmiExecutor : IWmiExecutor
  {
    private readonly ConcurrentDictionary<string, ManagementScope> _serverScopeCache = new ConcurrentDictionary<string, ManagementScope>();

    public WmiExecutor(string machineAddress)
    {
      MachineAddress = string.IsNullOrWhiteSpace(machineAddress) ? IPAddress.Loopback.ToString() : machineAddress;
    }

    public string MachineAddress { get; }

    public ManagementClass GetManagementClass(string path, string ns)
    {
      return new ManagementClass(GetServerScope(ns), new ManagementPath(path), new ObjectGetOptions());
    }

    /// <summary>
    /// This is an iterator, so the query runs only when enumeration starts. The searcher and
    /// collection are disposed when enumeration ends or the enumerator is disposed, for example by
    /// FirstOrDefault. The yielded objects themselves are not disposed here.
    /// </summary>
    public IEnumerable<ManagementObject> GetManagementObjects(string query, string ns)
    {
      ManagementScope scope = GetServerScope(ns);

      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
      using (ManagementObjectCollection searchResults = searcher.Get())
      {
        try
        {
          // yield return is not allowed inside a try block that has a catch, so the count probe is
          // kept apart from the loop below.
          if (searchResults.Count == 0)
            yield break;
        }
        catch
        {
          // The ManagementObjectSearcher throws an exception if .Count is zero (despite what Microsoft says),
          // so we'll catch the exception and yield break.
          yield break;
        }

        foreach (ManagementObject result in searchResults)
          yield return result;
      }
    }

    public string GetManagementObjectProperty(string query, string propertyName, string ns = @"ROOT\CIMV2")
    {
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(GetServerScope(ns), new ObjectQuery(query)))
      using (ManagementObjectCollection searchResults = searcher.Get())
      {
        foreach (ManagementObject result in searchResults)
        {
          try
          {
            // Only the first result is read. A missing property or a null value makes this throw,
            // and the error is reported as ManagementObjectPropertyNotFoundException.
            return result[propertyName].ToString();
          }
          catch (Exception ex)
          {
            throw new ManagementObjectPropertyNotFoundException("The specified property was not found.", ex);
          }
        }
      }

      return null;
    }

    private ManagementScope GetServerScope(string ns)
    {
      ManagementScope wmiConnection;

      // Two threads can both build a scope for a new namespace; GetOrAdd keeps the first one
      // stored and both threads use it.
      if (!_serverScopeCache.TryGetValue(ns, out wmiConnection))
      {
        ConnectionOptions options = new ConnectionOptions
        {
          Authentication = AuthenticationLevel.PacketPrivacy,
          Impersonation = ImpersonationLevel.Impersonate,
          EnablePrivileges = true
        };

        wmiConnection = _serverScopeCache.GetOrAdd(ns, new ManagementScope(string.Format(@"\\{0}\{1}", MachineAddress, ns), options));
      }

      if (!wmiConnection.IsConnected)
        wmiConnection.Connect();

      return wmiConnection;
    }
  }
}
