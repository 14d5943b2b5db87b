/*
 * Holds one named command parameter: its type, its value and an optional maximum length, all
 * settable through properties.
 */
using System;

namespace IxlaNo.Data
{
    public class CommandParameter
    {
        private string _name;
        private object _value;
        private Type _type;
        /// <summary>
        /// This stays null unless the four-argument constructor is used; CommandWrapper.Clone
        /// checks HasValue to choose which constructor to copy with.
        /// </summary>
        private int? _length;

        public CommandParameter(Type type, string name, object value)
        {
            this._type = type;
            this._name = name;
            this._value = value;
        }

        public CommandParameter(Type type, string name, object value, int length)
        {
            this._type = type;
            this._name = name;
            this._value = value;
            this._length = length;
        }

        public string Name { get { return this._name; } set { this._name = value; } }
        public object Value { get { return this._value; } set { this._value = value; } }
        public Type Type { get { return this._type; } set { this._type = value; } }
        public int? Length { get { return this._length; } set { this._length = value; } }
    }
}
