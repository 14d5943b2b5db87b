using System.Collections;
using System.Linq;
using System.Reflection;

namespace IxlaNo.Visitor
{
    /// <summary>
    /// Base of visitors that handle elements by type: each element goes to the subclass's public
    /// method whose single parameter has exactly the element's runtime type. Elements with no such
    /// method are skipped; the method name plays no part.
    /// </summary>
    public abstract class ReflectionVisitor
    {
        public void VisitElements(IEnumerable elements)
        {
            foreach (var element in elements)
            {
                var elementType = element.GetType();
                var method = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == elementType);
                if (method != null)
                {
                    method.Invoke(this, new[] { element });
                }
            }
        }
    }
}
