/*
 * Reads a task type's SQL column metadata by reflection once, in the constructor, and serves it
 * from two stored collections. One holds every property with SqlColumnAttribute, keyed by column
 * name. The other holds only the properties the wrapper returns for the concrete type found in the
 * inheritance chain, and it feeds the natural-key views. The serial-execution flag and whether any
 * concrete column is in the natural key are also fixed at construction.
 */
using IxlaNo.Reflection;
using System;
using System.Collections.Generic;

namespace IxlaNo.Tasks.Server
{
    public class TaskTypePropertyReflector
    {
        private TypeWrapper _type;
        private bool _hasNaturalKey;
        private bool _requireSerialExecution;

        private Dictionary<string, TaskTypePropertyAttributes> _columnNameDictionary = new Dictionary<string, TaskTypePropertyAttributes>();
        private List<TaskTypePropertyAttributes> _concreteColumns = new List<TaskTypePropertyAttributes>();

        public TaskTypePropertyReflector(Type taskType)
        {
            _type = new TypeWrapper(taskType);
            _requireSerialExecution = _type.HasCustomAttribute(typeof(RequireSerialExecutionAttribute));

            foreach (var propertyInfo in GetAllPropertyInfos())
            {
                var attributes = Create(propertyInfo);
                // Dictionary.Add throws ArgumentException when two properties share a column name,
                // so a duplicate column makes construction fail.
                _columnNameDictionary.Add(attributes.ColumnName, attributes);
            }

            _hasNaturalKey = false;
            // Concrete columns get fresh attribute objects from Create rather than reusing the
            // dictionary's entries, so the two collections hold separate instances.
            foreach (var propertyInfo in this.GetConcretePropertyInfos())
            {
                var attributes = Create(propertyInfo);
                if (attributes.IsInNaturalKey)
                    _hasNaturalKey = true;
                _concreteColumns.Add(attributes);
            }
        }

        public IEnumerable<TaskTypePropertyAttributes> GetConcreteProperties()
        {
            return _concreteColumns;
        }

        /// <summary>
        /// A lazy filter over the stored list. Together with the non-natural-key view below, it
        /// splits the concrete columns into two disjoint sets that make up the whole list.
        /// </summary>
        public IEnumerable<TaskTypePropertyAttributes> GetNaturalKeyConcreteProperties()
        {
            foreach (var attributes in _concreteColumns)
            {
                if (attributes.IsInNaturalKey)
                    yield return attributes;
            }
        }

        public IEnumerable<TaskTypePropertyAttributes> GetNonNaturalKeyConcreteProperties()
        {
            foreach (var attributes in _concreteColumns)
            {
                if (!attributes.IsInNaturalKey)
                    yield return attributes;
            }
        }

        public IEnumerable<TaskTypePropertyAttributes> GetAllProperties()
        {
            return _columnNameDictionary.Values;
        }

        public bool HasNaturalKey
        {
            get { return _hasNaturalKey; }
        }

        public bool RequireSerialExecution
        {
            get { return _requireSerialExecution; }
        }

        private TaskTypePropertyAttributes Create(PropertyInfoWrapper propertyInfo)
        {
            var result = new TaskTypePropertyAttributes();
            // GetAttribute is called without a presence check because every property passed in was
            // selected for carrying SqlColumnAttribute. Length keeps its default when
            // SqlLengthAttribute is absent.
            result.ColumnName = propertyInfo.GetAttribute<SqlColumnAttribute>().ColumnName;
            result.IsNullable = propertyInfo.HasAttribute(typeof(SqlNullableAttribute));
            if (propertyInfo.HasAttribute(typeof(SqlLengthAttribute)))
                result.Length = propertyInfo.GetAttribute<SqlLengthAttribute>().Length;
            result.IsInNaturalKey = propertyInfo.HasAttribute(typeof(IsInNaturalKeyAttribute));
            result.PropertyInfo = propertyInfo;
            return result;
        }

        private IEnumerable<PropertyInfoWrapper> GetConcretePropertyInfos()
        {
            var hierarchyChain = _type.GetInheritanceChain();
            var taskType = new TypeWrapper(typeof(Task));
            // Task must appear in the chain, or InvalidOperationException is thrown. The entry
            // just before Task is taken as the concrete type: for a chain of Leaf, Mid, Task,
            // object, Task is at index 2, so Mid at index 1 is used.
            int taskTypeIdx = hierarchyChain.FindIndex(typeToFind => typeToFind == taskType);
            if (taskTypeIdx < 0) throw new InvalidOperationException();

            var concreteType = hierarchyChain[taskTypeIdx - 1].Type;
            return _type.GetAllAttributedProperties(typeof(SqlColumnAttribute), concreteType);
        }
        private IEnumerable<PropertyInfoWrapper> GetAllPropertyInfos()
        {
            return _type.GetAllAttributedProperties(typeof(SqlColumnAttribute));
        }

    }
}
