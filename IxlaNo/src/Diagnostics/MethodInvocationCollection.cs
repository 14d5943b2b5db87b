/*
 * An ordered Collection of MethodInvocation items, either empty or filled from a given sequence.
 */
using IxlaNo.EnumerableExtensions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Maintains a collection of method invocation objects.
    /// </summary>
    public class MethodInvocationCollection : Collection<MethodInvocation>
    {
        public MethodInvocationCollection()
        {

        }

        public MethodInvocationCollection(IEnumerable<MethodInvocation> methods)
        {
            // Each item goes through Collection.Add, so the enumeration order of the sequence is
            // kept.
            methods.ForEach(m=>Add(m));
        }
    }
}
