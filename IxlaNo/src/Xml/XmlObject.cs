/*
 * Wraps a value so it converts implicitly to and from T, and shows its XML form as a settable Xml
 * property through StringSerializer.
 */
using System;

namespace IxlaNo.Xml
{
  public class XmlObject<T>
  {
    private T _t;
    
    public T Object { get { return _t; } }

    private XmlObject()
    {
    }

    public static implicit operator XmlObject<T>(T obj)
    {
      return new XmlObject<T>() { _t = obj };
    }

    /// <summary>
    /// Converting a null wrapper throws NullReferenceException.
    /// </summary>
    public static implicit operator T(XmlObject<T> xmlObject)
    {
      return xmlObject._t;
    }

    public string Xml
    {
      get { return StringSerializer.ObjectToXml(_t); }

      // Setting Xml replaces the wrapped value with a new deserialized one.
      set { _t = (T)StringSerializer.XmlToObject(value, typeof(T)); }
    }
  }
}
