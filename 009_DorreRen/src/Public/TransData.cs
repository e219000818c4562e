/*
 * Copies an IESRecordset into an ADO.NET DataTable. AdoType chooses each column's type from the
 * field metadata. TransRs then walks the recordset to its end, turning nulls into DBNull, parsing
 * date fields and optionally replacing linked column values with text supplied in linkNos.
 */
using Avalonia.Interactivity;
using CLDBCommon;
using System.Data;

namespace DorreRen.Public
{
    public class TransData
    {
        /// <summary>
        /// linkCols lists 1-based column numbers checked with f_itemExists. linkNos[row, k] holds
        /// "code|text" for the k-th linked column of a row, counting left to right. For example, a
        /// non-empty cell whose entry is "7|North" becomes "North". A null recordset returns null,
        /// and the recordset is left at eof afterwards.
        /// </summary>
        public static DataTable TransRs(IESRecordset rs, string linkCols = "", string[,] linkNos = null)
        {
            if (rs == null)
            {
                return null;
            }

            DataTable ret = new DataTable();
            DataColumn column;
            DataRow row;
            ESDataTypes fieldType;
            string sPrecision = "";
            for (int i = 0; i < rs.fieldCount; i++)
            {
                column = new DataColumn();
                column.ColumnName = rs.get_fieldName(i);
                fieldType = rs.get_fieldType(i);
                column.DataType = AdoType(fieldType);
                if (fieldType == ESDataTypes.esDouble)
                {
                    // Double fields record their scale as a pattern in the column Caption: scale 2
                    // gives "0.##", and scale 0 gives an empty caption.
                    sPrecision = new string('#', rs.get_fieldScale(i));
                    if (string.IsNullOrEmpty(sPrecision))
                    {
                        column.Caption = "" ;
                    }
                    else
                    {
                        column.Caption = "0." + sPrecision;
                    }
                }
                column.AllowDBNull = true;
                ret.Columns.Add(column);
            }

            int iRow = 0;
            int iLinkCol = 0;
            while (!rs.eof)
            {
                row = ret.NewRow();
                List<object> items = new List<object>();
                for (int i = 0; i < rs.fieldCount; i++)
                {
                    // A null field is turned into DBNull so that the type check below can treat
                    // both kinds of empty value alike.
                    object value = rs.get_fields(i, null);
                    if (value == null)
                    {
                        value = Convert.DBNull;
                    }
                    if (value.GetType() != Type.GetType("System.DBNull"))
                    {
                        value = rs.get_fields(i, null);
                        if (!string.IsNullOrEmpty(linkCols))
                        {
                            // iLinkCol moves on for every linked cell, null or not, so it stays
                            // in step with linkNos.
                            if (Pubfunc.f_itemExists((i + 1).ToString(), linkCols))
                            {
                                // Empty cells and empty entries keep the original value. The entry
                                // must contain a '|', since the text after it is taken.
                                if (!string.IsNullOrEmpty(value.ToString()) && !string.IsNullOrEmpty(linkNos[iRow, iLinkCol]))
                                {
                                    value = linkNos[iRow, iLinkCol].Split('|')[1];
                                }
                                iLinkCol++;
                            }
                        }

                        if (rs.get_fieldType(i) == ESDataTypes.esDateTime)
                        {
                            // Date text that Pubfunc.IsDate rejects is stored as DBNull rather
                            // than as the raw string.
                            if (Pubfunc.IsDate(value.ToString()))
                            {
                                value = DateTime.Parse(value.ToString());
                            }
                            else
                            {
                                value = Convert.DBNull;
                            }
                        }
                    }
                    else if (!string.IsNullOrEmpty(linkCols) && Pubfunc.f_itemExists((i + 1).ToString(), linkCols))
                    {
                        // A null linked cell still advances the link index, so the following
                        // linked columns read their own entries.
                        iLinkCol++;
                    }

                    items.Add(value);
                }
                row.ItemArray = items.ToArray();
                ret.Rows.Add(row);
                rs.MoveNext();
                iRow++;
                // The link index restarts for each row, while iRow moves linkNos to the next row.
                iLinkCol = 0;
            }

            return ret;
        }

        /// <summary>
        /// esInt maps to Int32, esDateTime to DateTime and esDouble to Decimal; every other type,
        /// including unknown ones, becomes String.
        /// </summary>
        public static Type AdoType(ESDataTypes baseType)
        {
            Type adoType;
            if (baseType == ESDataTypes.esInt)
            {
                adoType = Type.GetType("System.Int32");
            }
            else if (baseType == ESDataTypes.esDateTime)
            {
                adoType = Type.GetType("System.DateTime");
            }
            else if (baseType == ESDataTypes.esDouble)
            {
                adoType = Type.GetType("System.Decimal");
            }
            else
            {
                adoType = Type.GetType("System.String");
            }
            return adoType;
        }
    }
}
