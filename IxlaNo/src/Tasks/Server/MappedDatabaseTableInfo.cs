/*
 * Holds a snapshot of one mapped table: its name, the mapped type, and its columns split into all,
 * concrete, natural-key and non-natural-key lists. MappedSqlDataProvider.GetTableInfo fills it and
 * the MappedDatabaseTableFormatter methods read it. Every property is a plain settable field with
 * no validation, so a list that is never assigned stays null.
 */
using System;
using System.Collections.Generic;

namespace IxlaNo.Tasks.Server
{
	public class MappedDatabaseTableInfo
	{
		string _databaseTableName;

		List<MappedSqlColumn> _allMappedSqlColumns;
		List<MappedSqlColumn> _concreteMappedSqlColumns;
		List<MappedSqlColumn> _naturalKeyedMappedSqlColumns;
		List<MappedSqlColumn> _nonNaturalKeyedMappedSqlColumns;
		Type _mappedType;

		public string DatabaseTableName
		{
			get { return _databaseTableName; }
			set { _databaseTableName = value; }
		}

		public List<MappedSqlColumn> AllMappedSqlColumns
		{
			get { return _allMappedSqlColumns; }
			set { _allMappedSqlColumns = value; }
		}

		public List<MappedSqlColumn> ConcreteMappedSqlColumns
		{
			get { return _concreteMappedSqlColumns; }
			set { _concreteMappedSqlColumns = value; }
		}

		public List<MappedSqlColumn> NaturalKeyedMappedSqlColumns
		{
			get { return _naturalKeyedMappedSqlColumns; }
			set { _naturalKeyedMappedSqlColumns = value; }
		}

		public List<MappedSqlColumn> NonNaturalKeyedMappedSqlColumns
		{
			get { return _nonNaturalKeyedMappedSqlColumns; }
			set { _nonNaturalKeyedMappedSqlColumns = value; }
		}

		public Type MappedType
		{
			get { return _mappedType; }
			set { _mappedType = value; }
		}
	}
}
