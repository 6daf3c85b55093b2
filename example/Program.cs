/*
 * Runs the database library end to end. It picks the database from the first argument, creates an
 * Items table, inserts two rows with parameters, reads them back into Item objects and prints
 * generated class text for the table. It then zips the file named by the third argument and checks
 * that unzipping gives its bytes back. Each database step reports failure through sError, which
 * must read OK, or through a null table, and any failure ends the run with exit code 1.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Programer.DB;

namespace Programer.Example
{
    /// <summary>
    /// A row of the Items table.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Uses the library as a caller does. Arguments: SQLServerDB or ODBCDB, a connection string and a file path.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Enum.Parse is case-sensitive here, so the first argument must be exactly SQLServerDB
            // or ODBCDB; anything else throws.
            DBLayer.DBType = (DatabaseType)Enum.Parse(typeof(DatabaseType), args[0]);
            DBLayer.ConnectionString = args[1];
            DBLayer.DBConn = DBLayer.GetConnection();

            DataTransaction dt = new DataTransaction();
            string sError = "";
            dt.ExeNonQuery("CREATE TABLE Items (Id INT, Name NVARCHAR(50))", ref sError, "");
            if (sError != "OK") return Fail(sError);
            // ODBC parameters are positional; SQL Server's are named.
            string insert = DBLayer.DBType == DatabaseType.ODBCDB ? "INSERT INTO Items VALUES (?, ?)" : "INSERT INTO Items VALUES (@Id, @Name)";
            foreach (string[] item in new[] { new[] { "1", "pen" }, new[] { "2", "cup" } })
            {
                dt.ExeNonQuery(insert, CommandType.Text, new[] { new Parameter("@Id", "INT", 0, item[0]), new Parameter("@Name", "NVARCHAR", 50, item[1]) }, ref sError, "");
                if (sError != "OK") return Fail(sError);
            }

            DataTable table = dt.ExecuteDataTable("SELECT Id, Name FROM Items ORDER BY Id");
            if (table == null) return Fail("SELECT from Items failed");
            foreach (DataRow row in table.Rows)
            {
                Item item = (Item)DataHelper.GetObjectByDataRow(row, new Item());
                Console.WriteLine(item.Id + " " + item.Name);
            }
            // Set because CSharpClassFromDataTable returns null for a table with an empty name;
            // with Items it writes a class named clsItems.
            table.TableName = "Items";
            Console.WriteLine(DataHelper.CSharpClassFromDataTable(table));

            byte[] zipped = ZIP.ZIP.Zip(args[2]);
            Console.WriteLine("zipped " + args[2] + ": " + zipped.Length + " bytes");
            Console.WriteLine("unzip gives the file back: " + ZIP.ZIP.Unzip(zipped).SequenceEqual(File.ReadAllBytes(args[2])));
            return 0;
        }

        private static int Fail(string sError)
        {
            Console.WriteLine(sError);
            return 1;
        }
    }
}
