/*
 * Tests a data-access library: SQL Server and Oracle command building, retry handling, parsing
 * lambdas into column paths, natural-key stores, the SQL builder, sorting and partial loading,
 * paged-query merging and SQL type mapping. Small helper types defined here (an in-memory store, a
 * call recorder, a column renderer, attributed entity classes) are passed into library types so
 * the tests can observe what those types call and produce. SqliteStandInContext keeps the
 * library's SQL Server command building but runs commands against a temporary SQLite file.
 * MakeSqlException builds SqlExceptions with chosen error numbers; the retry tests and the
 * natural-key store tests both use it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using IxlaNo.Data;
using IxlaNo.Data.Configuration;
using IxlaNo.Data.Oracle;
using IxlaNo.Data.Oracle.Configuration;
using Xunit;

namespace Tests
{
    /// <summary>
    /// No SQL Server here: SqlDatabaseContext builds its commands, and a SQLite connection (Mono's
    /// Mono.Data.Sqlite) stands in for the server so DatabaseContextBase's execution and local
    /// transactions run.
    /// </summary>
    public class SqliteStandInContext : SqlDatabaseContext
    {
        /// <summary>
        /// The assembly-qualified suffix lets Type.GetType load the SQLite types by name at run
        /// time, so the project needs no compile-time reference to that library.
        /// </summary>
        private const string SqliteAssembly = ", Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
        /// <summary>
        /// Passing true makes GetType throw rather than return null, so a missing SQLite assembly
        /// fails when this class is first used instead of surfacing later as a null type.
        /// </summary>
        private static readonly Type SqliteConnectionType = Type.GetType("Mono.Data.Sqlite.SqliteConnection" + SqliteAssembly, true);
        private static readonly Type SqliteCommandType = Type.GetType("Mono.Data.Sqlite.SqliteCommand" + SqliteAssembly, true);
        /// <summary>
        /// Each instance gets its own file under the temp path, named with a GUID in "N" format (32
        /// hex digits, no dashes), so tests never share tables. Nothing here deletes the file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "ctx-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// The empty builder only satisfies the base constructor; the connection string it yields
        /// is never used, because CreateConnection is overridden.
        /// </summary>
        public SqliteStandInContext() : base(new SqlConnectionStringBuilder()) { }

        public override DbConnection CreateConnection()
        {
            // SQLite creates the database file at this path when the connection first opens.
            return (DbConnection)Activator.CreateInstance(SqliteConnectionType, "Data Source=" + _file);
        }

        public override DbCommand CreateCommand(CommandWrapper command)
        {
            // The base builds the real SqlCommand first, so command text and parameter naming are
            // the SQL Server ones under test; only execution moves to SQLite. The cast relies on
            // the base returning a SqlCommand.
            var sqlCommand = (SqlCommand)base.CreateCommand(command);
            var standIn = (DbCommand)Activator.CreateInstance(SqliteCommandType);
            standIn.CommandText = sqlCommand.CommandText;
            // Only each parameter's name and value are copied; the SqlDbType, Size and TypeName
            // that the base set are left behind.
            foreach (SqlParameter p in sqlCommand.Parameters)
            {
                var parameter = standIn.CreateParameter();
                parameter.ParameterName = p.ParameterName;
                parameter.Value = p.Value;
                standIn.Parameters.Add(parameter);
            }
            // The wrapper decides how connection assignment reaches the SQLite command; every
            // other member forwards to it.
            return new StandInCommand(standIn);
        }

        /// <summary>SqlCommand lets DbConnectionExtensions unbind the connection while its reader is open; SQLite does not, so that unbinding is ignored here.</summary>
        private class StandInCommand : DbCommand
        {
            /// <summary>
            /// The SQLite command that text, parameters, connection, transaction and execution all
            /// go through.
            /// </summary>
            private readonly DbCommand _inner;
            public StandInCommand(DbCommand inner) { _inner = inner; }
            public override string CommandText { get { return _inner.CommandText; } set { _inner.CommandText = value; } }
            /// <summary>
            /// These four properties live on the wrapper only and are never passed on, so a timeout
            /// or command type set by the caller has no effect on execution.
            /// </summary>
            public override int CommandTimeout { get; set; }
            public override System.Data.CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            /// <summary>
            /// A null assignment is dropped and the inner command keeps its connection; a non-null
            /// connection replaces it.
            /// </summary>
            protected override DbConnection DbConnection { get { return _inner.Connection; } set { if (value != null) _inner.Connection = value; } }
            protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }
            /// <summary>
            /// Transaction is forwarded, so commands run inside any transaction the context has
            /// begun on that connection.
            /// </summary>
            protected override DbTransaction DbTransaction { get { return _inner.Transaction; } set { _inner.Transaction = value; } }
            public override void Cancel() { _inner.Cancel(); }
            public override int ExecuteNonQuery() { return _inner.ExecuteNonQuery(); }
            public override object ExecuteScalar() { return _inner.ExecuteScalar(); }
            /// <summary>
            /// Prepare does nothing and is not forwarded.
            /// </summary>
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() { return _inner.CreateParameter(); }
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return _inner.ExecuteReader(behavior); }
        }
    }

    public class SqlDatabaseContextTests
    {
        /// <summary>
        /// Wraps a SQL string as a plain text command, the form every SqlDatabaseContext call here
        /// takes.
        /// </summary>
        private static CommandWrapper Text(string sql) { return new CommandWrapper(sql, System.Data.CommandType.Text); }

        [Fact]
        public void RetryTransactionRollsBackTheFailedAttemptAndCommitsTheRetry()
        {
            var db = new SqliteStandInContext();
            // The table is created before the retry starts, so it is still there after the failed
            // attempt is rolled back.
            db.ExecuteNonQuery(Text("create table task (id integer, name text)"));
            var attempts = 0;

            // The lambda runs once per attempt, and each attempt runs inside a Serializable
            // transaction that the retry helper manages.
            var result = RetryTransaction.Execute(db, IsolationLevel.Serializable, () =>
            {
                var insert = Text("insert into task (id, name) values (@id, @name)");
                // The pre-increment gives id 1 on the first attempt and id 2 on the second, so
                // whichever row remains after commit shows which attempt survived.
                insert.Parameters.Add("id", ++attempts);
                insert.Parameters.Add("name", "import");
                db.ExecuteNonQuery(insert);
                // A TimeoutException counts as retryable (see
                // ErrorNumbersDecideDuplicateKeysAndRetries), so the insert of id 1 is rolled back
                // and the lambda runs a second time.
                if (attempts == 1) throw new TimeoutException();
                return db.ExecuteList(Text("select id from task"), r => r.GetInt32(0));
            });

            // Only id 2 is read back inside the committed attempt, showing that the first
            // attempt's row did not persist.
            Assert.Equal(new[] { 2 }, result);
            // count(*) + 1 equals 2 only when exactly one row exists; SQLite hands integer results
            // back as long, hence 2L.
            Assert.Equal(2L, db.ExecuteScalar(Text("select count(*) + 1 from task")));
            Assert.Equal("import", db.ExecuteSingleRow(Text("select name from task"), r => r.ReadString("name")));
            // With no row matching id 7, ExecuteScalar is expected to give null rather than
            // DBNull.Value.
            Assert.Null(db.ExecuteScalar(Text("select name from task where id = 7")));
        }

        /// <summary>
        /// Each row gives a configuration, then the expected DataSource and IntegratedSecurity. Row
        /// two joins server, instance and port as server\instance,port and uses SQL login; row
        /// three shows that a password made only of whitespace still leads to integrated security
        /// despite a user name; the LocalDb row needs no server at all.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MsSql, "127.0.0.1", null, null, null, null, @"(local)", true)]
        [InlineData(DatabaseType.MsSql, "db01", "SALES", 1500, "app", "secret", @"db01\SALES,1500", false)]
        [InlineData(DatabaseType.MsSql, "db01", null, null, "app", " ", @"db01", true)]
        [InlineData(DatabaseType.LocalDb, null, null, null, null, null, @"(LocalDB)\IxlaNoLocalDb", true)]
        public void ConnectionStringsFollowTheConfiguration(DatabaseType type, string server, string instance, int? port, string user, string password, string dataSource, bool integrated)
        {
            var config = new DatabaseConfiguration { DatabaseType = type, Server = server, Instance = instance, Port = port, Name = "Tasks", UserName = user, Password = password };
            // Parsing the generated string back through SqlConnectionStringBuilder checks values
            // rather than the order or spelling of keywords.
            var builder = new SqlConnectionStringBuilder(new SqlDatabaseContext(config, minPoolSize: 5).ConnectionString);

            Assert.Equal(dataSource, builder.DataSource);
            Assert.Equal("Tasks", builder.InitialCatalog);
            Assert.Equal(integrated, builder.IntegratedSecurity);
            // Pool sizes are checked only for MsSql: the minPoolSize of 5 passed in, and an
            // expected maximum of 1000.
            if (type == DatabaseType.MsSql)
                Assert.Equal(new[] { 5, 1000 }, new[] { builder.MinPoolSize, builder.MaxPoolSize });
        }

        [Fact]
        public void CommandsCarryTypedParametersAndTableTypes()
        {
            var builder = new SqlBuilder("task", "t");
            builder.AddReturnColumn("t", "id");
            // 200 ids are expected to travel as a single structured parameter of table type
            // ListOfInt named Param1_, not as 200 scalar parameters.
            builder.AddInWhere("t", "id", Enumerable.Range(1, 200));
            var wrapper = builder.GetQuery();
            wrapper.Parameters.Add("short", "abc");
            // Expected sizes are 4000 for a short string, -1 (max) for the 5000-character one, and
            // the explicit 2 for code.
            wrapper.Parameters.Add("long", new string('x', 5000));
            wrapper.Parameters.Add("code", "ab", 2);
            // An untyped null and a null int? both become DBNull.Value; the typed overload still
            // sets SqlDbType.Int.
            wrapper.Parameters.AddObject("none", null);
            wrapper.Parameters.Add<int>("count", (int?)null);

            // Only CreateCommand is called and no connection is opened, so any DataSource will do.
            var command = (SqlCommand)new SqlDatabaseContext(new SqlConnectionStringBuilder { DataSource = "db01" }).CreateCommand(wrapper);
            var p = command.Parameters;

            // The @ prefix is added to parameter names when the command is built.
            Assert.Equal(SqlDbType.Structured, p["@Param1_"].SqlDbType);
            Assert.Equal("ListOfInt", p["@Param1_"].TypeName);
            Assert.Equal(new[] { 4000, -1, 2 }, new[] { p["@short"].Size, p["@long"].Size, p["@code"].Size });
            Assert.Equal(DBNull.Value, p["@none"].Value);
            Assert.Equal(SqlDbType.Int, p["@count"].SqlDbType);
            Assert.Equal(DBNull.Value, p["@count"].Value);
        }

        /// <summary>
        /// SqlException and SqlError have no public constructors, so this builds one through
        /// non-public members. It picks the SqlError constructor with the most parameters, puts the
        /// requested number into infoNumber, fills every other string with "x", other value types
        /// with their defaults and reference types with null, adds the error to a collection, and
        /// passes that collection to the internal CreateException factory.
        /// </summary>
        internal static SqlException MakeSqlException(int number)
        {
            // True permits the non-public parameterless constructor.
            var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            // Ordering by parameter count picks the fullest overload, the one expected to take
            // infoNumber.
            var ctor = typeof(SqlError).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).OrderByDescending(c => c.GetParameters().Length).First();
            var args = ctor.GetParameters().Select(pi => pi.Name == "infoNumber" ? number : pi.ParameterType == typeof(string) ? "x" : pi.ParameterType.IsValueType ? Activator.CreateInstance(pi.ParameterType) : null).ToArray();
            // The collection's Add method is internal, so it too is called through reflection.
            typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(errors, new[] { ctor.Invoke(args) });
            var create = typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null);
            return (SqlException)create.Invoke(null, new object[] { errors, "11.0" });
        }

        [Fact]
        public void ErrorNumbersDecideDuplicateKeysAndRetries()
        {
            // 2601 and 2627 are SQL Server's duplicate-key errors for a unique index and a unique
            // constraint; 547, a constraint conflict, must count as a foreign-key violation and
            // not as a duplicate key.
            Assert.True(SqlDatabaseContext.IsDuplicateKeyException(MakeSqlException(2601)));
            Assert.True(SqlDatabaseContext.IsDuplicateKeyException(MakeSqlException(2627)));
            Assert.False(SqlDatabaseContext.IsDuplicateKeyException(MakeSqlException(547)));
            Assert.True(SqlDatabaseContext.IsForeignKeyViolationException(MakeSqlException(547)));
            Assert.False(SqlDatabaseContext.IsDuplicateKeyException(new InvalidOperationException()));

            // Only deadlock victim errors (1205) and timeouts are retried; a duplicate key or a
            // non-SQL exception is not.
            Assert.True(RetryTransaction.ShouldRetryOn(MakeSqlException(1205)));
            Assert.True(RetryTransaction.ShouldRetryOn(new TimeoutException()));
            Assert.False(RetryTransaction.ShouldRetryOn(MakeSqlException(2601)));
            Assert.False(RetryTransaction.ShouldRetryOn(new InvalidOperationException()));

            // The first delay is expected between 1 and 1.1 seconds, and the delay for attempt 6
            // exactly 30 seconds.
            var first = RetryTransaction.GetNextDelay(1).TotalSeconds;
            Assert.InRange(first, 1.0, 1.1);
            Assert.Equal(30, RetryTransaction.GetNextDelay(6).TotalSeconds);
        }

        [Fact]
        public void ScopedRetryRepeatsSqlFailuresOnlyUpToTheLimit()
        {
            // A limit of 0 or 101 is rejected, while the limits of 1, 2 and 5 used below are
            // accepted.
            Assert.Throws<ArgumentException>(() => new RetryTransaction<int, int>(0, null, (db, i) => i, System.Transactions.IsolationLevel.ReadCommitted));
            Assert.Throws<ArgumentException>(() => new RetryTransaction<int, int>(101, null, (db, i) => i, System.Transactions.IsolationLevel.ReadCommitted));

            var calls = 0;
            // The delegate always deadlocks; with a limit of 2 it runs exactly twice, so the limit
            // counts total attempts, and the last SqlException is rethrown.
            var deadlocked = new RetryTransaction<int, int>(2, null, (db, i) => { calls++; throw MakeSqlException(1205); }, System.Transactions.IsolationLevel.ReadCommitted);
            Assert.Throws<SqlException>(() => deadlocked.Execute(1));
            Assert.Equal(2, calls);

            calls = 0;
            // A non-retryable exception ends the loop after the first call and is rethrown as it
            // is.
            var broken = new RetryTransaction<int, int>(5, null, (db, i) => { calls++; throw new InvalidOperationException(); }, System.Transactions.IsolationLevel.ReadCommitted);
            Assert.Throws<InvalidOperationException>(() => broken.Execute(1));
            Assert.Equal(1, calls);

            // With a limit of 1 and no failure, the delegate's result (2 * 2) is returned
            // directly.
            Assert.Equal(4, new RetryTransaction<int, int>(1, null, (db, i) => i * 2, System.Transactions.IsolationLevel.ReadCommitted).Execute(2));
        }
    }

    public class OracleDatabaseContextTests
    {
        [Fact]
        public void BuildsConnectionAndColonNamedTypedParameters()
        {
            var context = new OracleDatabaseContext(new OracleDatabaseConfiguration { TNSName = "ORCL", UserName = "scott", Password = "tiger" });
            // Oracle parameters are written with a colon prefix in the SQL text.
            var wrapper = new CommandWrapper("select * from task where id = :id and name = :name", System.Data.CommandType.Text);
            wrapper.Parameters.Add("id", 7L);
            wrapper.Parameters.Add<int>("ward", (int?)null);
            wrapper.Parameters.AddObject("name", null);

            var command = (OracleCommand)context.CreateCommand(wrapper);

            // Names get the colon prefix in the order they were added, including "ward", which the
            // SQL text never references.
            Assert.Equal(new[] { ":id", ":ward", ":name" }, command.Parameters.Cast<OracleParameter>().Select(p => p.ParameterName));
            // A long maps to OracleType.Number, a null int? to Int32, and an untyped null becomes
            // DBNull.Value.
            Assert.Equal(OracleType.Number, command.Parameters[0].OracleType);
            Assert.Equal(OracleType.Int32, command.Parameters[1].OracleType);
            Assert.Equal(DBNull.Value, command.Parameters[2].Value);
            var connection = new OracleConnectionStringBuilder(context.CreateConnection().ConnectionString);
            Assert.Equal(new[] { "ORCL", "scott" }, new[] { connection.DataSource, connection.UserID });

            // The same wrapper is reused, so the earlier three parameters were acceptable; adding
            // a float makes CreateCommand throw.
            wrapper.Parameters.Add("ratio", 0.5f);
            Assert.Throws<InvalidOperationException>(() => context.CreateCommand(wrapper));
        }
    }

    /// <summary>
    /// Table takes the table name and its key column. These attributed classes are the mapping that
    /// ParsedExpression and the sorting tests turn into column paths.
    /// </summary>
    [Table("ward", "id")]
    public class DbWard : IKeyedConcept<int>
    {
        [Column("id")] public int? ID { get; set; }
        [Column("name")] public string Name { get; set; }
    }

    [Table("doctor", "id")]
    public class DbDoctor : IKeyedConcept<int>
    {
        [Column("id")] public int? ID { get; set; }
        [Column("name")] public string Name { get; set; }
    }

    [Table("visit", "id")]
    public class DbVisit : IKeyedConcept<int>
    {
        [Column("id")] public int? ID { get; set; }
        /// <summary>
        /// Two-argument Column: the local ward_id column links to id on the ward table, rendered as
        /// "ward_id-&gt;(id)ward".
        /// </summary>
        [Column("ward_id", "id")] public DbWard Ward { get; set; }
    }

    [Table("patient", "id")]
    public class DbPatient : IKeyedConcept<int>
    {
        [Column("id")] public int? ID { get; set; }
        [Column("name")] public string Name { get; set; }
        [Column("ward_id", "id")] public DbWard Ward { get; set; }
        /// <summary>
        /// A to-many link from patient.id to visit.patient_id; the collection type makes it a many
        /// side.
        /// </summary>
        [Column("id", "patient_id")] public IEnumerable<DbVisit> Visits { get; set; }
        /// <summary>
        /// Five arguments route through the link table: patient.id to patientdoctors.patient_id,
        /// then patientdoctors.doctor_id to doctor.id, matching the path expected later.
        /// </summary>
        [Column("id", "patient_id", "patientdoctors", "doctor_id", "id")] public IEnumerable<DbDoctor> Doctors { get; set; }
        /// <summary>
        /// Nickname has no Column attribute and Alias is a field; the tests expect the first to
        /// fail when turned into columns and the second to fail at parse time.
        /// </summary>
        public string Nickname { get; set; }
        public string Alias;
    }

    /// <summary>The caller's renderer: puts rendered columns and joins into a SqlBuilder.</summary>
    public class SqlBuilderColumnRenderer : IColumnRenderer
    {
        public readonly SqlBuilder Builder;
        public SqlBuilderColumnRenderer(SqlBuilder builder) { Builder = builder; }
        /// <summary>
        /// The table name is ignored; the builder's own primary alias is always returned.
        /// </summary>
        public string SetPrimaryTableName(string tableName) { return Builder.PrimaryTableAlias; }

        public string AddJoinIfNotPresent(string existingTableAlias, string onExistingTableColumn, string newTableName, string onNewTableColumn, bool isToMany, JoinType joinType)
        {
            // The alias comes from both ends of the join, so asking for the same join twice yields
            // the same alias, and HasJoin keeps it from being added again.
            var alias = Builder.GetJoinAlias(existingTableAlias, onExistingTableColumn, newTableName, onNewTableColumn);
            if (!Builder.HasJoin(alias))
                Builder.AddJoin(newTableName, existingTableAlias, onNewTableColumn, onExistingTableColumn, joinType, alias);
            return alias;
        }
    }

    public class ParsedExpressionTests
    {
        [Fact]
        public void LambdasAndStringsBecomeColumnsAndCompiledExpressions()
        {
            var toOne = ParsedExpression.Parse((Expression<Func<DbPatient, string>>)(p => p.Ward.Name));
            var toMany = ParsedExpression.Parse((Expression<Func<DbPatient, IEnumerable<string>>>)(p => p.Visits.Select(v => v.Ward.Name)));
            var linked = ParsedExpression.Parse(typeof(DbPatient), "p => p.Doctors.Select(d => d.Name)");

            // Column paths print as table.column, and each hop as ->(target column)table, ending
            // in the selected column.
            Assert.Equal("patient.ward_id->(id)ward.name", toOne.ToColumns().Single().ToString());
            Assert.Equal("patient.id->(patient_id)visit.ward_id->(id)ward.name", toMany.ToColumns().Single().ToString());
            Assert.Equal("patient.id->(patient_id)patientdoctors.doctor_id->(id)doctor.name", linked.ToColumns().Single().ToString());
            // ToTableOrJoin stops at the final table and selects no column.
            Assert.Equal("patient.id->(patient_id)visit.ward_id->(id)ward", ParsedExpression.Parse((Expression<Func<DbPatient, IEnumerable<DbWard>>>)(p => p.Visits.Select(v => v.Ward))).ToTableOrJoin().ToString());
            // The string form is parsed against DbPatient, and its result type is worked out from
            // the body.
            Assert.Equal(typeof(IEnumerable<string>), linked.GetExpressionType());

            // The compiled delegate runs over in-memory objects, yielding each visit's ward name
            // in order.
            var fromString = ParsedExpression.ExpressionFromString<DbPatient, IEnumerable<string>>("p => p.Visits.Select(v => v.Ward.Name)").Compile();
            var patient = new DbPatient { Visits = new[] { new DbVisit { Ward = new DbWard { Name = "A" } }, new DbVisit { Ward = new DbWard { Name = "B" } } } };
            Assert.Equal(new[] { "A", "B" }, fromString(patient));
            // p.Ward is a single object, so the first (one) function is applied, not the many one.
            Assert.Equal("one", ParsedExpression.ApplyExpressionFromString<DbPatient, object, string>("p => p.Ward", one => "one", many => "many"));
            // ToString gives back the lambda's source text, not the column path.
            Assert.Equal("p => p.Ward.Name", toOne.ToString());
        }

        /// <summary>
        /// Cases: unknown member, an undeclared parameter name, trailing text after the body, and
        /// an inner lambda that reuses the outer name p.
        /// </summary>
        [Theory]
        [InlineData("p => p.Ward.Nope")]
        [InlineData("p => q.Name")]
        [InlineData("p => p.Name extra")]
        [InlineData("p => p.Visits.Select(p => p.Ward)")]
        public void MalformedStringsAreRejected(string text)
        {
            Assert.Throws<ExpressionParsingException>(() => ParsedExpression.Parse(typeof(DbPatient), text));
        }

        [Fact]
        public void UnmappedMembersAndWrongTypesAreReported()
        {
            // Nickname has no column mapping; p.Name ends at a column, so it cannot become a table
            // or join; Alias is a field; and a string body cannot be read as an int result.
            Assert.Throws<ExpressionToColumnsException>(() => ParsedExpression.Parse((Expression<Func<DbPatient, string>>)(p => p.Nickname)).ToColumns());
            Assert.Throws<ExpressionToColumnsException>(() => ParsedExpression.Parse((Expression<Func<DbPatient, string>>)(p => p.Name)).ToTableOrJoin());
            Assert.Throws<ExpressionParsingException>(() => ParsedExpression.Parse((Expression<Func<DbPatient, string>>)(p => p.Alias)));
            Assert.Throws<ExpressionParsingException>(() => ParsedExpression.ExpressionFromString<DbPatient, int>("p => p.Name"));
        }
    }

    /// <summary>
    /// The natural key of a clinic, compared by value on Code and Site.
    /// </summary>
    public class ClinicCode : IEquatable<ClinicCode>
    {
        /// <summary>
        /// MaxLengthValue 4 is the limit that DataTruncator and the natural-key comparison below
        /// cut Code down to.
        /// </summary>
        [Column("code", MaxLengthValue = 4)] public string Code { get; set; }
        [Column("site")] public string Site { get; set; }
        public bool Equals(ClinicCode other) { return other != null && Code == other.Code && Site == other.Site; }
        public override bool Equals(object obj) { return Equals(obj as ClinicCode); }
        /// <summary>
        /// Null parts hash as empty strings, so hashing never throws on an unset key.
        /// </summary>
        public override int GetHashCode() { return (Code ?? "").GetHashCode() ^ (Site ?? "").GetHashCode(); }
    }

    public class Clinic : IKeyedConcept<int>, INaturalKeyedConcept<ClinicCode>
    {
        public int? ID { get; set; }
        public ClinicCode Key { get; set; }
        [Column("name", MaxLengthValue = 3)] public string Name { get; set; }
        /// <summary>
        /// The natural key is the same object as Key.
        /// </summary>
        public ClinicCode NaturalKey { get { return Key; } }
    }

    /// <summary>The caller's inner store for the natural-key store, in memory.</summary>
    public class ClinicStore : INaturalKeyedStore<Clinic, int, ClinicCode>
    {
        /// <summary>
        /// Rows maps ID to stored clinic; Deleted records deleted IDs in order.
        /// </summary>
        public readonly Dictionary<int, Clinic> Rows = new Dictionary<int, Clinic>();
        public readonly List<int> Deleted = new List<int>();
        /// <summary>
        /// When set, every Persist throws this before touching Rows.
        /// </summary>
        public Exception FailPersistWith;
        /// <summary>
        /// Records the last directive passed to Query, so a test can inspect it.
        /// </summary>
        public PartialLoadingDirective<Clinic> LastDirective;

        public Clinic Get(int key) { Clinic c; return Rows.TryGetValue(key, out c) ? c : null; }
        /// <summary>
        /// Keys with no stored row are skipped, not returned as null.
        /// </summary>
        public List<Clinic> Get(IEnumerable<int> keys) { return keys.Where(Rows.ContainsKey).Select(k => Rows[k]).ToList(); }
        /// <summary>
        /// Linear scan using ClinicCode's value equality.
        /// </summary>
        public Clinic Get(ClinicCode key) { return Rows.Values.FirstOrDefault(c => key.Equals(c.Key)); }
        public List<Clinic> Get(IEnumerable<ClinicCode> keys) { return keys.Select(Get).Where(c => c != null).ToList(); }

        public MutationResult<int> Persist(Clinic t)
        {
            if (FailPersistWith != null) throw FailPersistWith;
            // Update only when the ID is set and already stored; an ID that is set but unknown is
            // added under that ID.
            var action = t.ID.HasValue && Rows.ContainsKey(t.ID.Value) ? ActionTaken.Update : ActionTaken.Add;
            // New IDs are Rows.Count + Deleted.Count + 1: an empty store gives 1, and with two
            // rows and one deletion the next is 4.
            var id = t.ID ?? Rows.Count + Deleted.Count + 1;
            // A copy is stored and the ID is not written back to t; callers learn the new ID only
            // from the result.
            Rows[id] = new Clinic { ID = id, Key = t.Key, Name = t.Name };
            return new MutationResult<int>(id, action, DateTime.UtcNow);
        }

        /// <summary>
        /// Clinics are persisted one by one, so a failure leaves earlier ones stored.
        /// </summary>
        public List<MutationResult<int>> Persist(IEnumerable<Clinic> ts) { return ts.Select(Persist).ToList(); }
        public MutationResult<int> Delete(int key) { Rows.Remove(key); Deleted.Add(key); return new MutationResult<int>(key, ActionTaken.Delete, DateTime.UtcNow); }
        /// <summary>
        /// ToList materializes the keys before any deletion begins.
        /// </summary>
        public List<MutationResult<int>> Delete(IEnumerable<int> keys) { return keys.ToList().Select(Delete).ToList(); }
        /// <summary>
        /// Filters are ignored and every stored row is returned.
        /// </summary>
        public List<Clinic> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<Clinic> loadingDirective) { LastDirective = loadingDirective; return Rows.Values.ToList(); }
        public PagedResult<Clinic> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<Clinic> loadingDirective, SortingDirective<Clinic> sortingDirective, int offset, int limit) { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Appends the name of each hook to a shared list as it is called, so tests can check both call
    /// order and count.
    /// </summary>
    public class RecordingProducer : IReferenceProducer
    {
        public readonly List<string> Calls;
        public RecordingProducer(List<string> calls) { Calls = calls; }
        public void ProduceNaturalKeyReferences() { Calls.Add("produce"); }
        public void BeforePersist() { Calls.Add("before"); }
        public void AfterPersist() { Calls.Add("after"); }
    }

    public class NaturalKeyStoreTests
    {
        /// <summary>
        /// The site defaults to "N", so codes differ only by their Code part.
        /// </summary>
        private static ClinicCode Code(string code, string site = "N") { return new ClinicCode { Code = code, Site = site }; }

        [Fact]
        public void ProducesByNaturalKeyComparingTruncatedKeys()
        {
            var inner = new ClinicStore();
            var calls = new List<string>();
            // The getter hands back one recorder per call, all writing into the same calls list.
            var adapter = new ProducingNaturalKeyedStoreAdapter<Clinic, int, ClinicCode>(inner) { ReferenceProducerGetter = items => new List<IReferenceProducer> { new RecordingProducer(calls) } };

            // Nothing is stored yet, so this is added and gets ID 1 (0 + 0 + 1).
            var created = adapter.Produce(new Clinic { Key = Code("ABCD"), Name = "North" });
            Assert.Equal(ActionTaken.Add, created.MutationResult.ActionTaken);
            Assert.Equal(1, created.Item.ID);
            // A Produce that persists runs the producer hooks in this order: produce, before,
            // after.
            Assert.Equal(new[] { "produce", "before", "after" }, calls);

            // The same key with no name finds the stored clinic: no action, existing ID 1.
            var found = adapter.Produce(new Clinic { Key = Code("ABCD") });
            Assert.Equal(ActionTaken.None, found.MutationResult.ActionTaken);
            Assert.Equal(1, found.Item.ID);

            // The stored code holds 4 characters: an over-long code submitted with the ID matches once truncated.
            var overLong = new Clinic { ID = 1, Key = Code("ABCDEF") };
            Assert.Equal(ActionTaken.None, adapter.Produce(overLong).MutationResult.ActionTaken);
            // The caller's object keeps its long code; truncation applies only to the copy used
            // for comparison.
            Assert.Equal("ABCDEF", overLong.Key.Code);

            // Two identical keys in one batch: the first is added as ID 2, the second finds it, so
            // only one row is stored.
            var batch = adapter.Produce(new[] { new Clinic { Key = Code("X") }, new Clinic { Key = Code("X") } });
            Assert.Equal(new[] { ActionTaken.Add, ActionTaken.None }, batch.Select(r => r.MutationResult.ActionTaken).ToArray());
            Assert.Equal(new int?[] { 2, 2 }, batch.Select(r => r.Item.ID));
            Assert.Equal(2, inner.Rows.Count);
            // Query with no directive passes an all-inclusive one to the inner store.
            Assert.True(adapter.Query(new IQueryFilter[0]).Count == 2 && inner.LastDirective.IsAllInclusive());
        }

        [Fact]
        public void ProduceRejectsConflictingKeysAndIDs()
        {
            var inner = new ClinicStore();
            var adapter = new ProducingNaturalKeyedStoreAdapter<Clinic, int, ClinicCode>(inner);
            adapter.Produce(new Clinic { Key = Code("A") });

            // Rejected: ID 1 with a different key; unknown ID 9 with an empty key; ID 9 with key
            // A, which belongs to ID 1; and an empty key with no ID.
            Assert.Throws<ProduceException>(() => adapter.Produce(new Clinic { ID = 1, Key = Code("B") }));
            Assert.Throws<ProduceException>(() => adapter.Produce(new Clinic { ID = 9, Key = new ClinicCode() }));
            Assert.Throws<ProduceException>(() => adapter.Produce(new Clinic { ID = 9, Key = Code("A") }));
            Assert.Throws<ProduceException>(() => adapter.Produce(new Clinic { Key = new ClinicCode() }));
            // An ID that exists with an empty key is accepted: the ID alone identifies the clinic.
            Assert.Equal(ActionTaken.None, adapter.Produce(new Clinic { ID = 1, Key = new ClinicCode() }).MutationResult.ActionTaken);

            // A duplicate-key SqlException (2601) from the inner store comes back as a
            // ProduceException holding it as InnerException; a timeout passes through unwrapped.
            inner.FailPersistWith = SqlDatabaseContextTests.MakeSqlException(2601);
            var duplicate = Assert.Throws<ProduceException>(() => adapter.Persist(new Clinic { Key = Code("A") }));
            Assert.IsType<SqlException>(duplicate.InnerException);
            inner.FailPersistWith = new TimeoutException();
            Assert.Throws<TimeoutException>(() => adapter.Persist(new Clinic { Key = Code("C") }));
        }

        [Fact]
        public void SnapshotDeletesMissingKeysAndPersistsTheRest()
        {
            var inner = new ClinicStore();
            var a = new Clinic { Key = Code("A") };
            var b = new Clinic { Key = Code("B") };
            // A and B get IDs 1 and 2.
            inner.Persist(new[] { a, b });
            var existing = inner.Rows.Values.ToList();

            // The snapshot keeps B (ID 2, renamed) and adds C; A is missing, so it must be
            // deleted.
            var results = inner.PersistSnapshot<Clinic, int, ClinicCode>(new List<Clinic> { new Clinic { ID = 2, Key = Code("B"), Name = "new" }, new Clinic { Key = Code("C") } }, existing);

            Assert.Equal(new[] { 1 }, inner.Deleted);
            // The returned list holds only the persist results, in input order: B updated, then C
            // added.
            Assert.Equal(new[] { ActionTaken.Update, ActionTaken.Add }, results.Select(r => r.ActionTaken).ToArray());
            Assert.Equal(new[] { "B", "C" }, inner.Rows.Values.Select(c => c.Key.Code).OrderBy(c => c));
        }

        [Fact]
        public void TruncatorCutsToDeclaredLengthsOnly()
        {
            // Code has 7 characters against a limit of 4, Site has no limit, and Name has 8
            // against a limit of 3.
            var clinic = new Clinic { Key = Code("ABCDEFG", "SOUTHWEST"), Name = "Northern" };
            var truncator = new DataTruncator();

            // A truncated copy of the key is returned; the clinic's own key is left unchanged, as
            // the next assertion checks.
            var key = truncator.GetNaturalKeyWithPropertiesTruncatedToMaxLength(clinic);
            Assert.Equal(new[] { "ABCD", "SOUTHWEST" }, new[] { key.Code, key.Site });
            Assert.Equal("ABCDEFG", clinic.Key.Code);

            // This overload truncates in place.
            truncator.TruncateAllPropertiesToMaxLength(clinic);
            Assert.Equal("Nor", clinic.Name);
            // The given value is assigned and truncated to Name's limit of 3.
            truncator.TruncatePropertyToMaxLength(clinic, c => c.Name, "Eastern");
            Assert.Equal("Eas", clinic.Name);

            // The limit is read from MaxLengthValue; a property without one gives null, and an
            // expression that is more than a plain property access is rejected.
            Assert.Equal(4, Schema.GetPropertyMaxLength<ClinicCode, string>(c => c.Code));
            Assert.Null(Schema.GetPropertyMaxLength<ClinicCode, string>(c => c.Site));
            Assert.Throws<ArgumentException>(() => Schema.GetPropertyMaxLength<ClinicCode, string>(c => c.Code.Trim()));
        }

        [Fact]
        public void SingularChildIsPersistedUnderTheExistingKeyAndDeletedWhenDropped()
        {
            var persisted = new List<int?>();
            var deleted = new List<int>();
            // Arguments: read the child, write its ID back onto the parent's child, persist it
            // (new children get ID 40), and delete by ID.
            var persister = new SingularChildConceptPersister<DbPatient, DbWard, int>(
                p => p.Ward, (p, id) => p.Ward.ID = id,
                w => { persisted.Add(w.ID); return new MutationResult<int>(w.ID ?? 40, w.ID.HasValue ? ActionTaken.Update : ActionTaken.Add, DateTime.UtcNow); },
                id => { deleted.Add(id); return new MutationResult<int>(id, ActionTaken.Delete, DateTime.UtcNow); });

            var fresh = new DbPatient { Ward = new DbWard() };
            // No existing parent: the ward is persisted as new and the returned ID 40 is written
            // back.
            persister.PrepareForPerist(fresh, null);
            Assert.Equal(40, fresh.Ward.ID);

            var existing = new DbPatient { Ward = new DbWard { ID = 7 } };
            var changed = new DbPatient { Ward = new DbWard { Name = "B" } };
            // The changed ward has no ID, yet it is persisted under the existing ward's ID 7, so
            // the persisted list records null then 7.
            persister.PrepareForPerist(changed, existing);
            persister.FollowUpPersist(changed, existing);
            // The new parent has no ward while the existing one had ward 7, so the follow-up
            // deletes 7.
            persister.FollowUpPersist(new DbPatient(), existing);

            Assert.Equal(new int?[] { null, 7 }, persisted);
            Assert.Equal(new[] { 7 }, deleted);
        }
    }

    public class SqlBuilderTests
    {
        /// <summary>
        /// Collapses whitespace runs to single spaces so generated SQL compares as one line.
        /// </summary>
        private static string Flat(string sql) { return System.Text.RegularExpressions.Regex.Replace(sql, @"\s+", " ").Trim(); }

        [Fact]
        public void BuildsPagedSelectWithJoinsGroupsTableParameterHintsAndIsolation()
        {
            var builder = new SqlBuilder("patient", "p");
            builder.AddJoin("visit", "p", "patient_id", "id", JoinType.Inner, "v");
            builder.AddJoin("note", "v", "visit_id", "id", JoinType.Left, "n");
            builder.AddReturnColumns("p", "id", "name");
            builder.AddReturnColumn("n", "text");
            // No partition columns; numbering follows p.name ascending.
            builder.AddRowNumberColumn("rownum", new TableColumn[0], new[] { new OrderByColumn("p", "name", OrderByType.Ascending) });
            builder.AddWhere("p", "site", "north");
            // The next two conditions go inside one parenthesized OR group.
            builder.StartWhereGroup(SqlBuilder.WhereGroupType.OR);
            builder.AddWhere("v", "ward", "A");
            builder.AddWhereIsNull("n", "id");
            builder.EndWhereGroup();
            // 151 values become one table parameter copied into the temp table #Param3_ with a
            // clustered index, whereas 150 stay scalar parameters in the next test.
            builder.AddInWhere("v", "id", Enumerable.Range(1, 151));
            builder.AddIndexHint("p", "IX_patient_site");
            builder.AddHint("v", "NOLOCK");
            // With an isolation level set, the query saves the session's level, switches to
            // SNAPSHOT, and the trailing IF/ELSE chain restores the saved level.
            builder.IsolationLevel = IsolationLevel.Snapshot;

            // Offset 20 and limit 10 keep rows whose rownum is from 21 to 30, and every row also
            // carries totalrows.
            var query = builder.GetPagedQuery(20, 10);
            var text = Flat(query.CommandText);

            Assert.StartsWith("DECLARE @originalisolationlevel int SELECT @originalisolationlevel = transaction_isolation_level FROM sys.dm_exec_sessions WHERE session_id = @@SPID SET TRANSACTION ISOLATION LEVEL SNAPSHOT " +
                "select * into #Param3_ from @Param3_ CREATE CLUSTERED INDEX [PK] ON #Param3_(id) ; with pagedquery as ( " +
                "SELECT p.[id], p.[name], n.[text], row_number() over ( order by p.[name] ASC) as rownum FROM dbo.patient AS p WITH( index( IX_patient_site ) ) " +
                "JOIN dbo.visit AS v WITH( NOLOCK ) ON v.patient_id = p.id LEFT JOIN dbo.note AS n ON n.visit_id = v.id " +
                "WHERE p.site = @Param1_ AND ( v.ward = @Param2_ OR n.id IS NULL ) AND v.id IN ( select id from #Param3_ ) ) " +
                "select *, (select count(*) from pagedquery) as totalrows from pagedquery where rownum >= @offset + 1 and rownum < @offset + 1 + @limit order by rownum if @originalisolationlevel = 1", text);
            Assert.EndsWith("ELSE IF @originalisolationlevel = 5 BEGIN SET TRANSACTION ISOLATION LEVEL SNAPSHOT END", text);

            // Parameters are numbered in the order they appear; offset and limit come last.
            Assert.Equal(new[] { "Param1_", "Param2_", "Param3_", "offset", "limit" }, query.Parameters.Select(p => p.Name));
            Assert.Equal(new object[] { "north", "A", 20, 10 }, query.Parameters.Where(p => p.Type != typeof(DataTable)).Select(p => p.Value));
            var table = (DataTable)query.Parameters["Param3_"].Value;
            Assert.Equal(151, table.Rows.Count);
            // The element type is recorded in ExtendedProperties["Type"] as int.
            Assert.Equal(typeof(int), table.ExtendedProperties["Type"]);

            // The next page takes its own offset.
            Assert.Equal(30, builder.GetPagedQuery(30, 10).Parameters["offset"].Value);
        }

        [Fact]
        public void InListsChooseParametersLiteralsTablesOrJoinsBySizeAndSettings()
        {
            // The expected text shows no alias and no dbo prefix for this form.
            var builder = new SqlBuilder("task", false);
            builder.AddReturnColumn("task", "id");
            // 150 values stay as 150 scalar parameters, Param1_ to Param150_.
            builder.AddInWhere("task", "id", Enumerable.Range(1, 150));
            // An empty NOT IN renders "0 = 0" and an empty IN renders "0 = 1", so empty lists add
            // no parameters and still yield valid SQL.
            builder.AddNotInWhere("task", "state", new int[0]);
            builder.AddInWhere("task", "kind", new string[0]);
            var text = Flat(builder.GetQuery().CommandText);
            Assert.Equal(150, builder.GetQuery().Parameters.Count);
            Assert.EndsWith("@Param149_, @Param150_ ) AND 0 = 0 AND 0 = 1", text);
            Assert.StartsWith("SELECT task.[id] FROM task WHERE task.id IN ( @Param1_, @Param2_,", text);

            // Literal mode writes the ints inline and quotes the Guid.
            var literal = new SqlBuilder("task", "t") { PreferLiteralsOverParameters = true };
            literal.AddReturnColumn("t", "id");
            literal.AddInWhere("t", "id", new[] { 3, 5 });
            literal.AddNotInWhere("t", "owner", new[] { Guid.Empty });
            Assert.Equal("SELECT t.[id] FROM dbo.task AS t WHERE t.id IN ( 3, 5 ) AND t.owner NOT IN ( '00000000-0000-0000-0000-000000000000' )", Flat(literal.GetQuery().CommandText));

            // With temp tables off and joins on, 151 values for IN become a join against the table
            // parameter, while NOT IN selects straight from its parameter.
            var joined = new SqlBuilder("task", "t") { UseTempTableForParameterTables = false, UseJoinForParameterTables = true };
            joined.AddReturnColumn("t", "id");
            joined.AddInWhere("t", "id", Enumerable.Range(1, 151).Select(i => (long?)i));
            joined.AddNotInWhere("t", "parent", Enumerable.Range(1, 151).Select(i => "p" + i));
            var query = joined.GetQuery();
            Assert.Equal("SELECT t.[id] FROM dbo.task AS t JOIN (select id from @Param1_) AS TableParam1_ ON TableParam1_.id = t.id WHERE t.parent NOT IN ( select id from @Param2_ )", Flat(query.CommandText));
            // long? elements give a long column in the table parameter.
            Assert.Equal(typeof(long), ((DataTable)query.Parameters["Param1_"].Value).Columns[0].DataType);
        }

        [Fact]
        public void EmptyGroupsStillSeparateTheNextCondition()
        {
            var builder = new SqlBuilder("patient", "p");
            builder.AddReturnColumn("p", "id");
            // An empty NOR group renders as NOT( 1 = 1 ); the AND group left open is closed at
            // GetQuery.
            builder.StartWhereGroup(SqlBuilder.WhereGroupType.NOR);
            builder.EndWhereGroup();
            builder.AddWhere("p", "name", "Smith");
            builder.StartWhereGroup(SqlBuilder.WhereGroupType.AND);
            builder.AddWhere("p", "age", 40, SqlComparisonOperator.GreaterThan);

            Assert.Equal("SELECT p.[id] FROM dbo.patient AS p WHERE NOT( 1 = 1 ) AND p.name = @Param1_ AND ( p.age > @Param2_ )", Flat(builder.GetQuery().CommandText));
            // With no group open, EndWhereGroup throws exactly System.Exception; Assert.Throws
            // requires that exact type.
            Assert.Throws<Exception>(() => builder.EndWhereGroup());
        }

        [Fact]
        public void RejectsUnknownTablesDuplicateAliasesAndUnusableIsolation()
        {
            var builder = new SqlBuilder("patient", "p");
            builder.AddJoin("visit", "p", "patient_id", "id");
            // Rejected: a join from an unknown alias, a repeat of an existing join, and a WHERE on
            // an unknown alias.
            Assert.Throws<InvalidOperationException>(() => builder.AddJoin("note", "x", "visit_id", "id"));
            Assert.Throws<InvalidOperationException>(() => builder.AddJoin("visit", "p", "patient_id", "id"));
            Assert.Throws<InvalidOperationException>(() => builder.AddWhere("x", "name", "Smith"));
            // Unspecified is refused, and the failed set leaves IsolationLevelIsSet false.
            Assert.Throws<InvalidOperationException>(() => builder.IsolationLevel = IsolationLevel.Unspecified);
            Assert.False(builder.IsolationLevelIsSet);
        }
    }

    public class SortingTests
    {
        [Fact]
        public void SortingDirectiveRendersIntoTheQueryThroughTheCallersRenderer()
        {
            // By moves into the Ward object, so the following Descending sorts on the ward's name.
            SortingDirective<DbPatient> directive = Sort.On<DbPatient>()
                .Ascending(p => p.Name)
                .By(p => p.Ward).Descending(w => w.Name);
            Assert.Equal("patient.name asc, patient.ward_id->(id)ward.name desc", directive.ToString());

            var builder = new SqlBuilder("patient", "patient");
            builder.ReturnAllTableColumns("patient");
            // Rendering through the renderer adds the ward join to the builder and returns columns
            // already carrying their aliases.
            foreach (var column in directive.Render(new SqlBuilderColumnRenderer(builder)))
                builder.AddOrderBy(column.TableColumn, column.Type);

            // The primary alias equals the table name, so no AS appears for patient.
            Assert.Equal("SELECT patient.* FROM dbo.patient JOIN dbo.ward AS ward ON ward.id = patient.ward_id ORDER BY patient.[name] ASC, ward.[name] DESC",
                System.Text.RegularExpressions.Regex.Replace(builder.GetQuery().CommandText, @"\s+", " ").Trim());
        }

        [Fact]
        public void SortColumnsAreDedupedComparedInOrderAndRejectConflicts()
        {
            // The repeated Ascending on Name is collapsed, leaving two columns.
            var byString = Sort.On<DbPatient>().By("p => p.Ward.Name", OrderByType.Descending).Ascending(p => p.Name).Ascending(p => p.Name).GetDirective();
            var byLambda = Sort.On<DbPatient>().Descending(p => p.Ward.Name).Ascending(p => p.Name).GetDirective();
            var reversed = Sort.On<DbPatient>().Ascending(p => p.Name).Descending(p => p.Ward.Name).GetDirective();

            Assert.Equal(2, byString.SortColumns.Count);
            // A string-built and a lambda-built directive with the same columns compare equal, but
            // column order matters.
            Assert.Equal(byLambda, byString);
            Assert.NotEqual(byLambda, reversed);
            // The same column with opposite directions throws, and a directive with no columns
            // cannot be built.
            Assert.Throws<InvalidOperationException>(() => Sort.On<DbPatient>().Ascending(p => p.Name).Descending(p => p.Name));
            Assert.Throws<ArgumentNullException>(() => Sort.On<DbPatient>().GetDirective());

            // ToNumeric wraps the rendered column in CAST(... AS Numeric).
            var numeric = Sort.On<DbPatient>().By(p => p.Name, OrderByType.Ascending, SortColumnFunction.ToNumeric).GetDirective();
            Assert.Equal("CAST(patient.[name] AS Numeric) ASC", numeric.Render(new SqlBuilderColumnRenderer(new SqlBuilder("patient"))).Single().FormatColumn());
        }

        [Fact]
        public void PartialLoadingDirectivesIncludeExcludeMergeAndCover()
        {
            var builder = new PartialLoadingDirectiveBuilder<DbPatient>();
            // All-exclusive: only what is included afterwards is loaded.
            builder.SetAllExclusive();
            builder.Include(p => p.Name);
            // Including a member of Ward makes Ward itself loadable, yet only its Name inside it.
            builder.GetSubObjectDirectiveBuilder(p => p.Ward).Include(w => w.Name);
            var nameAndWardName = builder.GetDirective();

            Assert.True(nameAndWardName.ShouldLoad(p => p.Name));
            Assert.True(nameAndWardName.ShouldLoad(p => p.Ward));
            Assert.False(nameAndWardName.ShouldLoad(p => p.Visits));
            Assert.True(nameAndWardName.GetSubObjectLoadingDirective(p => p.Ward).ShouldLoad(w => w.Name));
            Assert.False(nameAndWardName.GetSubObjectLoadingDirective(p => p.Ward).ShouldLoad(w => w.ID));

            var allButVisits = new PartialLoadingDirectiveBuilder<DbPatient>();
            // The builder starts all-inclusive, so this loads everything except Visits.
            allButVisits.Exclude(p => p.Visits);
            var withoutVisits = allButVisits.GetDirective();
            var all = new PartialLoadingDirective<DbPatient>();

            // Everything but Visits covers Name and Ward.Name, not the reverse; merging the two
            // gives the larger set.
            Assert.True(withoutVisits.IsSupersetOf(nameAndWardName));
            Assert.False(nameAndWardName.IsSupersetOf(withoutVisits));
            Assert.True(all.IsSupersetOf(withoutVisits));
            Assert.True(nameAndWardName.Merge(withoutVisits).IsEquivalent(withoutVisits));
            // A builder seeded from a directive reproduces an equivalent directive.
            Assert.True(new PartialLoadingDirectiveBuilder<DbPatient>(nameAndWardName).GetDirective().IsEquivalent(nameAndWardName));
        }
    }

    public class PagedQueryTests
    {
        private class Row : IKeyedConcept<int>
        {
            public int? ID { get; set; }
            public string Name;
        }

        private class NameSort : IMergedSort<Row, Row>
        {
            /// <summary>
            /// Compares by ordinal Name only; both directive builders are ignored.
            /// </summary>
            public Func<Row, Row, int> CreateCompare(SortingDirectiveBuilder<Row> first, SortingDirectiveBuilder<Row> second)
            {
                return (x, y) => string.CompareOrdinal(x.Name, y.Name);
            }
        }

        /// <summary>
        /// Pages through a list and logs each call as name, offset, "+", limit, for example "N0+5".
        /// </summary>
        private static PagedQueryMerger<Row, Row, Row>.QueryItemsDelegate<Row> Source(List<Row> rows, List<string> log, string name)
        {
            return (offset, limit) =>
            {
                log.Add(name + offset + "+" + limit);
                return new PagedResult<Row> { Results = rows.Skip(offset).Take(limit).ToList(), TotalRows = rows.Count, Offset = offset, Limit = limit };
            };
        }

        private static Row R(int id, string name) { return new Row { ID = id, Name = name }; }

        [Fact]
        public void MergesTwoSortedSourcesIntoStablePagesWithoutDuplicates()
        {
            var north = new List<Row> { R(1, "Ann"), R(3, "Cid"), R(5, "Eve") };
            var south = new List<Row> { R(2, "Bob"), R(3, "Cid"), R(6, "Fay") };
            var log = new List<string>();
            // Grouping by ID and keeping the first makes Cid (ID 3, in both lists) resolve to one
            // object.
            var byId = north.Concat(south).GroupBy(r => r.ID.Value).ToDictionary(g => g.Key, g => g.First());
            var compare = MergedSortHelper.CreateCompare(new[] { new NameSort() }, Sort.On<Row>(), Sort.On<Row>());
            var merger = new PagedQueryMerger<Row, Row, Row>(Source(north, log, "N"), Source(south, log, "S"), r => r, r => r, compare, 5);
            var handler = new PagedQueryHandler<Row, int>(merger.QueryMoreItems, ids => ids.Select(id => byId[id]).ToList(), 5);

            // Ann, Cid, Eve merged with Bob, Cid, Fay gives Ann, Bob, Cid, Eve, Fay: the second
            // Cid is dropped.
            var first = handler.Query(0, 3);
            var second = handler.Query(3, 3);
            north.Insert(0, R(9, "Aaron"));                      // a later change does not shift pages already seen
            var again = handler.Query(0, 3);

            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, first.Results.Select(r => r.Name));
            Assert.Equal(new[] { "Eve", "Fay" }, second.Results.Select(r => r.Name));
            // Aaron does not appear: the first page is served again from the IDs already gathered.
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, again.Results.Select(r => r.Name));
            // Five distinct rows, since the duplicate Cid is counted once.
            Assert.Equal(5, second.TotalRows);
            Assert.Equal(first.QueryID, second.QueryID);
        }

        [Fact]
        public void MergerBreaksTiesTowardsTheFirstSourceAndAppliesDirection()
        {
            var log = new List<string>();
            // ApplyDirection reverses the comparer for a descending sort.
            var descending = MergedSortHelper.ApplyDirection<Row, Row>((x, y) => string.CompareOrdinal(x.Name, y.Name), OrderByType.Descending);
            var merger = new PagedQueryMerger<Row, Row, Row>(
                Source(new List<Row> { R(1, "B"), R(2, "A") }, log, "N"), Source(new List<Row> { R(3, "B"), R(4, "A") }, log, "S"),
                r => r, r => r, descending, 5);

            // Descending by name: the two B rows tie and the first source's ID 1 comes before ID
            // 3, then A gives 2 before 4.
            Assert.Equal(new int?[] { 1, 3, 2, 4 }, merger.QueryMoreItems(10).Item1.Select(r => r.ID));
            // A request for zero items is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => merger.QueryMoreItems(0));
        }

        [Fact]
        public void HandlerRefusesSkipsChangedDataAndRunsOfDuplicates()
        {
            var rows = Enumerable.Range(1, 10).Select(i => R(i, "n" + i)).ToList();
            var total = 10;
            Func<int, int, PagedResult<Row>> page = (offset, limit) => new PagedResult<Row> { Results = rows.Skip(offset).Take(limit).ToList(), TotalRows = total };
            var missing = new HashSet<int>();
            // IDs in missing are left out, so removing one makes a known row vanish.
            PagedQueryHandler<Row, int>.GetItemsDelegate get = ids => rows.Where(r => ids.Contains(r.ID.Value) && !missing.Contains(r.ID.Value)).ToList();

            var handler = new PagedQueryHandler<Row, int>((o, l) => page(o, l), get, 2);
            // Jumping to offset 5 before anything has been read is refused, while offset 2 with
            // limit 2 is allowed.
            Assert.Throws<PagedQuerySkipTooFarException>(() => handler.Query(5, 2));
            Assert.Equal(new int?[] { 3, 4 }, handler.Query(2, 2).Results.Select(r => r.ID));
            // Limit 10 at offset 6 returns only the four remaining rows.
            Assert.Equal(new int?[] { 7, 8, 9, 10 }, handler.Query(6, 10).Results.Select(r => r.ID));
            var pastEnd = handler.Query(12, 2);
            // Past the end, offset is clamped to the total of 10 and limit to 0, with no rows.
            Assert.Equal(new[] { 10, 10, 0, 0 }, new[] { pastEnd.TotalRows, pastEnd.Offset, pastEnd.Limit, pastEnd.Results.Count });
            missing.Add(1);
            // Re-reading page 0 without row 1 reports modified data and marks the handler invalid,
            // so later pages throw as well.
            Assert.Throws<PagedQueryDataModifiedException>(() => handler.Query(0, 2));
            Assert.True(handler.Invalid);
            Assert.Throws<PagedQueryDataModifiedException>(() => handler.Query(2, 2));

            var grown = new PagedQueryHandler<Row, int>((o, l) => page(o, l), get, 2);
            grown.Query(0, 2);
            total = 11;
            // The total changing from 10 to 11 between calls counts as modified data.
            Assert.Throws<PagedQueryDataModifiedException>(() => grown.Query(2, 2));

            total = 10;
            var same = R(1, "same");
            var repeats = new PagedQueryHandler<Row, int>((o, l) => new PagedResult<Row> { Results = Enumerable.Repeat(same, l).ToList(), TotalRows = 10 }, get, 2);
            // Every page repeats the same row, so no new IDs appear and the handler throws instead
            // of fetching forever.
            Assert.Throws<PagedQueryTooManyMissesException>(() => repeats.Query(0, 4));
        }
    }

    public class SqlTypeTests
    {
        /// <summary>
        /// Rows give a declaration, then the expected type, length and max flag; square brackets
        /// and upper case are accepted.
        /// </summary>
        [Theory]
        [InlineData("nvarchar(50)", SqlDbType.NVarChar, 50, false)]
        [InlineData("[varbinary](max)", SqlDbType.VarBinary, int.MaxValue, true)]
        [InlineData("datetime2", SqlDbType.DateTime2, 0, false)]
        [InlineData("INT", SqlDbType.Int, 0, false)]
        public void ParsesDeclarations(string declaration, SqlDbType type, int length, bool isMax)
        {
            var parsed = SqlType.Parse(declaration, true);
            // HasLength should be true exactly when a length is given; (max) reports int.MaxValue;
            // IsNullable follows the true passed to Parse.
            Assert.Equal(new object[] { type, length, isMax, length != 0, true }, new object[] { parsed.SqlDbType, parsed.Length, parsed.IsMaxLength, parsed.HasLength, parsed.IsNullable });
        }

        [Fact]
        public void MapsClrAndSqlTypesBothWays()
        {
            // number(5) is not a SQL Server type, so parsing fails; MAX in upper case is also
            // accepted.
            Assert.Throws<InvalidOperationException>(() => SqlType.Parse("number(5)"));
            Assert.True(SqlType.Parse("nvarchar(MAX)").IsMaxLength);

            // Nullable int maps to Int; DataTable maps to Structured; byte[] has a sized type
            // while int has none; TimeSpan is unmapped.
            Assert.Equal(SqlDbType.Int, SqlTypeMapper.GetSqlType(typeof(int?)));
            Assert.Equal(SqlDbType.Structured, SqlTypeMapper.GetSqlType(typeof(DataTable)));
            Assert.Equal(SqlDbType.VarBinary, SqlTypeMapper.GetSqlTypeWithLength(typeof(byte[])));
            Assert.Throws<InvalidOperationException>(() => SqlTypeMapper.GetSqlTypeWithLength(typeof(int)));
            Assert.Throws<InvalidOperationException>(() => SqlTypeMapper.GetSqlType(typeof(TimeSpan)));

            // Nullability picks int? or int; nullable nvarchar gives SqlString, and varbinary
            // gives byte[].
            Assert.Equal(typeof(int?), SqlTypeMapper.GetClrType(SqlType.Parse("int", true)));
            Assert.Equal(typeof(int), SqlTypeMapper.GetClrType(SqlType.Parse("int")));
            Assert.Equal(typeof(System.Data.SqlTypes.SqlString), SqlTypeMapper.GetClrType(SqlType.Parse("nvarchar(20)", true)));
            Assert.Equal(typeof(byte[]), SqlTypeMapper.GetClrType(SqlType.Parse("varbinary(max)", true)));
            // Table types are named ListOf plus the element type; short has no table type.
            Assert.Equal("ListOfGuid", SqlTypeMapper.GetTableType(typeof(Guid)));
            Assert.Null(SqlTypeMapper.GetTableType(typeof(short)));

            // Each * wildcard becomes SQL's %.
            Assert.Equal("Smi%th%", new SqlRegExConverter().GetSqlRegEx("Smi*th*"));
        }
    }
}
