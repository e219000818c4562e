/*
 * Maps each file-exchange content type to the folder name used for that kind of content; the key
 * is the enum's number as a string, because an int-backed enum's GetHashCode is its value.
 */
using System.Collections.Generic;

namespace Aldetra.EasyShare.PublicFunctions
{
    /// <summary>
    /// 文件交换类型CESEnum_ContentType，对应的目录，目录Key参考CESEnum_PathType
    /// </summary>
    public class DirSymbol
    {
        /// <summary>
        /// Keys are "1", "3", "7", "9", "17", "18", "21" and "23". Item attachments and version
        /// files both map to "att". IndexFile (5) has no entry, so indexing with "5" throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, string> p_org_dir = new()
       {
               {CESEnum_ContentType.ItemProps.GetHashCode().ToString(),"file"},
               {CESEnum_ContentType.ItemAttchedFiles.GetHashCode().ToString(),"att"},
               {CESEnum_ContentType.VersionFile.GetHashCode().ToString(),"att"},
               {CESEnum_ContentType.PublishRes.GetHashCode().ToString(),"pubres"},
               {CESEnum_ContentType.OCXFiles.GetHashCode().ToString(),"ocxfiles"},
               {CESEnum_ContentType.Desktop.GetHashCode().ToString(),"modules/file"},
               {CESEnum_ContentType.LocalAuthExchange.GetHashCode().ToString(),"localauthExchange"},
               {CESEnum_ContentType.PubDrawingStoreOnline.GetHashCode().ToString(),"drawings"},
       };
    }
}
