/*
 * Reflects a task type once, at construction, into MappedSqlColumn objects. It builds a dictionary
 * of all properties keyed by column name, plus ordered lists of the concrete properties split by
 * natural-key membership. It also records the type's table handle, natural-key flag and
 * serial-execution flag. GetTableInfo packages these into a MappedDatabaseTableInfo for the SQL
 * formatters.
 */
using System;
using System.Collections.Generic;
using IxlaNo.Reflection;

namespace IxlaNo.Tasks.Server
{
	public class MappedSqlDataProvider
	{
		private DatabaseTaskTableHandle _dbTaskTableHandle;

		private Dictionary<string, MappedSqlColumn> _columnNameDictionary = new Dictionary<string, MappedSqlColumn>();
		private List<MappedSqlColumn> _concreteColumns = new List<MappedSqlColumn>();
		private List<MappedSqlColumn> _naturalKeyedConcreteColumns = new List<MappedSqlColumn>();
		private List<MappedSqlColumn> _nonNaturalKeyedConcreteColumns = new List<MappedSqlColumn>();

		private Type _taskType;
		private bool _hasNaturalKey;
		private bool _requireSerialExecution;

		public MappedSqlDataProvider(Type taskType)
		{
			_taskType = taskType;
			var typeReflector = new TaskTypePropertyReflector(taskType);

			foreach (var attributes in typeReflector.GetAllProperties())
			{
				// Dictionary.Add throws ArgumentException if two properties share a column name.
				_columnNameDictionary.Add(attributes.ColumnName, MappedSqlColumn.Create(attributes));
			}

			foreach (var attributes in typeReflector.GetConcreteProperties())
			{
				// This is a second Create call, so concrete columns are separate instances from
				// the ones held in the dictionary.
				var column = MappedSqlColumn.Create(attributes);
				_concreteColumns.Add(column);
				// Each concrete column lands in exactly one of the two key lists.
				if (attributes.IsInNaturalKey)
				{
					_naturalKeyedConcreteColumns.Add(column);
				}
				else
				{
					_nonNaturalKeyedConcreteColumns.Add(column);
				}
			}

			_dbTaskTableHandle = new DatabaseTaskTableHandle(taskType);
			_hasNaturalKey = typeReflector.HasNaturalKey;
			_requireSerialExecution = typeReflector.RequireSerialExecution;
		}

		public MappedDatabaseTableInfo GetTableInfo()
		{
			// AllMappedSqlColumns is a fresh copy, but the other three lists are this provider's
			// own instances, so changes made to them through the info object show up here too.
			var mappedTable = new MappedDatabaseTableInfo()
			{
				DatabaseTableName = _dbTaskTableHandle.GetTableName(),
				AllMappedSqlColumns = new List<MappedSqlColumn>(GetAllMappedColumns()),
				ConcreteMappedSqlColumns = GetConcreteMappedColumns(),
				NaturalKeyedMappedSqlColumns = GetNaturalKeyedConcreteMappedColumns(),
				NonNaturalKeyedMappedSqlColumns = GetNonNaturalKeyedConcreteMappedColumns(),
				MappedType = _taskType
			};
			return mappedTable;
		}

		public MappedSqlColumn GetMappedColumn(string columnName)
		{
			// Throws KeyNotFoundException for a column name that is not mapped.
			return _columnNameDictionary[columnName];
		}

		public IEnumerable<MappedSqlColumn> GetAllMappedColumns()
		{
			return _columnNameDictionary.Values;
		}

		public List<MappedSqlColumn> GetConcreteMappedColumns()
		{
			return _concreteColumns;
		}

		public List<MappedSqlColumn> GetNaturalKeyedConcreteMappedColumns()
		{
			return _naturalKeyedConcreteColumns;
		}

		public List<MappedSqlColumn> GetNonNaturalKeyedConcreteMappedColumns()
		{
			return _nonNaturalKeyedConcreteColumns;
		}

		public DatabaseTaskTableHandle DatabaseTaskTableHandle
		{
			get { return _dbTaskTableHandle; }
		}

		public Type TaskType
		{
			get { return _taskType; }
		}

		public bool HasNaturalKey
		{
			get { return _hasNaturalKey; }
		}

		public bool RequireSerialExecution
		{
			get { return _requireSerialExecution; }
		}
	}
}
