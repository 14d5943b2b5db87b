using System;
using System.Xml.Serialization;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Basis for a parameter used with a method invocation.
    /// </summary>
    public class MethodParameter
    {
        /// <summary>
        /// Gets or sets the serializable item used for the parameter.
        /// </summary>
        public object Item { get; set; }

        /// <summary>
        /// Gets or sets whether the parameter type is an Array, where ArrayAsList
        /// would be false if the type is a Collection.
        /// </summary>
        public bool ArrayAsList { get; set; }
    }
}
