/*
 * Database access abstraction that creates connections and commands from a CommandWrapper and runs
 * them. The execute methods differ in result shape: an int, a scalar, a single row, or an array,
 * list or enumerable of rows. One form returns whatever a reader function builds from the whole
 * IDataReader. The general and list forms also have task-returning variants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace IxlaNo.Data
{
	public interface IDatabaseContext
	{
		DbConnection CreateConnection();
		
		DbCommand CreateCommand( CommandWrapper wrapper );

		int ExecuteNonQuery( CommandWrapper commandWrapper );

		T ExecuteSingleRow<T>( CommandWrapper commandWrapper, Func<IDataReader, T> rowReader );

		T[] ExecuteArray<T>( CommandWrapper commandWrapper, Func<IDataReader, T> rowReader );

		T Execute<T>( CommandWrapper commandWrapper, Func<IDataReader, T> reader );

		Task<T> ExecuteAsync<T>( CommandWrapper commandWrapper, Func<IDataReader, T> reader );

		List<T> ExecuteList<T>( CommandWrapper commandWrapper, Func<IDataReader, T> rowReader );

		Task<List<T>> ExecuteListAsync<T>( CommandWrapper commandWrapper, Func<IDataReader, T> rowReader );

		Object ExecuteScalar( CommandWrapper commandWrapper );

		IEnumerable<T> ExecuteEnumerable<T>( CommandWrapper command, Func<IDataReader, T> rowReader );
	}
}
