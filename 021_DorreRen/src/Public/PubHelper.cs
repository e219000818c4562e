using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using MsBox.Avalonia;
using Avalonia.Threading;
using System.Diagnostics.CodeAnalysis;

namespace DorreRen.Public
{
    public static class PubHelper
    {
        public const string cstImageExt = "*.png|*.jpg|*.jpeg|*.bmp|*.ico|*.gif" + "|*.PNG|*.JPG|*.JPEG|*.BMP|*.ICO|*.GIF";
        public const string cstExcelExt = "*.xlsx|*.xls" + "|*.XLSX|*.XLS";
        public const string cstCertFileExt = "*.cer|*.crt" + "|*.CER|*.CRT" + "|*.*";
        public const string cstKeyFileExt = "*.key" + "|*.KEY" + "|*.*";

        public static void ShowHelp()
        {
        }

        public static void ShowHomePage()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo();
                psi.FileName = "xdg-open";
                psi.Arguments = ResourceControl.LoadResString("R3107");
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception)
            {
            }
        }

        public static async Task<string> SaveFile(TopLevel tl, string fileName, string exts)
        {
            var r = await tl.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = fileName,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(exts)
                    {
                        Patterns = exts.Split('|')
                    },
                }
            });

            if (r == null)
            {
                return "";
            }

            return r.TryGetLocalPath();
        }

        public static async Task<string> OpenOneFile(TopLevel tl, string exts)
        {
            var r = await tl.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(exts)
                    {
                        Patterns = exts.Split('|')
                    },
                }
            });
            if (r == null || r.Count == 0)
            {
                return "";
            }

            return r[0].TryGetLocalPath();
        }

        public static async Task<string> OpenOneFolder(TopLevel tl)
        {
            var r = await tl.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                AllowMultiple = false,

            });
            if (r == null || r.Count == 0)
            {
                return "";
            }

            return r[0].TryGetLocalPath();
        }

        public static string RemoveNonNum(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            str = Regex.Replace(str, @"[^\d]", "");
            return str;
        }

        public static object GetPropertyValue(object obj, string property)
        {
            PropertyInfo pi = obj.GetType().GetProperty(property);
            return pi.GetValue(obj, null);
        }

        public static string GetPropertyName<T>(Expression<Func<T, object>> exp)
        {
            UnaryExpression? type = exp.Body as UnaryExpression;

            if (type != null)
            {
                return type.Operand.ToString().Split(".")[1];
            }
            else
            {
                return exp.Body.ToString().Split(".")[1];
            }
        }
        public static void ConsoleWriteLine(string s)
        {
            #if DEBUG
            Console.WriteLine(s);
            #endif
        }
    }
}
