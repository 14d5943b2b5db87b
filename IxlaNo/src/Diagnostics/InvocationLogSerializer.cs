using IxlaNo.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace IxlaNo.Diagnostics
{
    /// <summary>
    /// Serializes method invocations.
    /// </summary>
    /// <typeparam name="TType">
    /// The type to operate on.
    /// </typeparam>
    public class InvocationLogSerializer<TType>
    {
        /// <summary>
        /// The method invocation serializer used in this instance.
        /// </summary>
        private XmlSerializer _serializer;

        /// <summary>
        /// Contains the path of the file to log the collection to.
        /// </summary>
        private string _logFilePath;

        /// <summary>
        /// Creates the log serializer signifying a log file path.
        /// </summary>
        /// <param name="logFilePath">
        /// The location of the log file to use for persisting log data
        /// </param>
        public InvocationLogSerializer(string logFilePath)
        {
            _logFilePath = logFilePath;

            var type = typeof(TType);
            var interfaces = type.GetInterfaces();
            var methods = type.GetMethods().ToList();
            foreach (var interfaceType in interfaces)
            {
                methods.AddRange(interfaceType.GetMethods());
            }

            var extraTypes = new List<Type>();

            foreach (var method in methods)
            {
                var parameterTypes = method.GetParameters().Select(p => p.ParameterType);
                extraTypes.AddRange(parameterTypes.Where(p=>!p.IsInterface && !p.IsArray));

                foreach (var genericType in parameterTypes.Where(p => p.IsInterface && p.IsGenericType && p.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
                {
                    extraTypes.Add(GenerateListType(genericType.GetGenericArguments().FirstOrDefault()));
                }

                foreach (var arrayType in parameterTypes.Where(p => p.IsArray))
                {
                    extraTypes.Add(GenerateListType(arrayType.GetElementType()));
                }

                var typesWithReadOnlyProperties = parameterTypes.Where(p => p.GetProperties().Count(pi => pi.CanWrite) != p.GetProperties().Count());
                foreach (var readOnlyType in typesWithReadOnlyProperties)
                {
                    extraTypes.Remove(readOnlyType);
                }
            }

            _serializer = new XmlSerializer(typeof(MethodInvocation), extraTypes.Distinct().ToArray());
        }

        /// <summary>
        /// Reads the method invocation collection serialized in a file.
        /// </summary>
        public MethodInvocationCollection ReadAll()
        {
            var result = new MethodInvocationCollection();
            using (var fileStream = new FileStream(_logFilePath, FileMode.Open))
            using (var xmlReader = XmlReader.Create(fileStream, GetReaderSettings()))
            {
                while (!xmlReader.EOF)
                {
                    result.Add((MethodInvocation)_serializer.Deserialize(xmlReader));
                }
            }

            return result;
        }

        /// <summary>
        /// Appends a method invocation to the serialized file list.
        /// </summary>
        public void Append(MethodInvocation methods)
        {
            using (var fileStream = new FileStream(_logFilePath, FileMode.Append))
            using (var xmlWriter = XmlWriter.Create(fileStream, GetWriterSettings()))
            {
                _serializer.Serialize(xmlWriter, methods);
            }
        }

        /// <summary>
        /// Builds the reader settings.
        /// </summary>
        /// <returns>
        /// XmlReaderSettings that are used when reading the MethodInvocationCollection from a log file.
        /// </returns>
        private XmlReaderSettings GetReaderSettings()
        {
            return new XmlReaderSettings()
                {
                    ValidationType = ValidationType.None,
                    ConformanceLevel = ConformanceLevel.Fragment
                };
        }

        /// <summary>
        /// Builds the writer settings.
        /// </summary>
        /// <returns>
        /// XmlWriterSettings that are used when writing the MethodInvocationCollection to a log file.
        /// </returns>
        private XmlWriterSettings GetWriterSettings()
        {
            return new XmlWriterSettings()
            {
                OmitXmlDeclaration = true,
                Indent = true
            };
        }

        /// <summary>
        /// Generates the type of a generic list from the element type
        /// </summary>
        /// <param name="elementType">
        /// The type of the generic list element type
        /// </param>
        /// <returns>
        /// The implementation of List{type passed}
        /// </returns>
        private Type GenerateListType(Type elementType)
        {
            return typeof(List<>).MakeGenericType(new Type[] { elementType });
        }
    }
}
