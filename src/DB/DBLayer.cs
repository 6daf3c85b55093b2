/*
 * Runs SQL text and stored procedures against SQL Server, OLE DB or ODBC, picking the provider's
 * command, parameter and adapter classes from the static DBLayer.DBType on every call. Most
 * DataTransaction methods work on the single static connection in DBLayer.DBConn, opening it for
 * one call and closing it again, while DataAdapterDBWS(string) builds a fresh connection from
 * DBLayer.ConnectionString. Transactions are tracked in the static mySession table under entry
 * names that end in a caller-chosen key, so BeginTransaction, ExeNonQuery and CommitTransaction or
 * RollBackTransaction must be given the same key. Parameters arrive as Parameter objects with
 * string values and GetParameter turns them into provider parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Collections;
using System.Data.Common;

namespace Programer.DB
{
    /// <summary>
    /// Tipovi podrzanih baza podataka.
    /// </summary>
    public enum DatabaseType
    {
        /// <summary> Access Database tipa .mdb ili .accdb  ipak jednostavno povezivanje sa OLE DB </summary>
        OLEDB = 0,
        /// <summary> SQL server </summary>
        SQLServerDB = 1,
        /// <summary> ODBC konekcija </summary>
        ODBCDB = 2
    }

    public enum PreferenceServer { Master, Slave }

    /// <summary>
    /// Nacini rada transakcija.
    /// </summary>
    public enum TransactionModes
    {
        /// <summary> Nema transakcije   </summary>
        None = 0,
        /// <summary> svaka ExecNonQuery uradi kao Begin Commit na SQL Serveru</summary>
        OnePerOne = 1,
        /// <summary> Sve uradi sa jednom konekcijom kao na SQL serveru Begin i Commit </summary>
        All
    }
    public static class DBLayer
    {
        /// <summary>
        /// Read only by DBLayer.GetConnection, so it has to be set before that call; each
        /// connection created there is built from the value current at that moment.
        /// </summary>
        public static string ConnectionString = "";
        /// <summary>
        /// Decides the provider classes everywhere, and must match the real class of DBConn,
        /// because DataAdapterDBWS with a stored procedure casts DBConn to that provider's
        /// connection class and fails with InvalidCastException otherwise.
        /// </summary>
        public static DatabaseType DBType = DatabaseType.SQLServerDB;
        /// <summary>
        /// The one connection object DataTransaction shares across all its methods and instances;
        /// it starts null, so it has to be assigned, for example from GetConnection, before any
        /// DataTransaction call.
        /// </summary>
        public static DbConnection DBConn = null;
        /// <summary>
        /// Returns a new, unopened connection on each call; a DBType value outside the three cases,
        /// such as (DatabaseType)3, returns null.
        /// </summary>
        public static DbConnection GetConnection()
        {
            switch (DBType)
            {
                case DatabaseType.OLEDB: return new OleDbConnection(ConnectionString);    
                case DatabaseType.SQLServerDB: return new SqlConnection(ConnectionString);
                case DatabaseType.ODBCDB: return new OdbcConnection(ConnectionString);    
                default: return null;
            }
        }
    }

    /// <summary>
	/// Class is used for Common methods for manipulate with all suported Databases.
	/// </summary>
	public class DataTransaction
	{
		#region Data Members
        /// <summary>
        /// Cuva konekcije, transakcije i nacin rada transakcija po kljucu
        /// </summary>
        public static Hashtable mySession = new Hashtable();
		// Holds the connection object
        private DbConnection myConnection;

        // Holds the Transaction object 
        private DbTransaction myTransaction;

        // Holds the TransactionMode of the current component
        private TransactionModes transactionMode;

		#endregion

        #region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public DataTransaction()
		{
		}
		#endregion
	
        #region Methods


        #region ExeScalar
        /// <summary>
        /// Returns the first column of the first row as text with "OK" in sError, or "" with the
        /// exception message in sError; nothing is thrown to the caller. A DBNull result gives ""
        /// with "OK", while a query with no rows makes ExecuteScalar return null, so ToString
        /// throws and the result is "" with that message.
        /// </summary>
        public string ExeScalar(string strSProc, CommandType ct, Parameter[] parameter,ref String sError, string key)
        {
            // The connection must already be created in DBLayer.DBConn; if it is null, or already
            // open in another call, Open fails, the message goes to sError and the connection is
            // left as it was.
            myConnection = GetConnection();
            // Only a connection opened by this call is closed later, so when Open fails because
            // the shared connection is already open, for example under another key's transaction,
            // that connection is left open.
            bool opened = false;
            try
            {
                myConnection.Open();
                opened = true;
                string retVal;
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand();
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand();
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand();
                        break;
                }
                // An unknown DBType leaves cmd null, so this line throws NullReferenceException,
                // which the general catch turns into "" and an error message.
                cmd.Connection = myConnection;
                cmd.CommandType = ct;
                cmd.CommandText = strSProc;
                FillParameter(cmd, parameter);
                retVal = (cmd.ExecuteScalar().ToString());
                sError= "OK";
                myConnection.Close();
                return retVal;
            }
            catch (SqlException ex)
            {
                sError = ex.Message;
                if (opened) myConnection.Close();
                return "";
            }
            catch (Exception eex)
            {
                sError = eex.Message;
                if (opened) myConnection.Close();
                return "";
            }
            finally
            {
                if (opened) myConnection.Close();
            }
        }
        /// <summary>
        /// Plain SQL text with no parameters; errors come back in sError as in the full overload.
        /// </summary>
        public string ExeScalar(string strSProc,ref String sError, string key)
        {
            return ExeScalar(strSProc, CommandType.Text, null,ref sError, key);
        }
        #endregion

        #region ExecNonQuery 
        /// <summary>
        /// Returns the affected row count with "OK" in sError, or the exception message in sError
        /// with no exception thrown. The branch is chosen from the value stored under
        /// "TransactionMode" + key, which none of these methods writes, so the caller stores it in
        /// mySession beforehand.
        /// </summary>
        public int ExeNonQuery(string strSProc, CommandType ct, Parameter[] parameter, ref string sError, string key)
        {
            // A session in mode All reuses the connection and transaction stored under this key,
            // so BeginTransaction must have been called with the same key first.
            if (mySession["TransactionMode" + key] != null && (TransactionModes)mySession["TransactionMode" + key] == TransactionModes.All)
            {
                
                myTransaction = ((DbTransaction)mySession["Transaction" + key]);
                transactionMode = (TransactionModes)mySession["TransactionMode" + key];
                myConnection = ((DbConnection)mySession["Connection" + key]);
            }
            else if (mySession["TransactionMode" + key] != null && (TransactionModes)mySession["TransactionMode" + key] == TransactionModes.OnePerOne)
            {
                
                transactionMode = (TransactionModes)mySession["TransactionMode" + key];
                // BeginTransaction opens the shared connection and also assigns myConnection,
                // which the command takes at the Connection assignment below; the mode entry stays
                // in mySession, so every call in this mode begins, and then ends, its own
                // transaction.
                BeginTransaction(key);
                myTransaction = (DbTransaction)mySession["Transaction" + key];                
            }
            else
            {
                // With no mode entry for the key, or mode None, the statement runs on the shared
                // connection, opened and closed within this call.
                transactionMode = TransactionModes.None;
                myConnection = GetConnection();
            }

            int returnValue = 0;
            bool opened = false;
            try
            {
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand();
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand();
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand();
                        break;
                }
                cmd.Connection = myConnection;
                cmd.CommandType = ct;
                cmd.CommandText = strSProc;
                this.FillParameter(cmd, parameter);
                if (transactionMode == TransactionModes.All)
                {
                    // A command on a connection with a pending transaction has to carry that
                    // transaction, and the connection is already open from BeginTransaction, so it
                    // is not opened here.
                    cmd.Transaction = myTransaction;
                }
                else if (transactionMode == TransactionModes.OnePerOne)
                {
                    cmd.Transaction = myTransaction;
                    
                }
                else if (transactionMode == TransactionModes.None)
                {
                    // Open throws if the shared connection is already open, for example while a
                    // reader from DataReaderSPWS is still open; opened then stays false and the
                    // connection is not closed.
                    myConnection.Open();
                    opened = true;
                }
                returnValue = cmd.ExecuteNonQuery();
                sError = "OK";
                
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    // CommitTransaction also closes the connection and removes the Connection and
                    // Transaction entries for the key.
                    CommitTransaction(key);
                }
                else if (transactionMode == TransactionModes.None)
                {
                    myConnection.Close();
                }
                // In mode All the connection stays open and the transaction uncommitted; the
                // caller ends it with CommitTransaction or RollBackTransaction and the same key.
                return returnValue;
            }
            catch (SqlException ex)
            {
                sError = ex.Message;
                // In mode All nothing is rolled back or closed on failure; the session transaction
                // stays open for the caller to commit or roll back.
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    RollBackTransaction(key);
                }
                else if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
                // The value is 0 unless the failure came after ExecuteNonQuery, in
                // CommitTransaction for example, in which case the count is returned along with
                // the error message.
                return returnValue;
            }
            catch (Exception eex)
            {
                sError = eex.Message;
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    RollBackTransaction(key);
                }
                else if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
                return returnValue;
            }
            finally
            {
                if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
            }
        }
        /// <summary>
        /// Executes query with parameters which will be pass in array
        /// </summary>
        /// <param name="strSProc">Sql string</param>
        /// <param name="parameter">Parameter array</param>
        /// <returns>Number of affected rows</returns>
        public int ExeNonQuery(string strSProc, CommandType ct, Parameter[] parameter, string key)
        {
            // Same mode handling as the overload with sError, but no status text is produced and
            // failures are rethrown to the caller after the OnePerOne rollback or after closing a
            // connection opened here.
            if (mySession["TransactionMode" + key] != null && (TransactionModes)mySession["TransactionMode" + key] == TransactionModes.All)
            {
                
                myTransaction = ((DbTransaction)mySession["Transaction" + key]);
                transactionMode = (TransactionModes)mySession["TransactionMode" + key];
                myConnection = ((DbConnection)mySession["Connection" + key]);
            }
            else if (mySession["TransactionMode" + key] != null && (TransactionModes)mySession["TransactionMode" + key] == TransactionModes.OnePerOne)
            {
                transactionMode = (TransactionModes)mySession["TransactionMode" + key];
                BeginTransaction(key);
                myTransaction = (DbTransaction)mySession["Transaction" + key];                
            }
            else
            {
                transactionMode = TransactionModes.None;
                myConnection = GetConnection();
            }

            int returnValue = 0;
            bool opened = false;
            try
            {
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand();
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand();
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand();
                        break;
                }
                cmd.Connection = myConnection;
                cmd.CommandType = ct;
                cmd.CommandText = strSProc;
                FillParameter(cmd, parameter);
                if (transactionMode == TransactionModes.All)
                {
                    cmd.Transaction = myTransaction;
                }
                else if (transactionMode == TransactionModes.OnePerOne)
                {
                    cmd.Transaction = myTransaction;
                }
                else if (transactionMode == TransactionModes.None)
                {
                    myConnection.Open();
                    opened = true;
                }
                returnValue = cmd.ExecuteNonQuery();
                
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    CommitTransaction(key);
                }
                else if (transactionMode == TransactionModes.None)
                {
                    myConnection.Close();
                }
                return returnValue;
            }
            catch (SqlException ex)
            {
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    RollBackTransaction(key);
                }
                else if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
                throw ex;
            }
            catch (Exception eex)
            {
                if (transactionMode == TransactionModes.OnePerOne)
                {
                    RollBackTransaction(key);
                }
                else if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
                throw eex;
            }
            finally
            {
                if (transactionMode == TransactionModes.None && opened)
                {
                    myConnection.Close();
                }
            }
        }
        /// <summary>
        /// Executes sql command string
        /// </summary>
        /// <param name="strSProc">String</param>
        /// <returns>Number of affected rows</returns>
        public int ExeNonQuery(string strSProc, string key)
        {
            // SQL text with no parameters; exceptions reach the caller.
            return ExeNonQuery(strSProc, CommandType.Text, null, key);
        }
        /// <summary>
        /// SQL text with no parameters; errors are reported in sError instead of being thrown.
        /// </summary>
        public int ExeNonQuery(string strSProc, ref string sError,string key)
        {
            return ExeNonQuery(strSProc, CommandType.Text, null, ref sError, key);
        }
        /// <summary>
        /// Executes store procedure command
        /// </summary>
        /// <param name="strSProc">Name of the procedure</param>
        /// <param name="parameter">Parameters for the procedure</param>
        /// <returns>Number of affected rows</returns>
        public int ExeNonQuery(string strSProc, Parameter[] parameter, ref String sError,string key)
        {
            // Runs a stored procedure by name with the given parameters; errors are reported in
            // sError.
            return ExeNonQuery(strSProc, CommandType.StoredProcedure, parameter, ref sError, key);
        }
        #endregion

        #region ParameterFillers
        // Returns the appropriate parameter object. Uses DBLayer.DBType to determine what db parameter to return
        private DbParameter GetParameter(Parameter param)
        {
         // An unknown DBType leaves returnValue null, so the first property assignment below
         // throws NullReferenceException.
         DbParameter returnValue=null;
         switch(DBLayer.DBType)
         {
          case DatabaseType.SQLServerDB:
           returnValue = new SqlParameter();
           break;
          case DatabaseType.OLEDB:
           returnValue = new OleDbParameter();
           break;
          case DatabaseType.ODBCDB:
           returnValue = new OdbcParameter();
           break;
         }     
         returnValue.ParameterName = param.Name;
         returnValue.Size = param.Length;
         // Size comes from Length and Value is always a string, so the provider converts it to the
         // database type when the command runs.
         returnValue.Value = param.Value;
         // The type name is matched case-insensitively: "int" gives Int32, and NCHAR, VARCHAR,
         // NVARCHAR and STRING give String. Any other name, including the default "", leaves
         // DbType as the provider infers it from the string Value. A null ParameterType makes
         // ToUpper throw NullReferenceException.
         switch (param.ParameterType.ToUpper())
            {
                case "INT":
                    // Any error from the DbType setter is replaced by a plain Exception whose
                    // message names param.Name; the original exception is dropped.
                    try{returnValue.DbType = DbType.Int32;}
                    catch{throw new Exception("Parameter sa index-om " + param.Name + " nije dobar!");}
                    break;

                case "NCHAR":
                    try{returnValue.DbType = DbType.String;}
                    catch{throw new Exception("Parameter sa index-om " + param.Name + " nije dobar!");}
                    break;

                case "VARCHAR":
                    try { returnValue.DbType = DbType.String; }
                    catch { throw new Exception("Parameter sa index-om " + param.Name + " nije dobar!"); }
                    break;

                case "NVARCHAR":
                    try{returnValue.DbType = DbType.String;}
                    catch{throw new Exception("Parameter sa index-om " + param.Name + " nije dobar!");}
                    break;

                case "STRING":
                    try{returnValue.DbType = DbType.String;}
                    catch{throw new Exception("Parameter sa index-om " + param.Name + " nije dobar!");}
                    break;                
            }         
         return returnValue;
        }
        // populates the command object with the correct parameters
        private void FillParameter(DbCommand myCommand,Parameter[] parameter )
        {
         // A null array adds nothing. Array order is kept, which matters for OLE DB and ODBC,
         // where parameters are bound by position to "?" markers rather than by name.
         if (parameter!=null)
          {
           for(int i=0;i<parameter.Length;i++)
            myCommand.Parameters.Add(GetParameter(parameter[i]));
          }
        }
        #endregion

        #region DataReaders


        /// <summary>
        /// Executes store procedure command and returns Data Reader
        /// </summary>
        /// <param name="strSProc">Name of the procedure</param>
        /// <param name="parameter">Parameters for the procedure</param>
        /// <returns>Data reader with the procedure returned result</returns>
        public DbDataReader DataReaderSPWS(string strSProc, Parameter[] parameter)
        {
            // Both myConnection and the command's connection come from GetConnection, which
            // returns the same DBLayer.DBConn object, so opening myConnection opens the connection
            // the command uses.
            myConnection = GetConnection();
            bool opened = false;
            try
            {
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand();
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand();
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand();
                        break;
                }
                cmd.Connection = GetConnection();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = strSProc;
                FillParameter(cmd, parameter);
                myConnection.Open();
                opened = true;
                // With CloseConnection, closing the reader closes the shared connection; until
                // then it stays open and any other method that opens it fails.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException)
            {
                // On failure the message is dropped, the connection opened here is closed and null
                // is returned, so callers must check for null.
                if (opened) myConnection.Close();
                return null;
            }
            catch (Exception)
            {
                if (opened) myConnection.Close();
                return null;
            }
        }
        /// <summary>
        /// Same as the overload above, but for SQL text without parameters; failures also give
        /// null.
        /// </summary>
        public DbDataReader DataReaderSPWS(string strSProc)
        {
            myConnection = GetConnection();
            bool opened = false;
            try
            {
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand();
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand();
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand();
                        break;
                }
                cmd.Connection = GetConnection();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = strSProc;
                myConnection.Open();
                opened = true;
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (SqlException)
            {
                if (opened) myConnection.Close();
                return null;
            }
            catch (Exception)
            {
                if (opened) myConnection.Close();
                return null;
            }
        }
        #endregion

        #region DataAdapters
        /// <summary>
        /// Creates data adapter for the sql command string
        /// </summary>
        /// <param name="sqlStr">String</param>
        /// <returns>Data adapter for the command</returns>
        public DbDataAdapter DataAdapterDBWS(string sqlStr)
        {
            // Uses a fresh connection built from DBLayer.ConnectionString rather than the shared
            // DBConn; the adapter opens and closes it itself during Fill.
            myConnection = DBLayer.GetConnection();            
            try
            {                
                DbDataAdapter adapter = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        adapter = new SqlDataAdapter(sqlStr, (SqlConnection)myConnection);
                        break;
                    case DatabaseType.OLEDB:
                        adapter = new OleDbDataAdapter(sqlStr, (OleDbConnection)myConnection);
                        break;
                    case DatabaseType.ODBCDB:
                        adapter = new OdbcDataAdapter(sqlStr, (OdbcConnection)myConnection);
                        break;
                }
                // An unknown DBType returns a null adapter.
                return adapter;
            }
            catch (DbException)
            {
                // Exceptions from the adapter constructors give null, and the caller gets no
                // message.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns the first row or null. A query with no rows, a null adapter and a failing Fill
        /// all give null, so null does not tell an empty result apart from a failure.
        /// </summary>
        public DataRow ExecuteFirstRow(string sqlStr)
        {
            try
            {
                DbDataAdapter myDataAdapter = DataAdapterDBWS(sqlStr);
                DataTable data = new DataTable();
                myDataAdapter.Fill(data); if (data != null && data.Rows.Count > 0)
                return data.Rows[0]; else return null;
            }
            catch (SqlException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Returns an empty table when the query yields no rows and null when the adapter is null
        /// or Fill fails, so the two cases can be told apart.
        /// </summary>
        public DataTable ExecuteDataTable(string sqlStr)
        {
            try
            {
                DbDataAdapter myDataAdapter = DataAdapterDBWS(sqlStr);
                DataTable data = new DataTable();
                myDataAdapter.Fill(data);
                return data;
            }
            catch (SqlException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Creates data adapter for the stored procedure
        /// </summary>
        /// <param name="storeProcedure">Name of the procedure</param>
        /// <param name="param">Parameters to the procedure</param>
        /// <param name="sError">Returns a message about possible error</param>
        /// <returns>Data adapter for the procedure</returns>
        public DbDataAdapter DataAdapterDBWS(string storeProcedure, Parameter[] param, ref String sError)
        {
            // Builds the command on the shared DBConn; the provider casts require DBConn's real
            // class to match DBType. An unknown DBType leaves cmd null, and the CommandType
            // assignment then throws. Every failure is written to sError and rethrown.
            try
            {
                myConnection = GetConnection();                
                DbCommand cmd = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        cmd = new SqlCommand(storeProcedure, (SqlConnection)myConnection);
                        break;
                    case DatabaseType.OLEDB:
                        cmd = new OleDbCommand(storeProcedure, (OleDbConnection)myConnection);
                        break;
                    case DatabaseType.ODBCDB:
                        cmd = new OdbcCommand(storeProcedure, (OdbcConnection)myConnection);
                        break;
                }
                cmd.CommandType = CommandType.StoredProcedure;
                FillParameter(cmd, param);
                DbDataAdapter myDataAdapter = null;
                switch (DBLayer.DBType)
                {
                    case DatabaseType.SQLServerDB:
                        myDataAdapter = new SqlDataAdapter((SqlCommand)cmd);
                        break;
                    case DatabaseType.OLEDB:
                        myDataAdapter = new OleDbDataAdapter((OleDbCommand)cmd);
                        break;
                    case DatabaseType.ODBCDB:
                        myDataAdapter = new OdbcDataAdapter((OdbcCommand)cmd);
                        break;
                }
                sError = "OK";
                // When the adapter fills, it opens and closes the shared connection itself if that
                // connection is closed.
                return myDataAdapter;
            }
            catch (SqlException ex)
            {
                sError = ex.Message;
                throw ex;
            }
            catch (Exception eex)
            {
                sError = eex.Message;
                throw eex;
            }
        }
		/// <summary>
		/// Returns the connection object
		/// </summary>
		/// <returns>DbConnection</returns>
		private DbConnection GetConnection()
		{
			// Returns the shared object itself, unlike DBLayer.GetConnection, which creates a new
			// connection on each call.
			return DBLayer.DBConn;
		}

        #region TransactionMgt
        /// <summary>
        /// BeginTransaction ne vodi racuna o tome da li je vec neka aktivna 
        /// </summary>
        public void BeginTransaction(string key)
        {
            // Opens the shared connection, so Open throws while another key's transaction or a
            // reader still holds it open; only one key at a time can have a running transaction.
            // Also assigns myConnection, which ExeNonQuery in OnePerOne mode uses for its command.
            myConnection = GetConnection();
            myConnection.Open();
            if (mySession["Connection" + key] != null)
                mySession.Remove("Connection" + key);
            if (mySession["Transaction" + key] != null)
                mySession.Remove("Transaction" + key);
            // Old entries are removed first because Hashtable.Add throws on a duplicate key; for
            // key "U7" the entries are "ConnectionU7" and "TransactionU7".
            mySession.Add("Connection" + key, myConnection);
            mySession.Add("Transaction" + key, myConnection.BeginTransaction());
        }
        /// <summary>
        /// Commits, closes the connection and removes both entries; the TransactionMode entry is
        /// left in place. If no Connection entry exists for the key, Close on the null cast throws
        /// NullReferenceException before anything is removed.
        /// </summary>
        public void CommitTransaction(string key)
        {
            
            if (mySession["Transaction" + key] != null)
            ((DbTransaction)mySession["Transaction" + key]).Commit();
            ((DbConnection)mySession["Connection" + key]).Close();
            mySession.Remove("Connection" + key);
            mySession.Remove("Transaction" + key);
        }        
        /// <summary>
        /// Rolls back, closes the connection and removes both entries, with the same behaviour as
        /// CommitTransaction when the key has no entries.
        /// </summary>
        public void RollBackTransaction(string key)
        {
            if (mySession["Transaction" + key] != null)
            ((DbTransaction)mySession["Transaction" + key]).Rollback();
            ((DbConnection)mySession["Connection" + key]).Close();
            mySession.Remove("Connection" + key);
            mySession.Remove("Transaction" + key);
        }
        #endregion
    	#endregion

        #region Properties
        /// <summary>
        /// ExeNonQuery overwrites this field from mySession at the start of each call, so reading
        /// it afterwards gives the mode of the last call.
        /// </summary>
        public TransactionModes TransactionMode
        {
            get { return transactionMode; }
            set
            {
                transactionMode = value;
            }
        }
        #endregion
    }
    #region Parameter Definition
    /// <summary>
    /// Describes one command parameter: name, type name, size and a value that is always text. The
    /// defaults are "" for the strings and 0 for Length, and GetParameter's type switch matches
    /// none of its cases for an empty type name.
    /// </summary>
    public class Parameter
    {
		#region Data Members
		private string  parameterName = "";
		private string  parameterType = "";
		private int     length;
		private string  parameterValue = "";
		#endregion
        public Parameter() { }
        public Parameter(string parameterName, string parameterType,int length,string parameterValue)
        {
            this.parameterName=parameterName;
            this.parameterType=parameterType;
            this.length=length;
            this.parameterValue=parameterValue;        
        }

        #region Properties
        public string Name
        {
            get { return parameterName; }
            set { parameterName = value; }
        }
        public string ParameterType
        {
            get { return parameterType; }
            set { parameterType = value; }
        }
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
        public string Value
        {
            get { return parameterValue; }
            set { parameterValue = value; }
        }
        #endregion
    }
    #endregion
}
