/*
 * Extension helpers for copying a directory tree, URL-encoding a string, and joining or trimming
 * path strings whose separator comes from the text: '/' if the path contains one, otherwise a
 * backslash.
 */
using System.Web;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// 常用集成函数扩展
/// </summary>
public static class Extensions
{
	/// <summary>
	/// A missing source does nothing. Subdirectories are copied in parallel by recursion, then
	/// files one by one, and with overwiteFiles false an existing file makes FileInfo.CopyTo throw.
	/// </summary>
	private static void CopyTo(this DirectoryInfo source, DirectoryInfo target, bool overwiteFiles = true)
	{
		if (!source.Exists) return;
		if (!target.Exists)
		{
			target.Create();
		}

		Parallel.ForEach(source.GetDirectories(), (sourceChildDirectory) =>
					CopyTo(sourceChildDirectory, new DirectoryInfo(Path.Combine(target.FullName, sourceChildDirectory.Name)), overwiteFiles)
			);

		foreach (var sourceFile in source.GetFiles()) sourceFile.CopyTo(Path.Combine(target.FullName, sourceFile.Name), overwiteFiles);
	}
	public static void CopyTo(this DirectoryInfo source, string target, bool overwiteFiles = true)
	{
		CopyTo(source, new DirectoryInfo(target), overwiteFiles);
	}
	/// <summary>
	/// url格式化
	/// </summary>
	public static string UrlEncode(this string url)
	{
		return System.Web.HttpUtility.UrlEncode(url);
	}
	/// <summary>
	/// 拼接路径，如果是/则是linux路径，如果是\则是windows路径
	/// </summary>
	/// <param name="path">当前路径</param>
	/// <param name="subs">子路径</param>
	/// <returns></returns>
	public static string PathCombine(this string path, params string[] subs)
	{
		string sep = path.IndexOf("/") != -1 ? "/" : "\\";
		string _subPath = string.Join(sep, subs);
		// Only one separator is dropped at the join, so "/srv/".PathCombine("/x","y") gives
		// "/srv/x/y".
		if (_subPath.StartsWith(sep))
		{
			_subPath = _subPath.Substring(1);
		}
		if (path.EndsWith(sep))
		{
			path = path.Substring(0, path.Length - 1);
		}
		return path + sep + _subPath;
	}
	/// <summary>
	/// 获取路径的父级路径，如果是/则是linux路径，如果是\则是windows路径
	/// </summary>
	/// <param name="path"></param>
	/// <returns></returns>
	public static string ParentPath(this string path)
	{
		string sep = path.IndexOf("/") != -1 ? "/" : "\\";
		// A separator only at index 0 gives the bare separator, so "/a" gives "/".
		if (path.LastIndexOf(sep) > 0)
		{
			return path.Substring(0, path.LastIndexOf(sep));
		}
		return sep;
	}
}
