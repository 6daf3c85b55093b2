/*
 * Tests the static DataHelper helpers: copying a DataRow into an object by column name, small
 * value formatters, generating C# class text from a DataTable, and the message box, which a
 * WinForms timer answers by clicking a button. The assembly attribute below turns off parallel
 * runs for the whole test assembly, which the DBLayer tests need for their shared static settings.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Programer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Programer.Tests
{
    /// <summary>
    /// Properties match the test table's columns by name; the table's Unmatched column has no
    /// property and is skipped without error.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public double Price { get; set; }
        public DateTime When { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public long Count { get; set; }
    }

    public class DataHelperTests
    {
        [Fact]
        public void GetObjectByDataRowCopiesColumnsAndDefaultsNulls()
        {
            DataTable dt = new DataTable("Item");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Price", typeof(double));
            dt.Columns.Add("When", typeof(DateTime));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Unmatched", typeof(string));
            dt.Columns.Add("Active", typeof(bool));
            dt.Columns.Add("Count", typeof(long));
            DateTime when = new DateTime(2024, 3, 5);
            dt.Rows.Add(7, 2.5, when, "pen", "x", true, 3L);
            dt.Rows.Add(DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);

            Item item = (Item)DataHelper.GetObjectByDataRow(dt.Rows[0], new Item());
            Assert.Equal(7, item.Id);
            Assert.Equal(2.5, item.Price);
            Assert.Equal(when, item.When);
            Assert.Equal("pen", item.Name);

            // A row of nulls resets every property to its type's default, overwriting the Id and
            // Name set beforehand.
            Item empty = (Item)DataHelper.GetObjectByDataRow(dt.Rows[1], new Item { Id = 1, Name = "old" });
            Assert.Equal(0, empty.Id);
            Assert.Equal(0.0, empty.Price);
            Assert.Equal(DateTime.MinValue, empty.When);
            Assert.Null(empty.Name);
            Assert.False(empty.Active);
            Assert.Equal(0L, empty.Count);

            DataTable bad = new DataTable();
            bad.Columns.Add("Id", typeof(string));
            bad.Rows.Add("not a number");
            // A value that cannot be converted to the property's type makes the whole call return
            // null rather than a partly filled object.
            Assert.Null(DataHelper.GetObjectByDataRow(bad.Rows[0], new Item()));
        }

        [Fact]
        public void ValueHelpers()
        {
            Assert.True(DataHelper.IsNumeric("42"));
            Assert.True(DataHelper.IsNumeric(3.5));
            Assert.False(DataHelper.IsNumeric("abc"));
            Assert.False(DataHelper.IsNumeric(null));

            DateTime dt = new DateTime(1945, 3, 5, 14, 7, 9);
            // Month, day and year, then a 24-hour time: 5 March 1945 at 14:07:09 gives 03/05/1945
            // 14:07:09.
            Assert.Equal("03/05/1945 14:07:09", DataHelper.SQLDateTime(dt));
            Assert.Equal("03/05/1945", DataHelper.SQLDate(dt));

            Assert.Equal("", DataHelper.ToStringOrEmpty(null));
            Assert.Equal("", DataHelper.ToStringOrEmpty(DBNull.Value));
            Assert.Equal("12", DataHelper.ToStringOrEmpty(12));
        }

        [Fact]
        public void CSharpClassFromDataTable()
        {
            DataTable dt = new DataTable("Person");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            string text = DataHelper.CSharpClassFromDataTable(dt);
            // The class is named cls plus the table name, lines end in CRLF, and each column gets
            // a p_ field and a property written on one line.
            Assert.StartsWith("class clsPerson\r\n{\r\n", text);
            Assert.Contains("\tprivate System.Int32 p_Id;\r\n", text);
            Assert.Contains("\tprivate System.String p_Name;\r\n", text);
            Assert.Contains("\tpublic System.String Name{get { return p_Name; }set { p_Name = value; }}\r\n", text);
            Assert.EndsWith("}", text);

            dt.TableName = "";
            Assert.Null(DataHelper.CSharpClassFromDataTable(dt));
        }

        // Clicks the named button of the message box once it is open.
        private static bool ShowAndClick(int type, string button)
        {
            // A WinForms timer ticks on this thread's message loop, which the modal message box
            // keeps running, so the click can happen while ShowMessageBox blocks; every 200 ms it
            // looks for the button, ignoring the & of mnemonics.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    Button b = form.Controls.OfType<Button>().FirstOrDefault(c => c.Text.Replace("&", "") == button);
                    if (b != null)
                    {
                        timer.Stop();
                        b.PerformClick();
                    }
                }
            };
            timer.Start();
            try
            {
                return DataHelper.ShowMessageBox("Continue?", type);
            }
            finally
            {
                // Stopped in finally as well, so a call that shows no box leaves no timer ticking
                // into later tests.
                timer.Stop();
            }
        }

        [Fact]
        public void ShowMessageBoxReturnsTheAnswer()
        {
            Assert.True(ShowAndClick(4, "Yes"));
            Assert.False(ShowAndClick(4, "No"));
            Assert.False(ShowAndClick(5, "Cancel"));
            // Type 9 shows no box and returns true, so no click is needed.
            Assert.True(DataHelper.ShowMessageBox("nothing shown", 9));
        }
    }
}
