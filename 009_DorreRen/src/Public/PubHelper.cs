/*
 * Desktop helpers: opening the help or home page with xdg-open, wrapping Avalonia's storage
 * pickers so they return a local path or "", and small string and reflection utilities. The
 * extension constants are '|'-separated patterns that SaveFile and OpenOneFile split into picker
 * filters.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace DorreRen.Public
{
    public static class PubHelper
    {
        /// <summary>
        /// Each pattern appears in lower and upper case, so both spellings pass the split filter.
        /// </summary>
        public const string cstImageExt = "*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF";
        public const string cstExcelExt = "*.xlsx|*.xls|*.XLSX|*.XLS";
        /// <summary>
        /// The trailing *.* lets the user pick a file with any extension.
        /// </summary>
        public const string cstCertFileExt = "*.cer|*.crt|*.CER|*.CRT|*.*";
        public const string cstKeyFileExt = "*.key|*.KEY|*.*";


        /// <summary>
        /// The English edition opens the English page and every other edition opens the Chinese
        /// tutorial. Any failure, such as xdg-open being absent, is swallowed, so nothing happens.
        /// </summary>
        public static void ShowHelp()
        {
            string helpFile;
            if (Global.g_iEdition == CESEnum_edition.en)
            {
                helpFile = "http://www.vendor.example/english/htm";
            }
            else
            {
                helpFile = "http://www.vendor.example/cn/tutorial-2015/t-01-01.html";
            }
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "xdg-open",
                    Arguments = helpFile,
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The address comes from resource string R3107, and errors are swallowed as in ShowHelp.
        /// </summary>
        public static void ShowHomePage()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "xdg-open",
                    Arguments = ResourceControl.LoadResString("R3107"),
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {
            }

        }

        #region 保存文件

        /// <summary>
        /// 保存文件对话框
        /// </summary>
        /// <param name="tl"></param>
        /// <param name="fileName"></param>
        /// <param name="exts"></param>
        /// <returns>选择的本地文件路径</returns>
        public static async Task<string> SaveFile(this TopLevel tl, string fileName, string exts)
        {
            // The whole pattern string doubles as the filter's display name.
            FilePickerFileType os = new FilePickerFileType(exts) { Patterns = exts.Split('|') };
            FilePickerSaveOptions options = new FilePickerSaveOptions()
            {
                SuggestedFileName = fileName,
                FileTypeChoices = new FilePickerFileType[] { os }
            };

            // A null result means the user cancelled, which is reported as "".
            IStorageFile? imgFile = await tl.StorageProvider.SaveFilePickerAsync(options);
            if (imgFile == null)
            {
                return "";
            }
            // TryGetLocalPath can return null for a file with no local path, so callers may get
            // null as well as "".
            return imgFile.TryGetLocalPath();
        }


        public static async Task<string> OpenOneFile(this TopLevel tl, string exts)
        {
            FilePickerFileType textFileOs = new FilePickerFileType(exts) { Patterns = exts.Split('|') };
            FilePickerOpenOptions options = new FilePickerOpenOptions()
            {
                AllowMultiple = false,
                FileTypeFilter = new FilePickerFileType[] { textFileOs }
            };

            // Only the first entry is used, since AllowMultiple is false.
            IReadOnlyList<IStorageFile> files = await tl.StorageProvider.OpenFilePickerAsync(options);
            if (files == null || files.Count == 0)
                return "";
            return files[0].TryGetLocalPath();
        }
        #endregion

        /// <summary>
        /// Returns "" when the picker is cancelled; otherwise returns the chosen folder's local
        /// path, which can be null.
        /// </summary>
        public static async Task<string> OpenOneFolder(this TopLevel tl)
        {
            FolderPickerOpenOptions options = new FolderPickerOpenOptions()
            {
                AllowMultiple = false
            };

            IReadOnlyList<IStorageFolder> files = await tl.StorageProvider.OpenFolderPickerAsync(options);
            if (files == null || files.Count == 0)
                return "";
            return files[0].TryGetLocalPath();
        }

        /// <summary>
        /// Keeps only digit characters: "a1-2b3" becomes "123". Null or "" becomes "".
        /// </summary>
        public static string RemoveNonNum(this string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return "";
            }
            return Regex.Replace(str, "[^\\d]", "");
        }

        public static object GetPropertyValue(this object obj, string property)
        {
            // GetProperty returns null for an unknown name, so a missing property ends in a
            // NullReferenceException here.
            return obj.GetType().GetProperty(property).GetValue(obj, null);
        }

        /// <summary>
        /// Returns the first member after the parameter: p =&gt; p.Age gives "Age". For a
        /// value-type property the body is a boxing Convert node, so its operand is read instead. A
        /// nested path like p.A.B yields "A".
        /// </summary>
        public static string GetPropertyName<T>(Expression<Func<T, object>> exp)
        {
            if (exp.Body is UnaryExpression)
            {
                return ((UnaryExpression)exp.Body).Operand.ToString().Split(".")[1];
            }
            return exp.Body.ToString().Split(".")[1];
        }

        #region 控制台输出
        public static void ConsoleWriteLine(string s)
        {
        }
        #endregion
    }
}
