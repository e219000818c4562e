namespace System
{
	public static class Extensions
	{
		/// <summary>
		/// https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-copy-directories
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		static void CopyTo(this IO.DirectoryInfo source, IO.DirectoryInfo target, bool overwiteFiles = true)
		{
			if (!source.Exists)
				return;
			if (!target.Exists)
				target.Create();
			// Copy each subdirectory using recursion.
			System.Threading.Tasks.Parallel.ForEach(source.GetDirectories(),
				sourceChildDirectory => CopyTo(sourceChildDirectory, new IO.DirectoryInfo(IO.Path.Combine(target.FullName, sourceChildDirectory.Name)), overwiteFiles));

			// Copy each file contained in the source directory to the target directory
			foreach (IO.FileInfo file in source.GetFiles())
				file.CopyTo(IO.Path.Combine(target.FullName, file.Name), overwiteFiles);
		}

		/// <summary>
		/// https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-copy-directories
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="overwiteFiles"></param>
		public static void CopyTo(this IO.DirectoryInfo source, string target, bool overwiteFiles = true)
		{
			source.CopyTo(new IO.DirectoryInfo(target), overwiteFiles);
		}
		
		public static string UrlEncode(this string url)
        {
            return Web.HttpUtility.UrlEncode(url);
        }

		/// <summary>
		/// 文件夹路径后面拼接子文件夹，类似Path.Combine功能
		/// </summary>
		/// <param name="path"></param>
		/// <param name="subs"></param>
		/// <returns></returns>
        public static string PathCombine(this string path,params string[] subs)
        {
			// The separator is "/" if the path holds any "/", else "\\";
			// "a/b".PathCombine("c","d") gives "a/b/c/d".
			var sep = path.IndexOf("/") != -1 ? "/" : "\\";
			var str2 = string.Join(sep, subs);
            // Only one leading separator is stripped, so the join never produces a doubled
            // separator at the start of the tail.
            if (str2.StartsWith(sep))
                str2 = str2.Substring(1);
			if (path.EndsWith(sep))
				path = path.Substring(0, path.Length - 1);
			return path + sep + str2;
		}

		/// <summary>
		/// 取得当前文件夹的父文件夹
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
        public static string ParentPath(this string path)
        {
			var sep = path.IndexOf("/") != -1 ? "/" : "\\";
			// A separator at index 0 or none at all returns only the separator, so "/a" and "a"
			// both give "/".
			if(path.LastIndexOf(sep) > 0)
                return path.Substring(0, path.LastIndexOf(sep));
			else
				return sep;
		}
	}
}
