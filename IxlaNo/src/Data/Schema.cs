using System;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
  /// <summary>
  /// Provides extra information about data store schemas.
  /// </summary>
  public static class Schema
  {
    /// <summary>
    /// Returns the maximum length of the concept property (if any). Only valid for
    /// string properties.
    /// </summary>
    public static int? GetPropertyMaxLength<TConcept, TPropertyValue>(Expression<Func<TConcept, TPropertyValue>> propertyExpression)
    {
      PropertyInfo property;
      // The out value is discarded; only the declared length is wanted.
      return GetPropertyMaxLength(propertyExpression, out property);
    }

    /// <summary>
    /// Returns the maximum length of the concept property (if any). Only valid for
    /// string properties.
    /// </summary>
    public static int? GetPropertyMaxLength<TConcept, TPropertyValue>(Expression<Func<TConcept, TPropertyValue>> propertyExpression, out PropertyInfo property)
    {
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");

      var lambda = propertyExpression as LambdaExpression;
      if (propertyExpression == null)
        throw new ArgumentException("Must be a lambda expression", "propertyExpression");

      // Only a direct member access on the body is accepted, so a lambda such as x =>
      // x.Name.Trim() or a boxing conversion on a value-typed property is rejected.
      var body = lambda.Body;
      if (body.NodeType != ExpressionType.MemberAccess)
        throw new ArgumentException("Must be a property access", "propertyExpression");

      property = ((MemberExpression)body).Member as PropertyInfo;
      if (property == null)
        throw new ArgumentException("Must be a property access", "propertyExpression");

      // A property without a ColumnAttribute, or one whose attribute leaves MaxLength unset,
      // yields null rather than a length.
      var columnAttribute = property.GetCustomAttribute<ColumnAttribute>();
      return columnAttribute?.MaxLength;
    }
  }
}
