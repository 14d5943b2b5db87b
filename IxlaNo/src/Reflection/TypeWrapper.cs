using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IxlaNo.Reflection
{
    public class TypeWrapper : IEquatable<TypeWrapper>
    {
        private Type _type;

        /// <summary>
        /// Initializes an instance of the <see cref="TypeWrapper"/>; class.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> to wrap.</param>
        public TypeWrapper(Type type)
        {
            // No null check is made; later members dereference _type, and GetHashCode would throw
            // on a null type.
            _type = type;
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <returns>The name of the type.</returns>
        public string Name
        {
            get
            {
                return _type.Name;
            }
        }

        /// <summary>
        /// Gets the wrapped type.
        /// </summary>
        public Type Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        /// Gets whether the type is a nullable type.
        /// </summary>
        /// <returns>True if the type is a nullable type; false if it is unknown or not a nullable type.</returns>
        public bool IsNullableType()
        {
            return IsNullableTypeCore(_type);
        }

        /// <summary>
        /// Gets whether the inner type is an enum.
        /// </summary>
        /// <returns>True if the inner type is an enum; false if the inner type  is not an enum or is not known.</returns>
        public bool IsEnum()
        {
            // Uses the unwrapped type, so a nullable enum such as MyEnum? also counts as an enum.
            return GetInnerType().IsEnum;
        }

        /// <summary>
        /// Gets the inner type.
        /// </summary>
        /// <returns>The inner type.</returns>
        public Type GetInnerType()
        {
            Type innerType = _type;

            // Unwraps only Nullable<T>: int? yields int, and every other type, including reference
            // types, is returned unchanged.
            if (IsNullableTypeCore(innerType))
                innerType = Nullable.GetUnderlyingType(innerType);

            return innerType;
        }

        /// <summary>
        /// Gets all the methods declared on the type.
        /// </summary>
        /// <returns>All the methods.</returns>
        public List<MethodInfoWrapper> GetMethods()
        {
            // Excludes static, non-public and inherited methods. Property accessors such as
            // get_Name are methods too and appear in the result.
            return GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Gets the methods.
        /// </summary>
        /// <param name="bindingFlags">The <see cref="BindingFlags"/> to use.</param>
        /// <returns>The methods.</returns>
        public List<MethodInfoWrapper> GetMethods(BindingFlags bindingFlags)
        {
            List<MethodInfoWrapper> methodWrappers = new List<MethodInfoWrapper>();

            foreach (MethodInfo methodInfo in _type.GetMethods(bindingFlags))
                methodWrappers.Add(new MethodInfoWrapper(methodInfo));

            return methodWrappers;
        }

        public List<FieldInfoWrapper> GetFields()
        {
            // Excludes static, non-public and inherited fields.
            return GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        }

        public List<FieldInfoWrapper> GetFields(BindingFlags bindingFlags)
        {
            List<FieldInfoWrapper> fieldWrappers = new List<FieldInfoWrapper>();

            foreach (FieldInfo fieldInfo in _type.GetFields(bindingFlags))
                fieldWrappers.Add(new FieldInfoWrapper(fieldInfo));

            return fieldWrappers;
        }

        public List<FieldInfoWrapper> GetAttributedFields(Type attributeType, BindingFlags bindingFlags)
        {
            return FilterFields(GetFields(bindingFlags), attributeType);
        }

        /// <summary>
        /// Gets the properties; defaults to public instance properties only.
        /// </summary>
        /// <returns></returns>
        public List<PropertyInfoWrapper> GetProperties()
        {
            // Excludes static, non-public and inherited properties; inherited ones are gathered
            // separately by walking the inheritance chain.
            return GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Gets the public properties.
        /// </summary>
        /// <param name="bindingFlags">The <see cref="BindingFlags"/> to use.</param>
        /// <returns>The properties.</returns>
        public List<PropertyInfoWrapper> GetProperties(BindingFlags bindingFlags)
        {
            List<PropertyInfoWrapper> propertyWrappers = new List<PropertyInfoWrapper>();

            foreach (PropertyInfo propertyInfo in _type.GetProperties(bindingFlags))
                propertyWrappers.Add(new PropertyInfoWrapper(propertyInfo));

            return propertyWrappers;
        }

        /// <summary>
        /// Gets all the static properties for the type; doesn't climb the inheritance chain.
        /// </summary>
        /// <returns>All the static properties.</returns>
        public List<PropertyInfoWrapper> GetStaticProperties()
        {
            List<PropertyInfoWrapper> propertyWrappers = new List<PropertyInfoWrapper>();

            // Public static properties declared on this type only; those of base types are not
            // included.
            foreach (PropertyInfo propertyInfo in _type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public))
                propertyWrappers.Add(new PropertyInfoWrapper(propertyInfo));

            return propertyWrappers;
        }

        public List<PropertyInfoWrapper> GetAttributedProperties(Type attributeType)
        {
            // Filters only the default declared public instance properties.
            return FilterProperties(GetProperties(), attributeType);
        }

        public List<PropertyInfoWrapper> GetAttributedProperties(Type attributeType, BindingFlags bindingFlags)
        {
            return FilterProperties(GetProperties(bindingFlags), attributeType);
        }

        /// <summary>
        /// Declared properties come first, then inherited ones from base types up to and including
        /// inclusiveBaseType. Passing a type that _type does not derive from throws
        /// InvalidOperationException.
        /// </summary>
        public List<PropertyInfoWrapper> GetAllAttributedProperties(Type attributeType, Type inclusiveBaseType)
        {
            List<PropertyInfoWrapper> properties = new List<PropertyInfoWrapper>();

            properties.AddRange(GetAttributedProperties(attributeType));
            properties.AddRange(GetInheritedAttributedProperties(attributeType, inclusiveBaseType));

            return properties;
        }
        
        /// <summary>
        /// Same as the overload above, with object as the inclusive base, so every base class is
        /// searched.
        /// </summary>
        public List<PropertyInfoWrapper> GetAllAttributedProperties(Type attributeType)
        {
            List<PropertyInfoWrapper> properties = new List<PropertyInfoWrapper>();

            properties.AddRange(GetAttributedProperties(attributeType));
            properties.AddRange(GetInheritedAttributedProperties(attributeType));

            return properties;
        }

        /// <summary>
        /// Gets whether the type has the specified attribute.
        /// </summary>
        /// <param name="attributeType">The attribute to check.</param>
        /// <returns>True if the type has the attribute; false otherwise.</returns>
        public bool HasCustomAttribute(Type attributeType)
        {
            // Does not search base classes for the attribute.
            return HasCustomAttribute(attributeType, false);
        }

        /// <summary>
        /// Gets the first custom attribute of the specified type with the type.
        /// </summary>
        /// <typeparam name="TAttribute">The custom attribute type to retrieve.</typeparam>
        /// <returns>The custom attribute; null if the type does not being the custom attribute defined on it.</returns>
        public TAttribute GetCustomAttribute<TAttribute>()
            where TAttribute : Attribute
        {
            // Inherited attributes are not searched, so an attribute applied only to a base class
            // yields null. With several matches the first one returned by reflection is used.
            object[] attributes = _type.GetCustomAttributes(typeof(TAttribute), false);
            if (attributes.Length == 0)
                return null;

            return attributes[0] as TAttribute;
        }

        /// <summary>
        /// Gets the specified custom attributes from the type.
        /// </summary>
        /// <typeparam name="TAttribute">The custom attribute type to retrieve.</typeparam>
        /// <returns>The specified custom attributes; empty if the type has no attributes of the specified type.</returns>
        public TAttribute[] GetCustomAttributes<TAttribute>()
            where TAttribute : Attribute
        {
            List<TAttribute> attributes = new List<TAttribute>();
            foreach (object attrObj in _type.GetCustomAttributes(typeof(TAttribute), false))
                attributes.Add(attrObj as TAttribute);
            return attributes.ToArray();
        }

        public bool IsDerivedFrom(TypeWrapper other)
        {
            return IsDerivedFrom(other._type);
        }

        public bool IsDerivedFrom(Type other)
        {
            // True when other is the same type, a base class or an implemented interface, so a
            // type always counts as derived from itself and from object.
            return other.IsAssignableFrom(_type);
        }

        /// <summary>
        /// Gets whether the type implements the specified interface type.
        /// </summary>
        /// <param name="interfaceTypeToFind">The interface type to check for. If the type is generic, the assumption is made that no type parameters are supplied.</param>
        /// <returns>True if the type implements the interface; false otherwise.</returns>
        public bool ImplementsInterface(Type interfaceTypeToFind)
        {
            // A generic definition such as IEnumerable<> matches any instantiation, so List<int>
            // passes. Any other type must match exactly, so IEnumerable<int> does not match
            // List<string>.
            if (interfaceTypeToFind.IsGenericTypeDefinition)
                return ImplementsGenericInterface(interfaceTypeToFind);

            return ImplementsNonGenericInterface(interfaceTypeToFind);
        }

        /// <summary>
        /// Gets whether the type is an instantiation of the specified generic type definition.
        /// </summary>
        /// <param name="genericTypeDefinition">The generic type definition to check against.</param>
        /// <returns>True if the type is an instantiation of the generic type definition; false otherwise.</returns>
        public bool IsInstantiationOf(Type genericTypeDefinition)
        {
            // The IsGenericType check must come first because GetGenericTypeDefinition throws on a
            // non-generic type.
            return _type.IsGenericType && _type.GetGenericTypeDefinition() == genericTypeDefinition;
        }

        public bool Equals(TypeWrapper other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(other, this))
                return true;

            // Equality is Type identity, which matches the hash code taken from the same Type.
            return _type == other._type;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TypeWrapper);
        }

        public override int GetHashCode()
        {
            return _type.GetHashCode();
        }

        public static bool operator ==(TypeWrapper left, TypeWrapper right)
        {
            if (ReferenceEquals(left, right))
                return true;

            // Left is null; the above check taking care of the case where left == right == null.
            if (ReferenceEquals(left, null))
                return false;

            // When right is null here, Equals returns false because left is known to be non-null.
            return left.Equals(right);
        }

        public static bool operator !=(TypeWrapper left, TypeWrapper right)
        {
            return !(left == right);
        }

        private bool ImplementsNonGenericInterface(Type interfaceTypeToFind)
        {
            // An interface type does not list itself in GetInterfaces, so asking a wrapped
            // interface whether it implements itself returns false.
            foreach (Type interfaceType in EnumerateAllInterfaces())
            {
                if (interfaceType == interfaceTypeToFind)
                    return true;
            }

            return false;
        }

        private bool ImplementsGenericInterface(Type genericInterfaceTypeDefinition)
        {
            foreach (Type interfaceType in EnumerateAllInterfaces())
            {
                TypeWrapper interfaceTypeWrapper = new TypeWrapper(interfaceType);
                if (interfaceTypeWrapper.IsInstantiationOf(genericInterfaceTypeDefinition))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Enumerates all the interfaces on the type.
        /// </summary>
        /// <remarks>
        /// There may be duplicates. This is by design because collecting them would require an additional list for the collection. Since
        /// we're ultimately using these to probe for a specific interface, it doesn't matter how many instances that interface shows up for.
        /// </remarks>
        private IEnumerable<Type> EnumerateAllInterfaces()
        {
            foreach (TypeWrapper typeWrapper in GetInheritanceChain())
            {
                foreach (Type interfaceType in typeWrapper._type.GetInterfaces())
                    yield return interfaceType;
            }
        }

        private bool HasCustomAttribute(Type attributeType, bool searchInheritance)
        {
            return _type.GetCustomAttributes(attributeType, searchInheritance).Length != 0;
        }

        private static List<PropertyInfoWrapper> FilterProperties(List<PropertyInfoWrapper> candidates, Type attributeType)
        {
            return candidates.FindAll((PropertyInfoWrapper p) => { return p.HasAttribute(attributeType); });
        }

        private static List<FieldInfoWrapper> FilterFields(List<FieldInfoWrapper> candidates, Type attributeType)
        {
            return candidates.FindAll((FieldInfoWrapper f) => { return f.HasAttribute(attributeType); });
        }

        private static bool IsNullableTypeCore(Type type)
        {
            // The IsGenericType check guards GetGenericTypeDefinition, which throws on non-generic
            // types. Reference types are never reported as nullable here.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Own type first and object last for classes; for int this is int, ValueType, object.
        /// </summary>
        public List<TypeWrapper> GetInheritanceChain()
        {
            return GetInheritanceChain(_type, typeof(object));
        }

        private List<PropertyInfoWrapper> GetInheritedProperties()
        {
            return GetInheritedProperties(typeof(object));
        }

        /// <summary>
        /// inclusiveBaseType must be _type or something it derives from, or GetInheritanceChain
        /// throws. Each ancestor is read with the default declared-only flags, so only public
        /// instance properties of each level are collected, nearest base first.
        /// </summary>
        private List<PropertyInfoWrapper> GetInheritedProperties(Type inclusiveBaseType)
        {
            List<TypeWrapper> inheritanceChain = GetInheritanceChain(_type, inclusiveBaseType);
            List<PropertyInfoWrapper> properties = new List<PropertyInfoWrapper>();
            // Start at one to skip ourselves.
            for (int typeIndex = 1; typeIndex < inheritanceChain.Count; typeIndex++)
            {
                foreach (PropertyInfoWrapper property in inheritanceChain[typeIndex].GetProperties())
                    properties.Add(property);
            }

            return properties;
        }

        private List<PropertyInfoWrapper> GetInheritedAttributedProperties(Type attributeType)
        {
            return FilterProperties(GetInheritedProperties(typeof(object)), attributeType);
        }

        private List<PropertyInfoWrapper> GetInheritedAttributedProperties(Type attributeType, Type inclusiveBaseType)
        {
            return FilterProperties(GetInheritedProperties(inclusiveBaseType), attributeType);
        }

        /// <summary>
        /// Walks BaseType from derivedType upward while baseType is still assignable, so the list
        /// starts with derivedType itself and includes baseType when it is a class on the chain.
        /// For C : B : object with baseType B, the result is C, B. Throws InvalidOperationException
        /// when baseType is not derivedType or one of its bases or interfaces.
        /// </summary>
        private static List<TypeWrapper> GetInheritanceChain(Type derivedType, Type baseType)
        {
            if (!baseType.IsAssignableFrom(derivedType))
                throw new InvalidOperationException();

            List<TypeWrapper> inheritanceChain = new List<TypeWrapper>();
            // The loop ends past object because BaseType is then null and IsAssignableFrom(null)
            // is false. An interface type has a null BaseType, so its chain holds only itself.
            for (Type currType = derivedType; baseType.IsAssignableFrom(currType); currType = currType.BaseType)
                inheritanceChain.Add(new TypeWrapper(currType));

            return inheritanceChain;
        }
    }
}
