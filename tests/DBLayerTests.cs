using System;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using Programer.DB;
using Xunit;

namespace Programer.Tests
{
    // Runs against the SQL Server stand-in that test.sh starts on STANDIN_PORT, and against SQLite
    // through unixODBC.
    public class DBLayerTests
    {
        private static void UseStandIn()
        {
            DBLayer.DBType = DatabaseType.SQLServerDB;
            DBLayer.ConnectionString = "Server=127.0.0.1," + Environment.GetEnvironmentVariable("STANDIN_PORT") + ";Database=test;User Id=sa;Password=x;Encrypt=false";
            DBLayer.DBConn = DBLayer.GetConnection();
        }

        private static void Run(string sql)
        {
            string sError = "";
            new DataTransaction().ExeNonQuery(sql, ref sError, "");
            Assert.Equal("OK", sError);
        }

        private static string Scalar(string sql)
        {
            string sError = "";
            return new DataTransaction().ExeScalar(sql, ref sError, "");
        }

        [Fact]
        public void ChooseDatabaseAndConnect()
        {
            UseStandIn();
            Assert.IsType<SqlConnection>(DBLayer.DBConn);
            DBLayer.DBConn.Open();
            Assert.Equal(ConnectionState.Open, DBLayer.DBConn.State);
            DBLayer.DBConn.Close();

            DBLayer.DBType = DatabaseType.ODBCDB;
            // The ODBC connection is only built here, never opened.
            Assert.IsType<OdbcConnection>(DBLayer.GetConnection());
        }

        [Fact]
        public void ExeScalarReturnsTextOrTheError()
        {
            UseStandIn();
            Run("CREATE TABLE Scalars (Id INT)");
            Run("INSERT INTO Scalars VALUES (1), (2)");
            string sError = "";
            DataTransaction dt = new DataTransaction();
            Assert.Equal("2", dt.ExeScalar("SELECT COUNT(*) FROM Scalars", ref sError, ""));
            Assert.Equal("OK", sError);
            Assert.Equal("", dt.ExeScalar("SELECT COUNT(*) FROM Missing", ref sError, ""));
            Assert.Contains("no such table: Missing", sError);
        }

        [Fact]
        public void ExeNonQueryReturnsRowsAffectedOrTheError()
        {
            UseStandIn();
            Run("CREATE TABLE Statements (Id INT)");
            string sError = "";
            DataTransaction dt = new DataTransaction();
            Assert.Equal(3, dt.ExeNonQuery("INSERT INTO Statements VALUES (1), (2), (3)", ref sError, ""));
            Assert.Equal("OK", sError);
            Assert.Equal(0, dt.ExeNonQuery("INSERT INTO Missing VALUES (1)", ref sError, ""));
            Assert.Contains("no such table: Missing", sError);
            Assert.Throws<SqlException>(() => dt.ExeNonQuery("DELETE FROM Missing", ""));
            Assert.Equal(2, dt.ExeNonQuery("DELETE FROM Statements WHERE Id > 1", ""));
        }

        [Fact]
        public void StoredProceduresTakeTypedParameters()
        {
            UseStandIn();
            Run("CREATE TABLE People (Id INT, Name NVARCHAR(50))");
            Run("CREATE PROCEDURE AddPerson @Id INT, @Name NVARCHAR(50) AS INSERT INTO People VALUES (@Id, @Name)");
            Run("CREATE PROCEDURE FindPeople @Id INT AS SELECT Id, Name FROM People WHERE Id >= @Id ORDER BY Id");
            string sError = "";
            DataTransaction dt = new DataTransaction();
            Assert.Equal(1, dt.ExeNonQuery("AddPerson", new[] { new Parameter("@Id", "INT", 0, "1"), new Parameter("@Name", "NVARCHAR", 50, "Ana") }, ref sError, ""));
            Assert.Equal("OK", sError);
            // STRING is accepted as a parameter type name alongside NVARCHAR, and the insert still
            // counts one row.
            Assert.Equal(1, dt.ExeNonQuery("INSERT INTO People VALUES (@Id, @Name)", CommandType.Text, new[] { new Parameter("@Id", "INT", 0, "2"), new Parameter("@Name", "STRING", 50, "Ivo") }, ref sError, ""));
            Assert.Equal(0, dt.ExeNonQuery("NoSuchProcedure", new Parameter[0], ref sError, ""));
            Assert.Contains("NoSuchProcedure", sError);

            using (DbDataReader reader = dt.DataReaderSPWS("FindPeople", new[] { new Parameter("@Id", "INT", 0, "2") }))
            {
                Assert.True(reader.Read());
                Assert.Equal("Ivo", reader["Name"]);
                Assert.False(reader.Read());
            }

            DataTable people = new DataTable();
            dt.DataAdapterDBWS("FindPeople", new[] { new Parameter("@Id", "INT", 0, "1") }, ref sError).Fill(people);
            Assert.Equal("OK", sError);
            Assert.Equal(2, people.Rows.Count);
            Assert.Equal(1L, people.Rows[0]["Id"]);
            Assert.Equal("Ana", people.Rows[0]["Name"]);
        }

        [Fact]
        public void KeyedTransactions()
        {
            UseStandIn();
            Run("CREATE TABLE Orders (Id INT)");
            string sError = "";
            DataTransaction dt = new DataTransaction();

            // The mode is stored under TransactionMode followed by the key, so this entry governs
            // calls made with key A until it is removed.
            DataTransaction.mySession["TransactionModeA"] = TransactionModes.All;
            dt.BeginTransaction("A");
            dt.ExeNonQuery("INSERT INTO Orders VALUES (1)", ref sError, "A");
            dt.ExeNonQuery("INSERT INTO Orders VALUES (2)", ref sError, "A");
            dt.RollBackTransaction("A");
            // Both inserts made under A are undone by the rollback, so the count is 0.
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM Orders"));
            dt.BeginTransaction("A");
            dt.ExeNonQuery("INSERT INTO Orders VALUES (1)", ref sError, "A");
            // While A's transaction is open, calls without the key fail: the scalar gives an empty
            // string and the insert of 9 gives 0, so 9 is never stored.
            Assert.Equal("", Scalar("SELECT COUNT(*) FROM Orders"));
            Assert.Equal(0, new DataTransaction().ExeNonQuery("INSERT INTO Orders VALUES (9)", ref sError, ""));
            dt.ExeNonQuery("INSERT INTO Orders VALUES (2)", ref sError, "A");
            dt.CommitTransaction("A");
            DataTransaction.mySession.Remove("TransactionModeA");
            Assert.Equal("2", Scalar("SELECT COUNT(*) FROM Orders"));

            DataTransaction.mySession["TransactionModeB"] = TransactionModes.OnePerOne;
            DataTransaction one = new DataTransaction();
            // OnePerOne gives each call under key B a transaction of its own: the second call
            // fails at Missing, so its insert of 4 is undone too, and with 1, 2, 3 and the later 5
            // the count comes to 4.
            Assert.Equal(1, one.ExeNonQuery("INSERT INTO Orders VALUES (3)", ref sError, "B"));
            Assert.Equal(0, one.ExeNonQuery("INSERT INTO Orders VALUES (4); INSERT INTO Missing VALUES (5)", ref sError, "B"));
            Assert.Contains("no such table: Missing", sError);
            DataTransaction.mySession.Remove("TransactionModeB");
            // Key C has no mode entry, and a plain insert with it still counts one row.
            Assert.Equal(1, one.ExeNonQuery("INSERT INTO Orders VALUES (5)", ref sError, "C"));
            Assert.Equal("4", Scalar("SELECT COUNT(*) FROM Orders"));
        }

        [Fact]
        public void ReadRows()
        {
            UseStandIn();
            Run("CREATE TABLE Rows (Id INT, Price REAL, Name NVARCHAR(20))");
            Run("INSERT INTO Rows VALUES (1, 2.5, 'pen'), (2, NULL, NULL)");
            DataTransaction dt = new DataTransaction();

            using (DbDataReader reader = dt.DataReaderSPWS("SELECT Id, Name FROM Rows ORDER BY Id"))
            {
                Assert.True(reader.Read());
                Assert.Equal("pen", reader.GetString(1));
                Assert.True(reader.Read());
                Assert.True(reader.IsDBNull(1));
            }
            // A failed query gives a null reader rather than throwing.
            Assert.Null(dt.DataReaderSPWS("SELECT * FROM Missing"));

            DataTable table = dt.ExecuteDataTable("SELECT * FROM Rows ORDER BY Id");
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(2.5, table.Rows[0]["Price"]);
            Assert.Equal(DBNull.Value, table.Rows[1]["Price"]);
            Assert.Null(dt.ExecuteDataTable("SELECT * FROM Missing"));

            Assert.Equal("pen", dt.ExecuteFirstRow("SELECT Name FROM Rows WHERE Id = 1")["Name"]);
            // ExecuteFirstRow gives null when no row matches.
            Assert.Null(dt.ExecuteFirstRow("SELECT Name FROM Rows WHERE Id = 3"));
        }

        [Fact]
        public void OdbcWithPositionalParameters()
        {
            DBLayer.DBType = DatabaseType.ODBCDB;
            // A new temporary file per run, so CREATE TABLE Items starts on an empty database.
            DBLayer.ConnectionString = "Driver=SQLite3;Database=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            DBLayer.DBConn = DBLayer.GetConnection();
            Run("CREATE TABLE Items (Id INTEGER, Name TEXT)");
            string sError = "";
            DataTransaction dt = new DataTransaction();
            // ODBC binds the ? markers by position, so the parameter names here, written without
            // @, are not matched against the SQL.
            Assert.Equal(1, dt.ExeNonQuery("INSERT INTO Items VALUES (?, ?)", CommandType.Text, new[] { new Parameter("Id", "INT", 0, "7"), new Parameter("Name", "VARCHAR", 20, "cup") }, ref sError, ""));
            Assert.Equal("OK", sError);
            Assert.Equal("1", dt.ExeScalar("SELECT COUNT(*) FROM Items", ref sError, ""));
            DataTable items = dt.ExecuteDataTable("SELECT Id, Name FROM Items");
            Assert.Equal("cup", items.Rows[0]["Name"]);
            // Convert.ToInt32 is used because the integer type the SQLite ODBC driver gives back
            // may differ from int.
            Assert.Equal(7, Convert.ToInt32(items.Rows[0]["Id"]));

            DataTransaction.mySession["TransactionModeO"] = TransactionModes.All;
            dt.BeginTransaction("O");
            Assert.Equal(1, dt.ExeNonQuery("INSERT INTO Items VALUES (8, 'pot')", ref sError, "O"));
            dt.RollBackTransaction("O");
            // Switching O to OnePerOne after the rollback lets the insert of 9 commit on its own;
            // with 7 kept and 8 rolled back, the count is 2.
            DataTransaction.mySession["TransactionModeO"] = TransactionModes.OnePerOne;
            Assert.Equal(1, dt.ExeNonQuery("INSERT INTO Items VALUES (9, 'jar')", ref sError, "O"));
            DataTransaction.mySession.Remove("TransactionModeO");
            Assert.Equal("2", dt.ExeScalar("SELECT COUNT(*) FROM Items", ref sError, ""));
        }
    }
}
