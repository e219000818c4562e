/*
 * Keeps one INI file's parsed contents in memory for subclasses. Init records the path and loads
 * the file through ReadFile. After that, IniRead and IniRead_int look values up by section and
 * key, and IniWrite changes them, saving everything back through SaveIni when auto-save is on.
 * Init has to run first, since every lookup goes through the data that ReadFile sets.
 */
using System.IO;
using System.Resources;
using System.Text;
using IniParser;
using IniParser.Model;

public class IniHelper
{
	public string m_sInipath = "";

	private IniData m_oIniData;

	private bool m_bAutoSave = true;

	public IniHelper()
	{
	}

	protected void SaveIni()
	{
		using TextWriter textWriter = new StreamWriter(m_sInipath, append: false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		StringIniParser stringIniParser = new StringIniParser();
		textWriter.Write(stringIniParser.WriteString(m_oIniData));
		textWriter.Close();
	}

	private void ReadFile()
	{
		StringIniParser stringIniParser = new StringIniParser();
		// With no file, start from empty data so it can be written and saved.
		if (!File.Exists(m_sInipath))
		{
			m_oIniData = new IniData();
			return;
		}
		using TextReader textReader = new StreamReader(m_sInipath, Encoding.UTF8);
		m_oIniData = stringIniParser.ParseString(textReader.ReadToEnd());
		textReader.Close();
	}

	protected void Init(string iniFile, bool autoSave = true)
	{
		m_sInipath = iniFile;
		ReadFile();
		m_bAutoSave |= autoSave;
	}

	public void IniWrite(string Section, string Key, string Value)
	{
		m_oIniData[Section][Key] = Value;
		if (m_bAutoSave)
		{
			SaveIni();
		}
	}

	public string IniRead(string Section, string Key, string dftValue = "")
	{
		string result = m_oIniData[Section][Key];
		// A null lookup result means the key is absent, so dftValue is returned.
		if (result != null)
		{
			return result;
		}
		return dftValue;
	}

	public int IniRead_int(string section, string key, int dftValue = 0)
	{
		string text = m_oIniData[section][key];
		// Absent or non-numeric text, such as "abc", gives dftValue.
		if (text != null && int.TryParse(text, out var result))
		{
			return result;
		}
		return dftValue;
	}

	public bool ExistINIFile()
	{
		return File.Exists(m_sInipath);
	}
}
