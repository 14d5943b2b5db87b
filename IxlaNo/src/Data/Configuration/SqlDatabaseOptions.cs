/*
 * XML-serializable options holding a list of index hints, each naming a Path, Table and Index;
 * each list entry serializes as an IndexHint element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IxlaNo.Data.Configuration
{
  [Serializable]
  public class SqlDatabaseOptions
  {
    [XmlArrayItem("IndexHint")]
    public List<SqlIndexHint> IndexHints { get; set; }
  }

  [Serializable]
  public class SqlIndexHint
  {
    public string Path { get; set; }
    public string Table { get; set; }
    public string Index { get; set; }
  }
}
