namespace IxlaNo.Configuration
{
    using System;

    public class TypeInfo
    {
        private string _name;
        private string _assembly;

        /// <summary>
        /// Expects "TypeName, AssemblyName"; text without a comma throws IndexOutOfRangeException,
        /// and anything after the second comma is ignored.
        /// </summary>
        public TypeInfo(string text)
        {
            var split = text.Split(',');
            Name = split[0].Trim();
            Assembly = split[1].Trim();
        }

        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        public string Assembly {
            get { return _assembly; }
            set { _assembly = value; }
        }

        public object CreateInstance()
        {
            return CreateInstance(null);
        }

        public object CreateInstance(object[] parameters)
        {
            // The true argument makes the type name match ignoring case; only public constructors
            // are used, and a null parameter array selects the parameterless one.
            return Activator.CreateInstance(_assembly, _name, true, System.Reflection.BindingFlags.Default, null, parameters, null, null).Unwrap();
        }
    }
}
