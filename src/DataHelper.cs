using System;
using System.Data;
using System.Reflection;
using System.Windows.Forms;

namespace Programer
{
    public static class DataHelper
    {
        /// <summary>
        /// Copies each column into the property with the same name; columns without a matching
        /// property are skipped. DBNull becomes 0 for numbers, DateTime.MinValue for dates, the
        /// default (false, 0) for other value types and null otherwise. Any failure returns null,
        /// and properties set before it stay set.
        /// </summary>
        public static object GetObjectByDataRow(DataRow dr,object ob)
        {
            try
            {

                PropertyInfo tmpprop;
                foreach (DataColumn dc in dr.Table.Columns)
                {
                    tmpprop = ob.GetType().GetProperty(dc.ColumnName);
                    if (tmpprop != null)
                    {
                        if (dr[dc.ColumnName] != DBNull.Value)
                            tmpprop.SetValue(ob, Convert.ChangeType(dr[dc.ColumnName], tmpprop.PropertyType), null);
                        else if (tmpprop.PropertyType == typeof(int) || tmpprop.PropertyType == typeof(double) || tmpprop.PropertyType == typeof(float) || tmpprop.PropertyType == typeof(decimal))
                            tmpprop.SetValue(ob, Convert.ChangeType(0, tmpprop.PropertyType), null);
                        else if (tmpprop.PropertyType == typeof(DateTime))
                                tmpprop.SetValue(ob, DateTime.MinValue, null);
                            else
                                tmpprop.SetValue(ob, tmpprop.PropertyType.IsValueType ? Activator.CreateInstance(tmpprop.PropertyType) : null, null);
                    }
                }
                return ob;
            }
            catch (Exception)
            {

                return null;
            }
        }
        /// <summary>        
        /// Check if string contains numeric value.
        /// </summary>
        /// <param name="ob">String to check for a numeric value.</param>
        /// <returns>If string value isn't numeric returns false, otherwise true.</returns>
        public static bool IsNumeric(object ob)
        {
            if (ob == null) return false;
            try
            {
                // Uses the current culture, so "1,5" counts as numeric in some locales but not in
                // others.
                Convert.ToDouble(ob);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>        
        /// Method for prepare date and time to SQL format.
        /// </summary>
        /// <param name="myDT">Datetime to format.</param>
        /// <returns>Date and time in SQL string format.</returns>
        public static string SQLDateTime(DateTime myDT)
        {

            // The backslash keeps "/" literal whatever the culture date separator is; 5 March 2024
            // 14:07:09 gives "03/05/2024 14:07:09".
            return myDT.ToString(@"MM\/dd\/yyyy HH:mm:ss");
        }
        /// <summary>        
        /// Method for prepare date to SQL format.
        /// </summary>
        /// <param name="myDT">Datetime to format.</param>
        /// <returns>Date and time in SQL string format.</returns>
        public static string SQLDate(DateTime myDT)
        {
            return myDT.ToString(@"MM\/dd\/yyyy");
        }
        /// <summary>
        /// Prikazuje MessageBox u zavisnosti od MBType
        /// </summary>
        /// <param name="Msg">Opis poruke</param>
        /// <param name="MBType">1-INFORMATION,2-ERROR,3-QUETION,4-QUETION YES/NO,5-QUETION OK/CANCEL </param>
        public static bool ShowMessageBox(string Msg, int MBType)
        {
            // Any other MBType shows nothing and returns true.
            switch (MBType)
            {
                case 1: MessageBox.Show(Msg, "INFORMATION", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1); return true;                    
                case 2: MessageBox.Show(Msg, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1); return true;                    
                case 3: MessageBox.Show(Msg, "QUESTION", MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1); return true;                    
                case 4:
                    return MessageBox.Show(Msg, "QUESTION", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

                case 5:
                    return MessageBox.Show(Msg, "QUESTION", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK;
            }
            return true;
        }
        /// <summary>
        /// Primi object i ispisuje String iz nega, ukoliko je ulaz null ili DBNull vraca se ""
        /// </summary>
        public static string ToStringOrEmpty(object ob)
        {
            if ((ob == null) || (ob == DBNull.Value)) return "";
            else return ob.ToString();
        }

        /// <summary>
        /// Builds C# source text for a class named cls plus the table name, with a field and a
        /// property per column. Returns null for an unnamed table.
        /// </summary>
        public static string CSharpClassFromDataTable(DataTable dt)
        {
            string result = "";
            if (dt.TableName == "")
                return null;
            result = "class cls" + dt.TableName + "\r\n{\r\n";
            result = result + "\t//PRIVATE MEMBER VARIABLES\r\n";
            foreach (DataColumn column in dt.Columns)
            {
                if (column != null)
                    result = result + ("\tprivate " + column.DataType.ToString() + " p_" + column.ColumnName + ";\r\n");
            }
            result = result + "\r\n\t//PUBLIC PROPERTIES\r\n";
            foreach (DataColumn propertyColumn in dt.Columns)
            {
                if (propertyColumn != null)
                    result = result + ("\tpublic " + propertyColumn.DataType.ToString() + " " + propertyColumn.ColumnName + "{get { return p_" + propertyColumn.ColumnName + "; }set { p_" + propertyColumn.ColumnName + " = value; }}\r\n");
            }
            result = result + "}";
            return result;
        }
    }
}
