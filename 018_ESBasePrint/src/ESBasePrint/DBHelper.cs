/*
 * Opens the local print database accessor for the given key, returning null instead of throwing if
 * creation fails.
 */
using CLDBCommon;
using System.Drawing.Printing;
using System.Xml.XPath;

namespace ESBasePrint
{
	/// <summary>
	/// 定义一些基础函数以及变量
	/// </summary>
	internal static class DBHelper
	{
		internal static IDBAccessor CreateDba2Local(string db = "_ESPrint")
		{
			try
			{
				return new cDBAccessorCreator().CreateAccessor_Local(db, "");
			}
			catch
			{
				return null;
			}
		}
	}
}
