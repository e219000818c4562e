/*
 * Holds a UTF-8 text configuration file as an in-memory list of lines. The constructor reads the
 * list once and only Save writes it back, while Chg marks edits not yet saved. Two layouts are
 * handled: flat "key=value" lines go through the indexer, and brace-delimited blocks holding
 * "directive value;" lines go through GetConf and the two SetConf overloads. The block methods
 * take a chain of names, where each name but the last selects a nested block found by counting
 * braces, and the last name picks the directive inside it. AiCfg is a plain holder for two port
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// 配置文件：ai.cfg
/// </summary>
public class AiCfg
{
	public int port
	{
		get;
		set;
	}
	public int port_ssl
	{
		get;
		set;
	}
}
/// <summary>
/// 文本配置文件
/// </summary>
public class TextCfgFile
{
	private string path;
	/// <summary>
	/// Every read and edit works on this list, and the file itself is touched again only by Save.
	/// </summary>
	private List<string> lines = new List<string>();
	private Dictionary<string, string> values = new Dictionary<string, string>();
	/// <summary>
	/// Set by every edit that changes a line and cleared by Save, while edits that find the value
	/// already in place leave it as it is.
	/// </summary>
	public bool Chg
	{
		get;
		private set;
	}
	public TextCfgFile(string path)
	{
		this.path = path;
		ReadFile();
	}
	/// <summary>
	/// If the file is missing, the list stays empty and Save later creates the file.
	/// </summary>
	private void ReadFile()
	{
		if (File.Exists(path))
		{
			using (TextReader reader = new StreamReader(path, System.Text.Encoding.UTF8))
			{
				string line = null;
				while ((line = reader.ReadLine()) != null)
				{
					lines.Add(line);
				}
				reader.Close();
			}
		}
	}
	public string this[string key]
	{
		get
		{
			foreach (string line in lines)
			{
				// The key goes into the pattern unescaped, and the first matching line wins; for
				// example "port = 8080" gives "8080", but "port_ssl=1" does not match "port".
				var m = Regex.Match(line, "^(\\s)*" + key + "(\\s)*=(\\s)*(?<val>.*?)$");
				if (m.Success)
				{
					return m.Result("${val}");
				}
			}
			return string.Empty;
		}
		set
		{
			for (int i = 0; i < lines.Count; i++)
			{
				var m = Regex.Match(lines[i], "^(\\s)*" + key + "(\\s)*=(\\s)*(?<val>.*?)$");
				if (m.Success)
				{
					if (m.Groups["val"].Value == value)
					{
						return;
					}
					// Everything before the old value, meaning the key, spaces and '=', is kept as
					// it was.
					lines[i] = lines[i].Substring(0, m.Groups["val"].Index) + value;
					Chg = true;
					return;
				}
			}
			//添加项
			string newLine = $"{key}={value}";
			lines.Add(newLine);
			Chg = true;
		}
	}
	/// <summary>
	/// 获取一个Section
	/// </summary>
	/// <param name="start">开始行</param>
	/// <returns>返回开始行和结束行(包含)</returns>
	private Section _GetSection(int start)
	{
		// The stack starts with the brace that the start line is taken to open, so the block ends
		// on the line where the stack empties; a line like "{ a; }" neither pushes nor pops.
		Stack<string> stack = new Stack<string>();
		stack.Push("{");

		for (int i = start + 1; i < lines.Count; i++)
		{
			string line = lines[i].Trim();
			if (line.StartsWith("#"))
			{
				continue;
			}
			//处理行内注释。
			if (line.IndexOf("#") > 0)
			{
				line = line.Substring(0, line.IndexOf("#")).Trim();
			}

			if (line.EndsWith("{"))
			{
				stack.Push("{");
			}

			if (line.EndsWith("}") && !line.Contains("{"))
			{
				stack.Pop();
			}
			if (stack.Count == 0)
			{
				return new Section(start, i);
			}
		}
		// An unclosed block runs to the last line of the list.
		return new Section(start, lines.Count - 1);
	}
	private Section GetSection(string key, int start = 0, int end = -1)
	{
		string c = GetKeyRegex(key);
		int i = start;
		// -1 stands for the whole list, and the scan stops before end, so a block's own closing
		// line is never matched as a key.
		end = end == -1 ? lines.Count : end;
		for (; i < end; i++)
		{
			if (Regex.IsMatch(lines[i], c))
			{
				var sec = _GetSection(i);
				if (end != -1 && sec.end > end)
				{
					return null;
				}
				return sec;
			}
		}
		return null;
	}
	/// <summary>
	/// With one key left, the current block is returned without checking that the directive is in
	/// it. For an earlier key, a later block with the same name is tried only when a deeper key is
	/// missing from an earlier one.
	/// </summary>
	private Section GetSection(Section sec, params string[] keys)
	{
		List<string> ls = new List<string>(keys);
		if (ls.Count == 1)
		{
			return sec;
		}
		string key = ls[0];
		ls.RemoveAt(0);
		Section sect = null;
		int start = sec.start;
		while ((sect = GetSection(key, start, sec.end)) != null)
		{
			// Resuming at the closing line skips the nested lines of the block just tried.
			start = sect.end;
			var res = GetSection(sect, ls.ToArray());
			if (res != null)
			{
				return res;
			}
		}

		return null;
	}
	private string GetKeyRegex(string key)
	{
		var reg = Regex.Escape(key);
		// Spaces in the key match any whitespace run, and the key must be followed by a space, "{"
		// or ";", so "listen" matches "  listen 80;" but not "listen_port 1;".
		reg = "^(\\s*)" + reg.Replace("\\ ", "(\\s+)") + "( |{|;)";
		return reg;
	}
	private int GetLine(Section sec, string key)
	{
		string reg = GetKeyRegex(key);
		// The range is inclusive, so the block's header line is searched too.
		for (int i = sec.start, len = sec.end; i <= len; i++)
		{
			if (Regex.IsMatch(lines[i], reg))
			{
				return i;
			}
		}
		return -1;
	}
	private string GetValue(Section sec, string key)
	{
		int line;
		if ((line = GetLine(sec, key)) == -1)
		{
			return null;
		}
		return GetValue(lines[line], key);
	}
	private string GetValue(string line, string key)
	{
		string reg = GetKeyRegex(key);
		var m = Regex.Match(line, reg);
		// The pattern is anchored at the start, so the match length is where the value begins; "
		// listen 80 ssl; # main" gives "80 ssl".
		var v = line.Substring(m.Length);

		if (v.IndexOf("#") > -1)
		{
			v = v.Substring(0, v.IndexOf("#"));
		}

		return v.Trim().TrimEnd(';').TrimEnd();
	}
	/// <summary>
	/// 根据key链取值
	/// </summary>
	/// <param name="keys"></param>
	/// <returns></returns>
	public string GetConf(params string[] keys)
	{
		if (keys.Length == 0)
		{
			return "";
		}

		Section whole = new Section(0, lines.Count - 1);

		// A missing block gives "", but a found block without the directive gives null, because
		// GetValue returns null.
		Section sec = GetSection(whole, keys);
		if (sec == null)
		{
			return "";
		}

		return GetValue(sec, keys[keys.Length - 1]);
	}
	public bool SetConf(bool enable, params string[] keys)
	{
		if (keys.Length == 0)
		{
			return false;
		}

		Section whole = new Section(0, lines.Count - 1);
		Section sec = GetSection(whole, keys);
		if (sec == null)
		{
			return false;
		}
		string key = keys[keys.Length - 1];
		// This searches only the section found above. When the key is not
		// there, a line starting with "#" plus the key is tried.
		var l = GetLine(sec, key);
		if (l == -1)
		{
			l = GetLine(sec, "#" + key);
		}
		if (l == -1)
		{
			// The new line copies the indentation of the file's second-to-last line and goes in at
			// that index; with 5 lines it lands at index 3.
			string line = (whole.end >= 1 ? lines[whole.end - 1].Substring(0, lines[whole.end - 1].Length - lines[whole.end - 1].TrimStart().Length) : "") + (enable ? "" : "#") + key;
			if (!line.TrimEnd().EndsWith(";"))
			{
				line += ";";
			}
			lines.Insert(Math.Max(whole.end - 1, 0), line);
		}
		else
		{
			var str = lines[l];
			var pre = lines[l].Trim().StartsWith("#");
			// If the line is already in the wanted state, the method returns false and Chg is left
			// unchanged.
			if (pre == !enable)
			{
				return false;
			}
			if (enable)
			{
				lines[l] = str.Substring(0, str.IndexOf("#")) + str.Substring(str.IndexOf("#") + 1);
			}
			else
			{
				// Puts '#' before the first non-space text, so "    gzip on;" becomes "    #gzip
				// on;".
				lines[l] = str.Substring(0, str.IndexOf(str.Trim())) + "#" + str.Substring(str.IndexOf(str.Trim()));
			}
		}
		Chg = true;
		return true;
	}
	public bool SetConf(string value, params string[] keys)
	{
		if (keys.Length == 0)
		{
			return false;
		}

		Section whole = new Section(0, lines.Count - 1);
		Section sec = GetSection(whole, keys);
		if (sec == null)
		{
			return false;
		}
		string key = keys[keys.Length - 1];
		var l = GetLine(sec, key);
		if (l == -1)
		{
			// A new key is added just before the last line of the section.
			string line = (sec.end >= 1 ? lines[sec.end - 1].Substring(0, lines[sec.end - 1].Length - lines[sec.end - 1].TrimStart().Length) : "") + key + " " + value;
			if (!line.TrimEnd().EndsWith(";"))
			{
				line += ";";
			}
			// The indentation comes from the line above the closing one, and for a single key the
			// whole file is the block.
			lines.Insert(Math.Max(sec.end, 0), line);
		}
		else
		{
			// A trailing comment is kept along with the spaces before it, so "    listen 80;  #
			// http" set to 8080 becomes "    listen 8080;  # http".
			string extra = "";
			if (lines[l].IndexOf("#") != -1)
			{
				extra = lines[l].Substring(lines[l].IndexOf("#"));
				var tmp = lines[l].Substring(0, lines[l].IndexOf("#"));
				extra = tmp.Substring(tmp.TrimEnd().Length) + extra;
			}

			var v2 = GetValue(lines[l], key);
			if (v2 == value)
			{
				return false;
			}

			var str = lines[l].Substring(0, lines[l].Length - lines[l].TrimStart().Length) + key + " " + value;
			if (!str.TrimEnd().EndsWith(";"))
			{
				str += ";";
			}
			str += extra;
			lines[l] = str;
		}
		Chg = true;
		return true;
	}
	/// <summary>
	/// The pattern is tested against each line on its own.
	/// </summary>
	public bool Contains(string regex)
	{
		for (int i = 0; i < lines.Count; i++)
		{
			if (Regex.IsMatch(lines[i], regex))
			{
				return true;
			}
		}
		return false;
	}
	public void Save(bool bom = true)
	{
		if (!string.IsNullOrEmpty(Path.GetDirectoryName(path)) && !Directory.Exists(Path.GetDirectoryName(path)))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
		}

		// This overwrites the file, and WriteLine ends each line with the platform newline.
		using (TextWriter writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(bom)))
		{
			foreach (string line in lines)
			{
				writer.WriteLine(line);
			}
			writer.Close();
		}
		Chg = false;
	}
	/// <summary>
	/// Inclusive line indexes of a block's header line and its closing line.
	/// </summary>
	private class Section
	{
		public int start;
		public int end;
		public Section(int start, int end)
		{
			this.start = start;
			this.end = end;
		}
	}
}
