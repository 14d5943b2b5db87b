/*
 * Builds a name-keyed set of command parameters. Each parameter's type comes from the generic
 * argument, the enum's underlying type or the runtime value. Every public Add ends in one of the
 * two AddInner overloads, and the overload that takes a length first checks that a collection
 * value fits. Because items are keyed by Name, adding a second parameter with an existing name
 * throws.
 */
using System.Collections.ObjectModel;

namespace IxlaNo.Data
{
    public class CommandParameterCollection : KeyedCollection<string, CommandParameter>
    {
        /// <summary>
        /// A null nullable is stored as a null value but keeps T as its type, so a null int? gives
        /// type Int32 and value null.
        /// </summary>
        public void Add<T>(string name, T? nullableValue) where T : struct
        {
            if (nullableValue.HasValue)
                this.AddInner(name, typeof(T), nullableValue.Value);
            else
                this.AddInner(name, typeof(T), null);
        }

        public void Add<T>(string name, T? nullableValue, int length) where T : struct
        {
            if (nullableValue.HasValue)
                this.AddInner(name, typeof(T), nullableValue.Value, length);
            else
                this.AddInner(name, typeof(T), null, length);
        }


        /// <summary>
        /// The type comes from the static argument, so a string passed as object is recorded as
        /// Object, unlike with AddObject.
        /// </summary>
        public void Add<T>(string name, T value)
        {
            this.AddInner(name, typeof(T), value);
        }

        public void Add<T>(string name, T value, int length)
            where T : class
        {
            this.AddInner(name, typeof(T), value, length);
        }

        /// <summary>
        /// Records the enum's underlying integral type, such as Int32 for a default enum, with the
        /// value converted by EnumHelper; a non-enum type argument throws.
        /// </summary>
        public void AddEnum<TEnum>(string name, TEnum enumValue)
        {
            var enumType = typeof(TEnum);
            if (!enumType.IsEnum) throw new System.InvalidOperationException();

            AddInner(name, enumType.GetEnumUnderlyingType(), IxlaNo.Reflection.EnumHelper.GetUnderlyingObjectOfEnum(enumValue));
        }

        /// <summary>
        /// An empty list becomes a null string parameter rather than XML for an empty list.
        /// </summary>
        public void AddXmlList<TObject>(string name, System.Collections.Generic.List<TObject> objList)
        {
            if (objList.Count == 0)
            {
                this.AddInner(name, typeof(string), null);
            }
            else
            {
                string xml = IxlaNo.Xml.StringSerializer.ObjectToXml(objList);
                this.AddInner(name, typeof(string), xml);
            }
        }

        public void AddObject(string name, object value)
        {
            AddInner(name, GetValueType(value), value);
        }

        public void AddObject(string name, object value, int length)
        {
            AddInner(name, GetValueType(value), value, length);
        }

        private void AddInner(string name, System.Type type, object value, int length)
        {
            CheckCollectionLength(value, length);
            this.Add(new CommandParameter(type, name, value, length));
        }

        private void AddInner(string name, System.Type type, object value)
        {
            this.Add(new CommandParameter(type, name, value));
        }

        /// <summary>
        /// Null maps to DBNull, so a null value still gets a type.
        /// </summary>
        private static System.Type GetValueType(object value)
        {
            if (null == value)
                return typeof(System.DBNull);
            else
                return value.GetType();
        }

        /// <summary>
        /// Only ICollection values are checked, so a five-element array with length 3 throws.
        /// Strings are not ICollection and pass whatever their length.
        /// </summary>
        private static void CheckCollectionLength(object value, int length)
        {
            var collection = value as System.Collections.ICollection;
            if (collection != null && collection.Count > length) throw new System.InvalidOperationException("Collection passed into AddParameter is too long!");
        }

        protected override string GetKeyForItem(CommandParameter item)
        {
            return item.Name;
        }
    }
}
