using System;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
	/// <summary>
	/// Cuts string values down to the MaxLength of their ColumnAttribute; strings without one are
	/// left as they are.
	/// </summary>
	public class DataTruncator : IDataTruncator
	{
		public void TruncateAllPropertiesToMaxLength<TKey>( IKeyedConcept<TKey> concept )
			where TKey : struct
		{
			TruncateProperties( concept );
		}

		/// <summary>
		/// A string key is cut to the MaxLength of the concept's NaturalKey property; any other key
		/// is copied and its own string properties are cut.
		/// </summary>
		public TNaturalKey GetNaturalKeyWithPropertiesTruncatedToMaxLength<TNaturalKey>( INaturalKeyedConcept<TNaturalKey> concept )
		{
			object naturalKey = concept.NaturalKey;
			if ( naturalKey == null )
				return concept.NaturalKey;

			if ( naturalKey is string )
				return (TNaturalKey)(object)Truncate( (string)naturalKey, concept.GetType().GetProperty( "NaturalKey" ) );

			// A boxed value type is already a copy; a class is copied member by member.
			if ( !naturalKey.GetType().IsValueType )
				naturalKey = typeof( object ).GetMethod( "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( naturalKey, null );
			TruncateProperties( naturalKey );
			return (TNaturalKey)naturalKey;
		}

		public void TruncatePropertyToMaxLength<TConcept>( TConcept concept, Expression<Func<TConcept, string>> propertyExpression, string propertyValue )
		{
			PropertyInfo property;
			int? maxLength = Schema.GetPropertyMaxLength( propertyExpression, out property );
			property.SetValue( concept, maxLength.HasValue && propertyValue != null && propertyValue.Length > maxLength.Value ? propertyValue.Substring( 0, maxLength.Value ) : propertyValue );
		}

		private static void TruncateProperties( object target )
		{
			foreach ( var property in target.GetType().GetProperties() )
			{
				if ( property.PropertyType == typeof( string ) && property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 )
					property.SetValue( target, Truncate( (string)property.GetValue( target ), property ) );
			}
		}

		private static string Truncate( string value, PropertyInfo property )
		{
			var columnAttribute = property == null ? null : property.GetCustomAttribute<ColumnAttribute>();
			if ( value == null || columnAttribute == null || !columnAttribute.MaxLength.HasValue || value.Length <= columnAttribute.MaxLength.Value )
				return value;
			return value.Substring( 0, columnAttribute.MaxLength.Value );
		}
	}
}
