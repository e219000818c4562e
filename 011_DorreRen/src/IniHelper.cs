/*
 * Wraps one INI file that is loaded wholly into memory with the IniParser library. Init records
 * the path and parses the file. IniRead and IniRead_int look values up with caller-supplied
 * defaults. IniWrite changes the in-memory data and, while auto-save is on, rewrites the entire
 * file. Init must run before any read or write, since the data starts null.
 */
using System;
using System.Text;

using System.Resources;

using System.IO;
using System.Diagnostics.Contracts;

using IniParser;
using IniParser.Model;

using CLDBCommon;

/// <summary>
/// Summary description for IniHelper
/// </summary>
public class IniHelper
{
    public string m_sInipath = "";
    IniData m_oIniData = null;
    bool m_bAutoSave = true;

    protected void SaveIni()
    {
        // The whole file is overwritten as UTF-8 without a byte-order mark on every save.
        using (TextWriter tw = new StreamWriter(m_sInipath, false, new UTF8Encoding(false)))
        {
            StringIniParser parser = new StringIniParser();
            tw.Write(parser.WriteString(m_oIniData));
            tw.Close();
        }
    }

    private void ReadFile()
    {
        StringIniParser parser = new StringIniParser();
        // When the file is missing, m_oIniData starts empty so a new file can be written.
        if (File.Exists(m_sInipath))
        {
            using (TextReader tr = new StreamReader(m_sInipath, Encoding.UTF8))
            {
                m_oIniData = parser.ParseString(tr.ReadToEnd());
                tr.Close();
            }
        }
        else
        {
            m_oIniData = new IniData();
        }
    }

    protected void Init(string iniFile, bool autoSave = true)
    {
        m_sInipath = iniFile;
        this.ReadFile();
        // Passing false disables auto-save.
        m_bAutoSave = autoSave;
    }

    public void IniWrite(string Section, string Key, string Value)
    {
        m_oIniData[Section][Key] = Value;
        if (m_bAutoSave)
            this.SaveIni();
    }

    public string IniRead(string Section, string Key, string dftValue="")
    {
        // A missing key yields dftValue.
        string str = m_oIniData[Section][Key];
        return str == null ? dftValue : str;
    }

    public int IniRead_int(string section, string key, int dftValue=0)
    {
        string str = m_oIniData[section][key];
        int ival;
        // Non-numeric text such as "abc", or a value beyond int range, falls back to dftValue.
        if (str!=null && Int32.TryParse(str, out ival))
            return ival;
        else
            return dftValue;
    }

    ///<summary>
    /// 判断INI文件是否存在.
    ///</summary>
    ///<returns></returns>
    public bool ExistINIFile()
    {
        return File.Exists(m_sInipath);
    }
}
