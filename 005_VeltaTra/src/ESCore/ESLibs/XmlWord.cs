/*
 * Fills a WordprocessingML (.docx) template with data by editing the XML parts inside its zip
 * package through SharpZipLib. MakeDataDefine first turns template tags, found between a start and
 * an end delimiter in run text, into bookmarks named with the ES_ prefix. Later, FillDataToWord
 * converts a dictionary of columns into a DataSet, finds each bookmark's run, expands table rows,
 * columns or the whole body per record, and writes text or images into those runs. Parts are
 * loaded lazily into a shared cache and only reach the package when a Save overload rewrites every
 * cached part plus any new image files. The IndexTable id counters must be seeded by InitMarkId
 * and InitMaxId before bookmarks, relationships or drawings are numbered, and MakeXmlNodeByMark
 * must record a header's or footer's relationship part before CreatePicRel places an image there.
 * Static helpers test for Open XML packages and drive the Word application through COM to convert
 * files to .docx or PDF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections;
using System.Data;
using System.Web.Services.Description;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
namespace ESCore.ESLibs
{
    /// <summary>
    /// An instance owns one open ZipFile from construction until Dispose or Close. Every edit lives
    /// in the cached XmlDocument objects until a Save call writes them back into a package.
    /// </summary>
    public class XmlWord:IDisposable
    {
        /// <summary>
        /// Part names inside the package. Only header1 to header3 and footer1 to footer3 are ever
        /// scanned, so tags in header or footer parts with other numbers are not found.
        /// </summary>
        private const string cstFN_Document = "word/document.xml";
        private const string cstFN_Header1 = "word/header1.xml";
        private const string cstFN_Header2 = "word/header2.xml";
        private const string cstFN_Header3 = "word/header3.xml";
        private const string cstFN_Footer1 = "word/footer1.xml";
        private const string cstFN_Footer2 = "word/footer2.xml";
        private const string cstFN_Footer3 = "word/footer3.xml";
        /// <summary>
        /// Relationship parts paired with the parts above. FN2Rels maps a header or footer part to
        /// its entry here, and CreatePicRel appends image relationships to these parts.
        /// </summary>
        private const string cstFN_RELS = "word/_rels/document.xml.rels";
        private const string cstFN_RELS_Header1 = "word/_rels/header1.xml.rels";
        private const string cstFN_RELS_Header2 = "word/_rels/header2.xml.rels";
        private const string cstFN_RELS_Header3 = "word/_rels/header3.xml.rels";
        private const string cstFN_RELS_Footer1 = "word/_rels/footer1.xml.rels";
        private const string cstFN_RELS_Footer2 = "word/_rels/footer2.xml.rels";
        private const string cstFN_RELS_Footer3 = "word/_rels/footer3.xml.rels";
        /// <summary>
        /// The content types part. AddPicContentType adds a Default entry to it for each new image
        /// extension.
        /// </summary>
        private const string cstFN_Content_Types = "[Content_Types].xml";
        /// <summary>
        /// Every bookmark this class creates or looks for is this prefix plus the field name; for
        /// example, a field named total becomes the bookmark ES_total.
        /// </summary>
        private const string cstES_Prefix = "ES_";
        /// <summary>
        /// ExpendTable appends these suffixes to the bookmark it keeps in the first cloned row
        /// (_R_) or column (_C_). Both end with _RNGEND, which is what ClearTmpDetailData matches
        /// to find expanded regions.
        /// </summary>
        private const string cstES_Postfix = "_RNGEND";
        private const string cstES_Postfix_R = "_R_RNGEND";
        private const string cstES_Postfix_C = "_C_RNGEND";
        /// <summary>
        /// Keys of the IndexTable counters: drawing docPr ids, picture cNvPr ids, relationship rId
        /// numbers, media image numbers and bookmark ids.
        /// </summary>
        private const string cstIND_docPr = "docPr";
        private const string cstIND_cNvPr = "cNvPr";
        private const string cstIND_RelId = "RelId";
        private const string cstIND_RelPicId = "RelPicId";
        private const string cstIND_MarkId = "MarkId";

        /// <summary>
        /// One tag occurrence mapped back onto the w:t nodes of a paragraph. StartIndex is the
        /// offset in StartNode's text where the start delimiter begins, and EndIndex is the offset
        /// just past the end delimiter in EndNode's text; both can be the same node. Name is the
        /// text between the delimiters.
        /// </summary>
        private class DataDefine
        {
            public XmlNode StartNode;
            public XmlNode EndNode;
            public int StartIndex;
            public int EndIndex;
            public string Name;
        }


        /// <summary>
        /// Stays null unless SetMergeRowCol gets a positive row count and a positive column count.
        /// While it is null, mail merge repeats the whole body instead of laying records out in a
        /// grid of tables.
        /// </summary>
        private MergeRowCol MergeRowCol = null;
        private string FilePath { get; set; }
        private ZipFile ZipFile { get; set; }
        /// <summary>
        /// Sets the mail merge grid of row by col records per page. A zero or negative argument
        /// leaves any earlier setting in place.
        /// </summary>
        public void SetMergeRowCol(int row, int col)
        {
            if (row <= 0 || col <= 0)
                return;
            MergeRowCol = new MergeRowCol(row, col);
        }
        /// <summary>
        /// RtId, st and SaveData are read by SaveData2DB. st also supplies the work directory when
        /// CreatePicRel needs a temporary file.
        /// </summary>
        public string RtId { get; set; }
        public CESTypeConnState st { get; set; }
        public Boolean SaveData { get; set; }


        /// <summary>
        /// Cache of parsed parts, keyed by their names in the package. Every part loaded here is
        /// written back by SaveChanges, whether it was changed or only read.
        /// </summary>
        private Dictionary<string, XmlDocument> XmlDocuments = new Dictionary<string, XmlDocument>();
        /// <summary>
        /// One namespace manager per loaded document, so prefixes that AppendChild registers later
        /// stay visible to XPath queries on that document.
        /// </summary>
        private Dictionary<XmlDocument, XmlNamespaceManager> XmlNamespaces = new Dictionary<XmlDocument, XmlNamespaceManager>();
        /// <summary>
        /// Maps the package entry name of each new image (word/media/imageN.ext) to the file on
        /// disk whose bytes SaveChanges copies into that entry.
        /// </summary>
        private Dictionary<string, string> Rels = new Dictionary<string, string>();
        /// <summary>
        /// Running counters keyed by the cstIND_ names. SetMaxId only raises a counter and GetMaxId
        /// increments it before returning it, so the ids handed out keep growing.
        /// </summary>
        private Dictionary<string, int> IndexTable = new Dictionary<string, int>();
        /// <summary>
        /// Lower-cased file extensions already declared in [Content_Types].xml, filled on the first
        /// call to AddPicContentType.
        /// </summary>
        private List<string> ContentTypes = new List<string>();

        /// <summary>
        /// Maps a bookmark name found in a header or footer to that part's relationship part, so a
        /// picture placed there gets its relationship in the right file.
        /// </summary>
        private Dictionary<string, string> m_hHeaderFooterRels = new Dictionary<string, string>();

        /// <summary>
        /// Opens the package by path. The file stays held by the ZipFile until Dispose, and Save()
        /// writes back into it.
        /// </summary>
        public XmlWord(string path)
        {
            FilePath = path;
            ZipFile = new ZipFile(path);
        }

        public XmlDocument MainXmlDocument
        {
            get
            {
                return XmlDoc(cstFN_Document);
            }
        }

        /// <summary>
        /// Returns the cached document for a part, loading and caching it on first use. A missing
        /// part returns null and is not cached, so a later call scans the package again.
        /// </summary>
        private XmlDocument XmlDoc(string name)
        {
            if (XmlDocuments.ContainsKey(name))
            {
                return XmlDocuments[name];
            }

            MemoryStream stream = GetEntry(name);
            if (stream == null)
                return null;

            XmlDocument xml = new XmlDocument();
            // Each part is read as UTF-8 text straight into XmlDocument.Load.
            xml.Load(new StreamReader(stream, Encoding.UTF8));
            stream.Close();

            XmlDocuments.Add(name, xml);
            return xml;

        }

        /// <summary>
        /// Writes every cached part and every recorded image into the given zip inside a single
        /// update. SetEntity removes any entry with the same name first, so edited parts replace
        /// the originals. SharpZipLib pulls the stream contents when CommitUpdate runs.
        /// </summary>
        private void SaveChanges(ZipFile zip)
        {

            zip.BeginUpdate();
            foreach (String key in XmlDocuments.Keys)
            {
                MemoryStream stream = new MemoryStream();
                XmlDocuments[key].Save(stream);
                stream.Position = 0;
                SetEntity(zip, key, stream);
            }
            //rels
            foreach (String key in Rels.Keys)
            {
                // The image file is opened here but read during CommitUpdate, so it must still
                // exist on disk when the update is committed.
                FileStream fs = new FileStream(Rels[key], FileMode.Open, FileAccess.Read, FileShare.Read);
                SetEntity(zip, key, fs);
            }
            zip.CommitUpdate();
        }

        /// <summary>
        /// Rewrites the edited parts into the package opened by the constructor.
        /// </summary>
        public void Save()
        {
            SaveChanges(ZipFile);
        }

        /// <summary>
        /// Copies every directory and file entry of the source package into a new zip on the stream
        /// and commits that update. SaveChanges then runs as a second update, so the cached, edited
        /// parts replace their copied originals. Without the first pass the result would hold only
        /// the cached parts and images.
        /// </summary>
        public void Save(Stream stream)
        {
            ZipFile zip = ZipFile.Create(stream);

            zip.BeginUpdate();
            foreach (ZipEntry item in ZipFile)
            {
                if (item.IsDirectory)
                    zip.Add(item);
                if (item.IsFile)
                {
                    SetEntity(zip, item.Name, GetEntry(item));

                }
            }
            zip.CommitUpdate();

            SaveChanges(zip);
            zip.Close();
        }

        /// <summary>
        /// A path equal to the file that was opened updates it in place; any other path gets a
        /// fresh copy built the same way as Save(Stream).
        /// </summary>
        public void Save(string path)
        {


            if (FilePath == path)
            {
                Save();
                return;
            }
            ZipFile zip = ZipFile.Create(path);

            zip.BeginUpdate();
            foreach (ZipEntry item in ZipFile)
            {
                if (item.IsDirectory)
                    zip.Add(item);
                if (item.IsFile)
                {
                    SetEntity(zip, item.Name, GetEntry(item));

                }
            }
            zip.CommitUpdate();

            SaveChanges(zip);

            zip.Close();
        }

        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Closes the package and sets ZipFile to null. After this, parts not already cached can no
        /// longer be loaded and Save() cannot write.
        /// </summary>
        public void Dispose()
        {

            if (ZipFile != null)
                ZipFile.Close();

            ZipFile = null;


        }


        /// <summary>
        /// Replaces an entry by name: any entry with that name is deleted, and the stream is added
        /// under the same name within the caller's open update.
        /// </summary>
        private void SetEntity(ZipFile zip, string name, Stream ms)
        {
            foreach (ZipEntry item in zip)
            {
                if (item.Name != name)
                {
                    continue;
                }
                zip.Delete(item);
            }
            zip.Add(new MSDataSource(ms), name);
        }

        /// <summary>
        /// Adapts a stream to the IStaticDataSource interface that ZipFile.Add takes; the stream is
        /// handed over as is when the update is committed.
        /// </summary>
        private class MSDataSource : IStaticDataSource
        {
            private Stream Stream { get; set; }

            public MSDataSource(Stream ms)
            {
                Stream = ms;
            }

            //实现IStaticDataSource中的方法 
            public Stream GetSource()
            {
                return Stream;
            }
        }


        /// <summary>
        /// Copies the decompressed content of an entry of the opened package into a memory stream
        /// in buffer-sized chunks, then rewinds it so callers read from the start.
        /// </summary>
        private MemoryStream GetEntry(ZipEntry ze)
        {
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[12040];

            Stream s = ZipFile.GetInputStream(ze);
            int len = 0;
            while ((len = s.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, len);
            }
            s.Close();
            ms.Position = 0;
            return ms;

        }

        /// <summary>
        /// Searches the opened package linearly by entry name and returns null when no entry
        /// matches.
        /// </summary>
        private MemoryStream GetEntry(string name)
        {

            foreach (ZipEntry item in ZipFile)
            {
                if (item.Name != name)
                {
                    continue;
                }
                return GetEntry(item);
            }
            return null;
        }


        /// <summary>
        /// Gets each w:t node's range [Key, Value) in the paragraph's joined text. It finds the
        /// node where the match starts (start inside [Key, Value)) and the node where it ends (end
        /// inside (Key, Value]), with offsets relative to those nodes. Example with start tag {{
        /// and end tag }}: the texts "ab", "{{x" and "}}" give ranges [0,2), [2,5) and [5,7). The
        /// match at 2 with length 5 yields StartNode "{{x" at offset 0 and EndNode "}}" at offset
        /// 2.
        /// </summary>
        private DataDefine GetDataDefind(Dictionary<XmlNode, KeyValuePair<int, int>> list, int start, int end)
        {
            DataDefine d = new DataDefine();
            foreach (XmlNode n in list.Keys)
            {
                if (d.StartNode == null)
                {
                    if (start >= list[n].Key)
                    {
                        if (start < list[n].Value)
                        {
                            d.StartIndex = start - list[n].Key;
                            d.StartNode = n;
                        }
                    }
                }
                if (d.EndNode == null)
                {
                    if (end > list[n].Key)
                    {
                        if (end <= list[n].Value)
                        {
                            d.EndIndex = end - list[n].Key;
                            d.EndNode = n;
                            break;
                        }
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Joins the text of all the given w:t nodes, so a tag split across several runs is still
        /// found. It then matches the start tag, a non-empty name (shortest possible) and the end
        /// tag, with both delimiters escaped for the regex. Example with {{ and }}: the text
        /// "a{{x}}b{{y}}" yields two definitions, named x and y, in document order.
        /// </summary>
        private List<DataDefine> GetDataDefine(XmlNodeList list, string startTag, string endTag)
        {
            List<DataDefine> o = new List<DataDefine>();
            StringBuilder sb = new StringBuilder();
            Dictionary<XmlNode, KeyValuePair<int, int>> ll = new Dictionary<XmlNode, KeyValuePair<int, int>>();

            foreach (XmlNode n in list)
            {
                ll.Add(n, new KeyValuePair<int, int>(sb.Length, sb.Length + n.InnerText.Length));
                sb.Append(n.InnerText);
            }
            Match m = Regex.Match(sb.ToString(), Regex.Escape(startTag) + "(?<name>.+?)" + Regex.Escape(endTag));
            while (m.Success)
            {
                DataDefine d = GetDataDefind(ll, m.Index, m.Index + m.Length);
                d.Name = m.Result("${name}");
                o.Add(d);

                m = m.NextMatch();
            }

            return o;
        }

        /// <summary>
        /// Builds a namespace manager from the xmlns: declarations on the root element only, plus
        /// the root's own namespace under the empty prefix. Prefixes declared only on inner
        /// elements stay unknown until AppendChild registers them.
        /// </summary>
        private XmlNamespaceManager GetNamespace(XmlDocument xml)
        {
            if (XmlNamespaces.ContainsKey(xml))
            {
                return XmlNamespaces[xml];
            }
            XmlNamespaceManager ns = new XmlNamespaceManager(xml.NameTable);

            foreach (XmlAttribute att in xml.DocumentElement.Attributes)
            {
                if (att.Name.StartsWith("xmlns:"))
                {
                    ns.AddNamespace(att.Name.Substring("xmlns:".Length), att.Value);
                }
            }
            if (!string.IsNullOrEmpty(xml.DocumentElement.NamespaceURI))
            {
                ns.AddNamespace("", xml.DocumentElement.NamespaceURI);
            }

            XmlNamespaces.Add(xml, ns);
            return ns;
        }

        /// <summary>
        /// Returns the position of a row among the direct w:tr children of its table, or -1. The
        /// row must have a w:tbl ancestor.
        /// </summary>
        private int RowIndex(XmlNode tr, XmlNamespaceManager ns)
        {
            XmlNodeList trs = GetFirstParentNode(tr, "w:tbl").SelectNodes("./w:tr", ns);
            for (int i = 0; i < trs.Count; i++)
            {
                if (tr == trs[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the position of a cell among the direct w:tc children of its row, or -1.
        /// </summary>
        private int ColIndex(XmlNode tc, XmlNamespaceManager ns)
        {
            XmlNodeList trs = GetFirstParentNode(tc, "w:tr").SelectNodes("./w:tc", ns);
            for (int i = 0; i < trs.Count; i++)
            {
                if (tc == trs[i])
                {
                    return i;
                }
            }
            return -1;
        }



        /// <summary>
        /// 根据标记查找节点
        /// </summary>
        /// <param name="startwith_m_">如果以m_开头，使用简单表格导出方案</param>
        public ESDBTablesWord MakeDataDefine(string startTag, string endTag, bool startwith_m_, ref string repeat)
        {
            // Scans three places for tags: top-level body paragraphs, paragraphs in cells of
            // top-level tables, and paragraphs of header and footer parts. If any name occurs
            // twice, it returns an empty result and reports the names through repeat, without
            // touching the document. Otherwise it removes all existing ES_ bookmarks, wraps each
            // tag in a fresh ES_ bookmark and returns one table description per group. The groups
            // are "simple" for body, header, footer and m_ fields, Rn for row-expanded tables and
            // Cn for column-expanded ones.
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);

            List<string> fields = new List<string>();
            List<string> repeates = new List<string>();

            List<DataDefine> p_list = new List<DataDefine>();

            Dictionary<string, List<DataDefine>> d_list = new Dictionary<string, List<DataDefine>>();

            List<string> refFields = new List<string>();

            Dictionary<string, string> d_refs = new Dictionary<string, string>();

            foreach (XmlNode no in xml.SelectNodes("//w:body/w:p", ns))
            {
                List<DataDefine> d = GetDataDefine(no.SelectNodes("./w:r/w:t", ns), startTag, endTag);
                if (d.Count == 0)
                {
                    continue;
                }
                foreach (DataDefine n in d)
                {
                    // Every body occurrence is recorded here, duplicates included; these names
                    // later form the simple table.
                    refFields.Add(n.Name);
                    // The first sighting of a name goes to fields and each later one to repeates.
                    // A single repeat anywhere makes the method return before any bookmark is
                    // added.
                    if (!fields.Contains(n.Name))
                    {
                        fields.Add(n.Name);
                        continue;
                    }
                    repeates.Add(n.Name);
                }
                // Reversed so Addmark handles the later tags of a paragraph first. Splitting a run
                // for a later tag leaves the text before it unchanged, so the offsets of earlier
                // tags in the same node stay valid.
                d.Reverse();
                p_list.AddRange(d);
            }


            Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();
            // Table key counter. It grows for every top-level table, tagged or not, so keys can
            // skip numbers: T1 and T3 appear when the second table has no tags.
            int m = 1;
            #region 以row为单位的填充
            foreach (XmlNode no in xml.SelectNodes("//w:body/w:tbl", ns))
            {
                // Each table gets one layout, fixed by the first tag examined. Because tags are
                // visited backward, that is the last tag of the table's first tagged paragraph. A
                // c_ name makes the table byCol, anchored on that cell's column; any other name
                // not starting with m_ makes it byRow, anchored on that row. In the byRow case,
                // col holds the row index.
                CESEnum_TabStyle style = CESEnum_TabStyle.simple;
                int col = 0;
                foreach (XmlNode n in no.SelectNodes("./w:tr/w:tc/w:p", ns))
                {
                    List<DataDefine> d = GetDataDefine(n.SelectNodes("./w:r/w:t", ns), startTag, endTag);
                    if (d.Count == 0)
                    {
                        continue;
                    }

                    // Walking backward lets RemoveAt drop an entry without shifting the entries
                    // still to be visited.
                    for (int i = d.Count - 1; i >= 0; i--)
                    {
                        string f = d[i].Name;

                        // Column tags survive only in a byCol table and only in the anchor column;
                        // a dropped tag gets no bookmark and is not returned. Example: if c_a in
                        // column 2 is seen first, a c_b in column 3 or a plain name anywhere in
                        // that table is dropped.
                        if (f.StartsWith("c_"))
                        {
                            if (style == CESEnum_TabStyle.simple)
                            {
                                style = CESEnum_TabStyle.byCol;
                                col = ColIndex(GetFirstParentNode(n, "w:tc"), ns);
                            }
                            if (style == CESEnum_TabStyle.byRow)
                            {
                                d.RemoveAt(i);
                                continue;
                            }


                            if (style == CESEnum_TabStyle.byCol)
                            {
                                if (col != ColIndex(GetFirstParentNode(n, "w:tc"), ns))
                                {
                                    d.RemoveAt(i);
                                    continue;
                                }
                            }
                        }

                        // Row tags follow the same rule: only in a byRow table and only in the
                        // anchor row. Names starting with m_ pass both checks and are kept
                        // wherever they are.
                        if (!f.StartsWith("c_") && !f.StartsWith("m_"))
                        {
                            if (style == CESEnum_TabStyle.simple)
                            {
                                style = CESEnum_TabStyle.byRow;
                                col = RowIndex(GetFirstParentNode(n, "w:tr"), ns);
                            }
                            if (style == CESEnum_TabStyle.byCol)
                            {
                                d.RemoveAt(i);
                                continue;
                            }

                            if (style == CESEnum_TabStyle.byRow)
                            {
                                if (col != RowIndex(GetFirstParentNode(n, "w:tr"), ns))
                                {
                                    d.RemoveAt(i);
                                    continue;
                                }
                            }
                        }
                    }

                    // Kept table tags are listed under the table's key and checked for duplicates
                    // the same way as body tags.
                    foreach (DataDefine f in d)
                    {
                        if (!maps.ContainsKey("T" + m))
                        {
                            maps.Add("T" + m, new List<string>());

                        }
                        maps["T" + m].Add(f.Name);
                        if (!fields.Contains(f.Name))
                        {
                            fields.Add(f.Name);
                            continue;
                        }
                        repeates.Add(f.Name);
                    }
                    d.Reverse();
                    p_list.AddRange(d);

                }
                m++;
            }

            #endregion
            Dictionary<string, List<string>> dd = new Dictionary<string, List<string>>();
            #region 表头和页脚
            string[] headerFooterList = new string[]{
                    cstFN_Header1,
                    cstFN_Header2,
                    cstFN_Header3,
                    cstFN_Footer1,
                    cstFN_Footer2,
                    cstFN_Footer3
                    };

            foreach (string fn in headerFooterList)
            {
                XmlDocument xml1 = XmlDoc(fn);
                if (xml1 == null)
                    continue;
                XmlNamespaceManager ns1 = GetNamespace(xml1);

                // //w:p matches paragraphs at any depth in a header or footer, including inside
                // its tables. All names found here end up in the simple table.
                foreach (XmlNode no in xml1.SelectNodes("//w:p", ns))
                {
                    List<DataDefine> d = GetDataDefine(no.SelectNodes("./w:r/w:t", ns), startTag, endTag);
                    if (d.Count == 0)
                    {
                        continue;
                    }

                    // Definitions are kept per part because Addmark must insert the bookmarks into
                    // that part's own document.
                    if (!d_list.ContainsKey(fn))
                    {
                        d_list.Add(fn, new List<DataDefine>());
                    }
                    foreach (DataDefine n in d)
                    {
                        if (!dd.ContainsKey(fn))
                        {
                            dd.Add(fn, new List<string>());
                        }
                        dd[fn].Add(n.Name);

                        if (!fields.Contains(n.Name))
                        {
                            fields.Add(n.Name);
                            continue;
                        }
                        repeates.Add(n.Name);

                    }
                    d.Reverse();
                    d_list[fn].AddRange(d);

                }
            }
            #endregion

            // Holds one entry per extra occurrence, so a name a used three times contributes
            // "a,a".
            repeat = string.Join(",", repeates.ToArray());
            ESDBTablesWord list = new ESDBTablesWord();

            Dictionary<string, List<string>> d3 = new Dictionary<string, List<string>>();
            // Any duplicate ends the method here with an empty result, and the document keeps its
            // old bookmarks.
            if (repeates.Count > 0)
            {
                return list;
            }
            d3.Add("simple", new List<string>());
            // The simple table collects every body occurrence plus all header and footer names.
            if (refFields.Count > 0 || dd.Count > 0)
            {
                d3["simple"].AddRange(refFields);
                foreach (string k in dd.Keys)
                {
                    d3["simple"].AddRange(dd[k]);
                }
            }

            int rowTableCount = 0;
            int colTableCount = 0;

            // Turns each Tn group into an Rn or Cn table, numbered separately per kind in key
            // order. m_ names, or every name when startwith_m_ is set, go to simple instead, and a
            // group left empty yields no table. Example: T1 [a, b], T2 [c_x] and T3 [m_y, d] give
            // R1 [a, b], C1 [c_x] and R2 [d], with m_y added to simple.
            foreach (string key in maps.Keys)
            {
                List<string> l = new List<string>();
                string t = "R";
                foreach (string s in maps[key])
                {
                    //---------------新增需求，页眉、脚、标记以m_开头，还有表格合并的数据，以简单表格导出
                    if (s.StartsWith("m_") || startwith_m_)
                    {
                        d3["simple"].Add(s);
                    }
                    else
                    {
                        l.Add(s);
                    }

                    // A single c_ name marks the whole group as a column table.
                    if (s.StartsWith("c_"))
                    {
                        t = "C";
                    }
                }
                if (t == "C")
                {
                    if (l.Count > 0)
                    {
                        colTableCount += 1;
                        d3.Add(t + colTableCount, l);
                    }
                }
                else
                {

                    if (l.Count > 0)
                    {
                        rowTableCount += 1;
                        d3.Add(t + rowTableCount, l);
                    }
                }

            }
            // simple is kept only when it has at least one field.
            if (d3["simple"].Count == 0)
            {
                d3.Remove("simple");
            }
            // The order matters. Old ES_ bookmarks are removed first; then InitMarkId seeds the id
            // counter from the bookmarks that remain, so the ids Addmark hands out do not collide
            // with them.
            DelESBookMark();
            InitMarkId();
            Addmark(xml, p_list, ns);
            // Header and footer tags are bookmarked in their own parts but draw ids from the same
            // counter as the body.
            foreach (string fn in d_list.Keys)
            {
                XmlDocument xml1 = XmlDoc(fn);
                Addmark(xml1, d_list[fn], GetNamespace(xml1));
            }
            // Builds the result in the order the groups were added to d3, with one field per name.
            foreach (string key in d3.Keys)
            {
                ESDBTableWord t = new ESDBTableWord();

                t.Name = key;

                foreach (string s in d3[key])
                {
                    t.Fields.Add(new ESDBFieldWord() { Name = s });
                }
                list.Add(t);
            }

            return list;
        }

        /// <summary>
        /// Finds the named bookmark among the paragraph's direct children and prepares its content
        /// for filling. The first run after the start is kept, a picture in it is swapped for an
        /// empty w:t, and its text becomes a single preserved space. Every sibling between that run
        /// and the matching end is then removed. Returns the kept run, or null when the paragraph
        /// has no such bookmark; a run must follow the start in the same paragraph.
        /// </summary>
        private XmlNode MakeXmlNodeByMark(XmlDocument xml, XmlNode node, XmlNamespaceManager ns, string name)
        {
            XmlNode s = node.SelectSingleNode("./w:bookmarkStart[@w:name='" + name + "']", ns);
            if (s == null)
                return null;

            XmlNode e = node.SelectSingleNode("./w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
            XmlNode n = s.NextSibling;
            while (n.Name != "w:r")
            {
                n = n.NextSibling;
            }
            if (n.LastChild.Name == "w:drawing")
            {
                n.RemoveChild(n.LastChild);
                AppendChild(n, "w:t");
            }
            n.SelectSingleNode("./w:t", ns).InnerText = " ";

            ((XmlElement)n.SelectSingleNode("./w:t", ns)).SetAttribute("xml:space", "preserve");

            // Each pass advances s and then removes the node it just left, so removal never
            // disturbs the node being examined; bookmark markers are skipped and kept. Trace with
            // run, X, Y, end: X is removed when s reaches Y, Y when s reaches the end, and then
            // the loop stops. If the end lies in another paragraph, the walk runs to this
            // paragraph's last child.
            s = n.NextSibling;
            while (s != e)
            {
                s = s.NextSibling;
                if (s == null)
                {
                    break;
                }
                if (s.PreviousSibling.Name == "w:bookmarkStart" || s.PreviousSibling.Name == "w:bookmarkEnd")
                {
                    continue;
                }
                s.PreviousSibling.ParentNode.RemoveChild(s.PreviousSibling);
            }
            return n;
        }

        /// <summary>
        /// Looks for the named bookmark in order: top-level body paragraphs, then cell paragraphs
        /// of top-level tables, then header and footer paragraphs. The first match is prepared by
        /// the overload above; the method returns null when there is none. A hit in a header or
        /// footer also records that part's relationship part for CreatePicRel.
        /// </summary>
        private XmlNode MakeXmlNodeByMark(string name)
        {
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);
            XmlNode node = null;
            foreach (XmlNode n in xml.SelectNodes("//w:body/w:p", ns))
            {
                node = MakeXmlNodeByMark(xml, n, ns, name);
                if (node != null)
                {
                    return node;
                }
            }
            Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();

            foreach (XmlNode no in xml.SelectNodes("//w:body/w:tbl", ns))
            {
                foreach (XmlNode n in no.SelectNodes("./w:tr/w:tc/w:p", ns))
                {
                    node = MakeXmlNodeByMark(xml, n, ns, name);
                    if (node != null)
                    {
                        return node;
                    }
                }
            }

            string[] headerFooterList = new string[]{
                    cstFN_Header1,
                    cstFN_Header2,
                    cstFN_Header3,
                    cstFN_Footer1,
                    cstFN_Footer2,
                    cstFN_Footer3
                    };

            foreach (string fn in headerFooterList)
            {
                XmlDocument xml1 = XmlDoc(fn);
                if (xml1 == null)
                    continue;
                XmlNamespaceManager ns1 = GetNamespace(xml1);

                foreach (XmlNode n in xml1.SelectNodes("//w:p", ns))
                {
                    node = MakeXmlNodeByMark(xml1, n, ns1, name);
                    if (node != null)
                    {
                        //记录附件地址，方便操作
                        if (!m_hHeaderFooterRels.ContainsKey(name))
                        {
                            m_hHeaderFooterRels.Add(name, FN2Rels(fn));
                        }
                        return node;
                    }
                }
            }

            return node;
        }

        /// <summary>
        /// Returns the relationship part for a header or footer part name, or an empty string for
        /// any other name.
        /// </summary>
        private String FN2Rels(String fn)
        {
            switch (fn)
            {
                case cstFN_Header1:
                    return cstFN_RELS_Header1;

                case cstFN_Header2:
                    return cstFN_RELS_Header2;

                case cstFN_Header3:
                    return cstFN_RELS_Header3;

                case cstFN_Footer1:
                    return cstFN_RELS_Footer1;

                case cstFN_Footer2:
                    return cstFN_RELS_Footer2;

                case cstFN_Footer3:
                    return cstFN_RELS_Footer3;
            }
            return "";
        }

        /// <summary>
        /// Returns the nearest ancestor with the given name, starting from the parent and never
        /// returning the node itself. The caller must pass a node that has such an ancestor.
        /// </summary>
        private XmlNode GetFirstParentNode(XmlNode node, string tagName)
        {
            while (node.ParentNode.Name != tagName)
            {
                node = node.ParentNode;
            }
            return node.ParentNode;
        }
        /// <summary>
        /// Makes room for one more record before the current one is written. byRow clones the row
        /// of the first mapped field; byCol clones each cell in that table holding an unmarked
        /// ES_c_ bookmark. Clones go before the originals, so they keep the values already written,
        /// while maps still points at the runs in the original row or cells for the next record to
        /// overwrite. When needMarkRng is set, one bookmark in the clone is renamed with a range
        /// suffix and given a new id; all other bookmarks in clones are removed.
        /// </summary>
        private void ExpendTable(Dictionary<string, XmlNode> maps, CESEnum_TabStyle tabStyle, Boolean needMarkRng)
        {
            Boolean CanMark = true;
            // needExtpend becomes false when the row after the first mapped row is an empty w:tr;
            // one such empty row is then deleted per clone, so a template with blank rows below
            // keeps its row count. Example: one template row, three blank rows and three records
            // give two clones and two deleted blank rows.
            if (tabStyle == CESEnum_TabStyle.byRow)
            {
                Boolean needExtpend = true;
                foreach (String key in maps.Keys)
                {
                    XmlNode tr = GetFirstParentNode(maps[key], "w:tr");
                    if (tr.NextSibling == null || tr.NextSibling.Name != "w:tr" || !string.IsNullOrEmpty(tr.NextSibling.InnerText))
                    {
                        break;
                    }
                    needExtpend = false;
                }


                foreach (string key in maps.Keys)
                {
                    XmlNode tr = GetFirstParentNode(maps[key], "w:tr");

                    XmlNamespaceManager ns = GetNamespace(tr.OwnerDocument);
                    // Bookmarks in the clone are renamed or removed, so the live ES_ names stay on
                    // the original row only.
                    XmlNode tr1 = tr.Clone();
                    foreach (XmlNode tc in tr1.SelectNodes("./w:tc/w:p", ns))
                    {
                        XmlNode s = tc.SelectSingleNode("./w:bookmarkStart[starts-with(@w:name,'ES_')]", ns);
                        if (s != null)
                        {
                            XmlNode e = tc.SelectSingleNode("./w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
                            // Only the first ES_ bookmark of the first clone is kept. It is
                            // renamed with _R_RNGEND and renumbered with a fresh id on both start
                            // and end, marking where the filled rows begin for ClearTmpDetailData.
                            if (needMarkRng && CanMark)
                            {
                                int id1 = GetMaxId(cstIND_MarkId);
                                s.Attributes["w:name"].Value = s.Attributes["w:name"].Value + cstES_Postfix_R;
                                s.Attributes["w:id"].Value = id1.ToString();
                                e.Attributes["w:id"].Value = id1.ToString();
                                CanMark = false;
                            }
                            else
                            {
                                s.ParentNode.RemoveChild(s);
                                if (e != null)
                                {
                                    e.ParentNode.RemoveChild(e);
                                }
                            }

                        }
                    }
                    //处理第一行的合并标记
                    tr.ParentNode.InsertBefore(tr1, tr);
                    // Clearing w:val from a restart vMerge in the original row makes that cell
                    // continue the vertical merge begun by its identical clone above, so merged
                    // cells span the repeated rows.
                    foreach (XmlNode tc in tr.SelectNodes("./w:tc/w:tcPr/w:vMerge[@w:val='restart']", ns))
                    {
                        tc.Attributes.Remove(tc.Attributes["w:val"]);
                    }

                    if (!needExtpend)
                    {
                        tr.ParentNode.RemoveChild(tr.NextSibling);
                    }


                    // Only one row is cloned per call, even when maps holds several fields.
                    break;


                }
            }
            else if (tabStyle == CESEnum_TabStyle.byCol)
            {
                // For columns, an empty cell after any mapped cell lets each clone consume one
                // trailing empty cell.
                Boolean needExtpend = true;
                foreach (String key in maps.Keys)
                {
                    XmlNode tc = GetFirstParentNode(maps[key], "w:tc");
                    if (tc.NextSibling != null && tc.NextSibling.Name == "w:tc" && string.IsNullOrEmpty(tc.NextSibling.InnerText))
                    {
                        needExtpend = false;
                    }

                }

                XmlNode tbl = null;

                foreach (String key in maps.Keys)
                {
                    tbl = GetFirstParentNode(maps[key], "w:tbl");
                    break;
                }
                {
                    XmlNamespaceManager ns = GetNamespace(tbl.OwnerDocument);

                    // Bookmarks already carrying the _C_RNGEND suffix are skipped, so the marked
                    // first clone is not cloned again on later calls. CanMark is reset per cell,
                    // so each cloned cell can keep one renamed bookmark on the first expansion.
                    foreach (XmlNode c in tbl.SelectNodes("./w:tr/w:tc/w:p/w:bookmarkStart[starts-with(@w:name,'ES_c_')]", ns))
                    {
                        if (c.Attributes["w:name"].Value.EndsWith(cstES_Postfix_C))
                        {
                            continue;
                        }

                        XmlNode tc = GetFirstParentNode(c, "w:tc");

                        CanMark = true;
                        XmlNode tc1 = tc.Clone();
                        foreach (XmlNode p in tc1.SelectNodes("./w:p", ns))
                        {
                            // Here the first bookmark of any name in each paragraph of the clone
                            // is taken, not only ES_ ones.
                            XmlNode s = p.SelectSingleNode("./w:bookmarkStart", ns);
                            if (s != null)
                            {
                                XmlNode e = p.SelectSingleNode("./w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
                                if (needMarkRng && CanMark)
                                {
                                    int id1 = GetMaxId(cstIND_MarkId);
                                    s.Attributes["w:name"].Value = s.Attributes["w:name"].Value + cstES_Postfix_C;
                                    s.Attributes["w:id"].Value = id1.ToString();
                                    e.Attributes["w:id"].Value = id1.ToString();
                                    CanMark = false;
                                }
                                else
                                {
                                    s.ParentNode.RemoveChild(s);
                                    if (e != null)
                                    {
                                        e.ParentNode.RemoveChild(e);
                                    }
                                }

                            }
                        }
                        tc.ParentNode.InsertBefore(tc1, tc);
                        if (!needExtpend)
                        {
                            tc.ParentNode.RemoveChild(tc.NextSibling);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Mail merge without a grid. Clones every body child except w:sectPr, so section
        /// properties are not duplicated, and inserts the clones in order before the first node of
        /// the original list. The originals, still referenced by the field map, are then
        /// overwritten with the next record. Records therefore appear in order with the template
        /// content last, with no page break between them.
        /// </summary>
        private void ExpendBody(XmlDocument xml, XmlNodeList bodyNodeList)
        {

            XmlNamespaceManager ns = GetNamespace(xml);

            //需要在nodeList的前面来添加

            XmlNode body = xml.SelectSingleNode("//w:body", ns);
            XmlNode firstNode = bodyNodeList[0];
            foreach (XmlNode temp in bodyNodeList)
            {
                if (temp.Name != "w:sectPr")
                {
                    body.InsertBefore(temp.Clone(), firstNode);
                }
            }
        }
        /// <summary>
        /// Snapshots body content for grid mail merge. The first call moves the live body nodes
        /// into a detached tmpRoot; they leave the body but stay referenced by the field map and
        /// keep receiving each record's values. Later calls store clones that freeze the record
        /// just written, so the list ends up as [live, record 1, record 2, ...], which FillData
        /// rotates before use.
        /// </summary>
        private void MakeNewNodeList(XmlDocument xml, XmlNodeList bodyNodeList, List<XmlNodeList> oMailMergeNodeList)
        {

            if (oMailMergeNodeList == null)
            {



                oMailMergeNodeList = new List<XmlNodeList>();
            }
            bool isClone = false;
            if (oMailMergeNodeList.Count >= 1)
            {
                isClone = true;
            }

            XmlElement tmpRoot = xml.CreateElement("tmpRoot");
            foreach (XmlNode node in bodyNodeList)
            {
                if (node.Name != "w:sectPr")
                {
                    if (isClone)
                    {
                        tmpRoot.AppendChild(node.Clone());
                    }
                    else
                    {
                        tmpRoot.AppendChild(node);
                    }
                }
            }
            oMailMergeNodeList.Add(tmpRoot.ChildNodes);
        }

        /// <summary>
        /// Empties the body, then adds ceil(dataCnt / (row × col)) grid tables separated by page
        /// breaks. Example: 10 records on a 2 by 2 grid give (10 + 3) / 4 = 3 tables and two
        /// breaks. FillData appends the section properties removed here again afterwards.
        /// </summary>
        private void InsertTab2Doc(XmlDocument xml, int dataCnt, int row, int col)
        {
            XmlNamespaceManager ns = GetNamespace(xml);
            XmlNode body = xml.SelectSingleNode("//w:body", ns);

            body.RemoveAll();
            int onePageCnt = row * col;
            int cnt = (dataCnt + onePageCnt - 1) / onePageCnt;
            for (int i = 0; i < cnt; i++)
            {
                XmlNode tbl = CreateTable(xml, row, col);
                body.AppendChild(tbl);
                if (i != cnt - 1)
                {
                    AddBreakPage(xml);
                }
            }
        }

        /// <summary>
        /// Appends an empty paragraph, then a paragraph whose run holds a page-type break.
        /// </summary>
        private void AddBreakPage(XmlDocument xml)
        {
            XmlNamespaceManager ns = GetNamespace(xml);
            XmlNode body = xml.SelectSingleNode("//w:body", ns);
            XmlNode node = AppendChild(body, "w:p", null, new Dictionary<string, string>() {
                                {"w:rsidR","00623DFE"},
                                {"w:rsidRDefault","00623DFE"}
                            });
            node = AppendChild(body, "w:p", null, new Dictionary<string, string>() {
                                {"w:rsidR","00623DFE"},
                                {"w:rsidRDefault","00623DFE"}
                            });
            XmlNode node1 = AppendChild(node, "w:r");
            AppendChild(node1, "w:br", null, new Dictionary<string, string>() {
                                {"w:type","page"}
                            });
        }

        /// <summary>
        /// Builds a borderless table of row by col cells with automatic widths; each cell gets
        /// properties and an empty paragraph. The unqualified main="1" attribute tags these tables
        /// so FillBodyByRowCol can select them apart from tables copied in from records.
        /// </summary>
        private XmlNode CreateTable(XmlDocument xml, int row, int col)
        {
            XmlNamespaceManager ns = GetNamespace(xml);
            XmlNode tbl = CreateElement(xml, ns, "w:tbl", null);
            AppendAttrs(tbl, ns, new Dictionary<string, string>(){
                                {"main","1"}
                            });
            XmlNode tblPr = AppendChild(tbl, "w:tblPr");
            AppendChild(tblPr, "w:tblStyle", null, new Dictionary<string, string>() {
                                {"w:val","a7"}
                            });
            AppendChild(tblPr, "w:tblW", null, new Dictionary<string, string>() {
                                {"w:w","0"},
                                {"w:type","auto"}
                            });
            XmlNode tblBorders = AppendChild(tblPr, "w:tblBorders");
            AppendChild(tblBorders, "w:top", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblBorders, "w:left", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblBorders, "w:bottom", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblBorders, "w:right", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblBorders, "w:insideH", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblBorders, "w:insideV", null, new Dictionary<string, string>() {
                                {"w:val","none"},
                                {"w:sz","0"},
                                {"w:space","0"},
                                {"w:color","auto"}
                            });
            AppendChild(tblPr, "w:tblLook", null, new Dictionary<string, string>() {
                                {"w:val","04A0"},
                                {"w:firstRow","1"},
                                {"w:lastRow","0"},
                                {"w:firstColumn","1"},
                                {"w:lastColumn","0"},
                                {"w:noHBand","0"},
                                {"w:noVBand","1"}
                            });
            XmlNode grid = AppendChild(tbl, "w:tblGrid", null, null);
            for (int i = 0; i < col; i++)
            {
                AppendChild(grid, "w:gridCol");
            }

            for (int i = 0; i < row; i++)
            {
                XmlNode tr = AppendChild(tbl, "w:tr", null, new Dictionary<string, string>() {
                                {"w:rsidR","00A844B8"},
                                {"w:rsidTr","00A844B8"}
                            });
                for (int j = 0; j < col; j++)
                {
                    XmlNode tc = AppendChild(tr, "w:tc");
                    XmlNode tcPr = AppendChild(tc, "w:tcPr");

                    AppendChild(tcPr, "w:tcW", null, new Dictionary<string, string>() {
                                {"w:w","0"},
                                {"w:type","auto"}
                            });

                    AppendChild(tc, "w:p", null, new Dictionary<string, string>() {
                                {"w:rsidR","00A844B8"},
                                {"w:rsidRDefault","00A844B8"}
                            });

                }





            }
            return tbl;
        }


        /// <summary>
        /// Places record i in the grid. The page is i / (row × col), computed as ceil((i + 1) /
        /// onePageCnt) − 1, followed by the row and column within that page. Example with a 2 by 3
        /// grid and i = 7: onePageCnt is 6, the page is (8 + 5) / 6 − 1 = 1, rowIndex is (7 mod 6)
        /// / 3 = 0 and colIndex is 1. The record's nodes are cloned into that cell ahead of its
        /// existing first child, keeping their order.
        /// </summary>
        private void FillBodyByRowCol(XmlDocument xml, List<XmlNodeList> mailMergeNodeList, int row, int col)
        {
            try
            {
                XmlNamespaceManager ns = GetNamespace(xml);


                int i = 0;
                int onePageCnt = row * col;
                foreach (XmlNodeList bodyNodeList in mailMergeNodeList)
                {

                    int pageIndex = (i + 1 + onePageCnt - 1) / onePageCnt - 1;
                    int rowIndex = (i % onePageCnt) / col;
                    int colIndex = (i % onePageCnt) % col;
                    // The main tables are selected again for each record; tables inside the
                    // inserted content lack main="1" and are not counted.
                    XmlNode insertNode = xml.SelectNodes("//w:body/w:tbl[@main='1']", ns)[pageIndex].SelectNodes("./w:tr", ns)[rowIndex].SelectNodes("./w:tc", ns)[colIndex];

                    XmlNode firstNode = insertNode.FirstChild;
                    foreach (XmlNode temp in bodyNodeList)
                    {

                        insertNode.InsertBefore(temp.Clone(), firstNode);
                    }

                    i++;
                }
            }
            catch (System.Exception ex)
            {

                throw ex;
            }

        }

        /// <summary>
        /// Fills one table of data. First the bookmark for each column is found and blanked;
        /// columns without a bookmark are ignored, and any c_ column switches to column expansion.
        /// The first record writes straight into the template. Each later record first makes room
        /// (by grid snapshot, body copy or table expansion) and then overwrites the same runs, so
        /// the template position holds the newest record.
        /// </summary>
        private void FillData(DataTable dt, bool mailMerge = false)
        {

            #region 以字段为单位填充

            CESEnum_TabStyle tabStyle = CESEnum_TabStyle.byRow;
            Dictionary<string, XmlNode> maps = new Dictionary<string, XmlNode>();



            foreach (DataColumn dc in dt.Columns)
            {
                if (dc.ColumnName.StartsWith("c_"))
                {
                    tabStyle = CESEnum_TabStyle.byCol;
                }
                // Looking up the bookmark also blanks its content, leaving the single run that
                // will receive values.
                XmlNode markNode = MakeXmlNodeByMark(cstES_Prefix + dc.ColumnName);
                if (markNode != null)
                {
                    maps.Add(dc.ColumnName, markNode);
                }
            }
            // Column-expanded fills refuse more than 63 records and throw with a message from
            // ResourceExternal.
            if (tabStyle == CESEnum_TabStyle.byCol && dt.Rows.Count > 63)
            {
                throw new System.Exception(ResourceExternal.Name(53144));
            }
            // A single record, or no bookmark found, needs no expansion; the simple style makes
            // ExpendTable do nothing.
            if (dt.Rows.Count == 1 || maps.Count == 0)
            {
                tabStyle = CESEnum_TabStyle.simple;
            }

            int i = 0;
            XmlNodeList bodyNodeList = null;
            // The grid path needs both the mail merge flag and a grid set by SetMergeRowCol.
            Boolean mailMerge1 = mailMerge && MergeRowCol != null;
            List<XmlNodeList> mailMergeNodeList = new List<XmlNodeList>();
            // Copy of the untouched body, taken only to recover its section properties after
            // InsertTab2Doc empties the real body.
            XmlNode body1 = MainXmlDocument.SelectSingleNode("//w:body", GetNamespace(MainXmlDocument)).Clone();
            foreach (DataRow dataRow in dt.Rows)
            {
                if (i > 0)
                {
                    if (mailMerge)
                    {
                        if (mailMerge1)
                        {
                            MakeNewNodeList(MainXmlDocument, bodyNodeList, mailMergeNodeList);
                        }
                        else
                        {
                            ExpendBody(MainXmlDocument, bodyNodeList);
                        }
                    }
                    else
                    {
                        // Only the first expansion, made before the second record, asks
                        // ExpendTable to mark the start of the range.
                        ExpendTable(maps, tabStyle, i == 1);
                    }

                }
                else if (mailMerge)
                {
                    // Body children are captured once, before any filling; every later snapshot or
                    // copy clones this same node list.
                    bodyNodeList = MainXmlDocument.SelectNodes("//w:body/*", GetNamespace(MainXmlDocument));
                    if (mailMerge1)
                    {
                        MakeNewNodeList(MainXmlDocument, bodyNodeList, mailMergeNodeList);
                    }
                }


                foreach (string key in maps.Keys)
                {
                    // Values from FillData(Dictionary) are already WordData. Anything else is
                    // wrapped as a string; that includes DBNull from cells no value reached, whose
                    // empty text GetV writes as a blank.
                    if (dataRow[key] is WordData)
                    {
                        SetItemVal(maps, key, dataRow[key] as WordData);
                    }
                    else
                    {
                        SetItemVal(maps, key, new WordData() { Val = dataRow[key], BaseType = CESEnum_BaseType.esBaseTypeString });
                    }

                }

                i++;

            }

            if (mailMerge1)
            {
                if (dt.Rows.Count > 0)
                {
                    InsertTab2Doc(MainXmlDocument, dt.Rows.Count, MergeRowCol.Row, MergeRowCol.Col);
                    // Moves the live entry, which holds the last record, from the front to the
                    // back. Example with 3 records: [record 3, record 1, record 2] becomes [record
                    // 1, record 2, record 3].
                    if (mailMergeNodeList.Count > 1)
                    {
                        mailMergeNodeList.Add(mailMergeNodeList[0]);

                        mailMergeNodeList.RemoveAt(0);
                    }
                    FillBodyByRowCol(MainXmlDocument, mailMergeNodeList, MergeRowCol.Row, MergeRowCol.Col);
                    XmlNode body = MainXmlDocument.SelectSingleNode("//w:body", GetNamespace(MainXmlDocument));
                    // Puts the original section properties back as the last child of the rebuilt
                    // body.
                    XmlNode body2 = body1.SelectSingleNode("//w:sectPr", GetNamespace(MainXmlDocument));
                    body.AppendChild(body2);
                }
            }
            #endregion
        }

        /// <summary>
        /// Writes one value into a field's run. Pictures become an inline drawing linked to the
        /// image file; every other type goes through GetV as text.
        /// </summary>
        private void SetItemVal(Dictionary<string, XmlNode> maps, string name, WordData data)
        {
            if (data.BaseType == CESEnum_BaseType.esBaseTypePic)
            {
                string path = data.Val == null ? "" : data.Val.ToString();
                // If the picture file does not exist, the field stays as text: a drawing left from
                // an earlier record is replaced with an empty w:t.
                if (!File.Exists(path))
                {
                    if (maps[name].LastChild.Name == "w:drawing")
                    {
                        maps[name].RemoveChild(maps[name].LastChild);
                        AppendChild(maps[name], "w:t");
                    }
                    return;
                }
                XmlNamespaceManager ns = GetNamespace(maps[name].OwnerDocument);
                int dpi = 96;
                Size size = GetPicSize(path, ref dpi);
                try
                {

                    int w = 0;
                    int h = 0;
                    XmlNode f1 = maps[name];
                    // Scaling applies only when the run sits directly in a cell paragraph and both
                    // the cell width (tcW) and the row height (trHeight) parse to positive
                    // numbers. Any failure in this block is swallowed, and the original image is
                    // used unscaled.
                    if (f1.ParentNode.ParentNode.Name == "w:tc")
                    {
                        int.TryParse(f1.ParentNode.ParentNode.SelectSingleNode("./w:tcPr/w:tcW", ns).Attributes["w:w"].Value, out w);
                        int.TryParse(f1.ParentNode.ParentNode.ParentNode.SelectSingleNode("./w:trPr/w:trHeight", ns).Attributes["w:val"].Value, out h);

                        if (w > 0 && h > 0)
                        {
                            // The cell size is converted from twips to screen pixels, minus 2 for
                            // borders. The image is scaled by the larger of its width and height
                            // ratios, so it fits and keeps its aspect. Example: a 2880 by 1440
                            // twip cell at 96 dpi gives 190 by 94 pixels. A 400 by 100 image has
                            // ratios 2.11 and 1.06, so its width becomes 190 and its height 100 ×
                            // 190 / 400 = 47.
                            double wp = DXA2PX(w);
                            double hp = DXA2PX(h);
                            //边框
                            wp = wp - 2;
                            hp = hp - 2;

                            int w1 = size.Width;
                            int h1 = size.Height;
                            int w2 = 0;
                            int h2 = 0;

                            double r1 = w1 * 1.0 / wp;
                            double r2 = h1 * 1.0 / hp;

                            if (r1 >= r2)
                            {
                                w2 = (int)wp;
                                h2 = h1 * w2 / w1;
                            }
                            else
                            {
                                h2 = (int)hp;
                                w2 = w1 * h2 / h1;

                            }
                            // Integer division can give 0 for very thin images; a minimum of 1
                            // pixel keeps the Bitmap size valid.
                            if (w2 <= 0)
                            {
                                w2 = 1;
                            }
                            if (h2 <= 0)
                            {
                                h2 = 1;
                            }

                            // Draws the image onto a white canvas of the target size, which
                            // becomes the picture that is embedded.
                            Image img1 = Image.FromFile(path);
                            Bitmap img2 = new Bitmap(w2, h2);

                            Graphics graph = Graphics.FromImage(img2);
                            graph.Clear(Color.White);
                            graph.DrawImage(img1, 0, 0, w2, h2);
                            img1.Dispose();
                            string path2 = "";

                            // The scaled copy is saved beside the source under a random number,
                            // keeping the source extension. On a name clash, _2, _3 and so on are
                            // appended cumulatively, so 123 becomes 123_2 and then 123_2_3.
                            string filename = new Random().Next(0, 9999).ToString();
                            int i = 1;
                            while (File.Exists(string.Format("{0}{3}{1}{2}", Path.GetDirectoryName(path), filename, Path.GetExtension(path), Path.DirectorySeparatorChar)))
                            {
                                i++;
                                filename = filename + "_" + i.ToString();
                            }

                            path2 = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar + filename + Path.GetExtension(path);

                            img2.Save(path2);
                            // The field switches to the copy only when it was actually written,
                            // and then re-reads its size and resolution.
                            if (File.Exists(path2))
                            {
                                path = path2;
                                size = GetPicSize(path, ref dpi);
                            }
                        }
                    }




                }
                catch (Exception ex)
                {

                }



                // A run still holding the blank w:t gets a fresh drawing skeleton. A run that kept
                // the drawing of an earlier record reuses it and is only re-pointed below.
                if (maps[name].LastChild.Name == "w:t")
                {

                    XmlNode node = CreatePicNode(maps[name].OwnerDocument);
                    maps[name].RemoveChild(maps[name].LastChild);
                    maps[name].AppendChild(node);
                }
                // Each fill adds a new relationship and media entry, even for the same file. The
                // relationship goes into the rels part of the part that owns the run.
                string rid = CreatePicRel(path, maps[name].OwnerDocument.DocumentElement.Name, cstES_Prefix + name);
                maps[name].SelectSingleNode(".//a:blip", ns).Attributes["r:embed"].Value = rid;
                XmlNode docPr = maps[name].SelectSingleNode(".//wp:docPr", ns);
                // docPr and cNvPr ids come from separate counters seeded by InitPicIds; the docPr
                // name is "PIC " followed by that id.
                docPr.Attributes["id"].Value = GetMaxId(cstIND_docPr).ToString();
                docPr.Attributes["name"].Value = "PIC " + docPr.Attributes["id"].Value;
                XmlNode cNvPr = maps[name].SelectSingleNode(".//pic:cNvPr", ns);
                cNvPr.Attributes["id"].Value = GetMaxId(cstIND_cNvPr).ToString();
                cNvPr.Attributes["name"].Value = Path.GetFileName(path);


                XmlNode extent = maps[name].SelectSingleNode(".//wp:extent", ns);


                // Extents are given in EMU, from the pixel size and the image's own horizontal
                // resolution; the a:xfrm extent copies the same values.
                extent.Attributes["cx"].Value = PxToEMU(size.Width, dpi).ToString();
                extent.Attributes["cy"].Value = PxToEMU(size.Height, dpi).ToString();

                XmlNode ext = maps[name].SelectSingleNode(".//a:xfrm/a:ext", ns);
                ext.Attributes["cx"].Value = extent.Attributes["cx"].Value;
                ext.Attributes["cy"].Value = extent.Attributes["cy"].Value;


            }
            else
            {
                GetV(maps[name], data);
            }
        }

        /// <summary>
        /// Writes a text value into a run prepared by MakeXmlNodeByMark. All w:t and w:br children
        /// are removed and a clone of the former last child is appended, so text and breaks left
        /// from an earlier record are dropped; failures in this step are ignored. Null or empty
        /// values become a single preserved space.
        /// </summary>
        private void GetV(XmlNode node, WordData wordData)
        {
            if (node == null)
            {
                return;
            }
            XmlNamespaceManager ns = GetNamespace(node.OwnerDocument);

            try
            {
                XmlNode le = node.LastChild.Clone();
                foreach (XmlNode br in node.SelectNodes("./w:t", ns))
                {
                    node.RemoveChild(br);
                }
                foreach (XmlNode br in node.SelectNodes("./w:br", ns))
                {
                    node.RemoveChild(br);
                }
                node.AppendChild(le);
            }
            catch
            {


            }

            string v = "";

            if (wordData.Val == null)
            {
                node.LastChild.InnerText = " ";
                ((XmlElement)node.LastChild).SetAttribute("xml:space", "preserve");

                return;
            }
            if (string.IsNullOrEmpty(wordData.Val.ToString()))
            {
                node.LastChild.InnerText = " ";
                ((XmlElement)node.LastChild).SetAttribute("xml:space", "preserve");
                return;
            }
            // 格式化数据
            v = GetV_Format(wordData);
            // Set before the split, so types other than string and long text keep the formatted
            // value as is.
            node.LastChild.InnerText = v;



            // For string and long-text values, each "\n"-separated piece becomes its own w:t, with
            // a w:br before every piece after the first. Empty pieces are dropped, so blank lines
            // vanish: "a\n\nb" becomes w:t a, w:br, w:t b. A value made only of line feeds has no
            // pieces and keeps the text set above.
            if (wordData.BaseType == CESEnum_BaseType.esBaseTypeString || wordData.BaseType == CESEnum_BaseType.esBaseTypeNText)
            {
                string[] arr = v.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < arr.Length; i++)
                {
                    if (i == 0)
                    {
                        AppendAttrs(node.LastChild, ns, new Dictionary<string, string>() { { "xml:space", "preserve" } });
                        node.LastChild.InnerText = arr[i];
                    }
                    else
                    {
                        XmlNode node1 = node.LastChild.Clone();
                        AppendAttrs(node1, ns, new Dictionary<string, string>() { { "xml:space", "preserve" } });
                        node1.InnerText = arr[i];
                        AppendChild(node, "w:br");
                        node.AppendChild(node1);
                    }
                }


            }
        }

        /// <summary>
        /// wordData格式化
        /// 和adoRs.VBFormatField 中switch部分保持一致
        /// </summary>
        private string GetV_Format(WordData wordData)
        {
            // Without a DataFormat, dates only lose part of their text: pureDate keeps what
            // precedes the first space, and pureTime keeps the second space-separated piece. A
            // DataFormat is parsed as XML, and the attributes of root/numeral choose numeric,
            // date, time or custom formatting. Any exception leaves the unformatted ToString
            // result; examples are malformed format XML, a value that is not a DateTime, or text
            // with no space for pureTime.
            object v = wordData.Val;

            string returnV = v.ToString();

            try
            {
                if (String.IsNullOrEmpty(wordData.DataFormat))
                {
                    if (wordData.BaseType == CESEnum_BaseType.esBaseTypeDate)
                    {
                        if (wordData.TimeFmt == CESEnum_TimeFmt.pureDate)
                            returnV = returnV.Split(' ')[0];
                        else if (wordData.TimeFmt == CESEnum_TimeFmt.pureTime)
                            returnV = returnV.Split(' ')[1];
                    }
                }
                else
                {
                    XmlDocument formatXmlDoc = new XmlDocument();
                    formatXmlDoc.LoadXml(wordData.DataFormat);
                    XmlElement formatXml = (XmlElement)formatXmlDoc.SelectSingleNode("root/numeral");

                    CESEnum_FontClass fontClass = (CESEnum_FontClass)Pubfunc.getNodeAttr(formatXml, "class", 0);
                    int digits = Pubfunc.getNodeAttr(formatXml, "digits", 0);
                    bool isThousand = Pubfunc.getNodeAttr(formatXml, "thousand", 0) == 1;
                    CESEnum_FontDateTimeType dateType = (CESEnum_FontDateTimeType)Pubfunc.getNodeAttr(formatXml, "dataType", 0);
                    CESEnum_FontTimeType timeType = (CESEnum_FontTimeType)Pubfunc.getNodeAttr(formatXml, "timeType", 0);
                    string customType = Pubfunc.getNodeAttr(formatXml, "customType", "");
                    switch (fontClass)
                    {
                        case CESEnum_FontClass.Numerial:
                            FormatNumerial(ref returnV, digits, isThousand);
                            break;
                        case CESEnum_FontClass.DateTime:
                            returnV = FormatDateTime(v, dateType);
                            break;
                        case CESEnum_FontClass.Time:
                            returnV = FormatTime(v, timeType);
                            break;
                        case CESEnum_FontClass.Custom:
                            returnV = ESCustomFormat.GetCustumFormat(returnV, customType);
                            break;
                    }
                }
            }
            catch
            {
            }

            return returnV;
        }

        /// <summary>
        /// Leaves non-numeric text untouched; otherwise reformats it with a fixed number of
        /// decimals and optional thousands grouping. Example: digits 2 with grouping gives the
        /// pattern ###,##0.00, so 1234.5 becomes 1,234.50 under a culture that uses comma grouping
        /// and a period as decimal separator.
        /// </summary>
        private void FormatNumerial(ref string s, int digits, bool isThousand)
        {
            if (!Pubfunc.IsNumeric(s))
                return;

            string tmpThousand = "";
            string tmpDigits = "";
            if (digits > 0)
            {
                tmpDigits = "." + String.Empty.PadLeft(digits, '0');
            }

            if (isThousand)
            {
                tmpThousand = "###,##0" + tmpDigits;
            }
            else
            {
                tmpThousand = "0" + tmpDigits;
            }
            s = double.Parse(s).ToString(tmpThousand);
        }

        /// <summary>
        /// The value must be a DateTime; otherwise the cast throws and GetV_Format keeps the raw
        /// text. The / in these patterns stands for the current culture's date separator, and
        /// unknown types fall back to the long date string.
        /// </summary>
        private string FormatDateTime(object v, CESEnum_FontDateTimeType dateType)
        {
            string returnV = "";
            DateTime d = (DateTime)v;
            switch (dateType)
            {
                case CESEnum_FontDateTimeType.Format1:
                    returnV = d.ToString("yyyy/M/dd");
                    break;
                case CESEnum_FontDateTimeType.Format2:
                    returnV = d.ToString("yy/M/dd");
                    break;
                case CESEnum_FontDateTimeType.Format3:
                    returnV = d.ToString("M/dd");
                    break;
                case CESEnum_FontDateTimeType.Format4:
                    returnV = d.ToString("M/dd/yy");
                    break;
                case CESEnum_FontDateTimeType.Format5:
                    // The month abbreviation comes from GetEnShortMonth rather than the culture,
                    // so this format is English in any locale.
                    returnV = d.ToString("dd") + "-" + GetEnShortMonth(d.Month) + "-" + d.ToString("yy");
                    break;
                case CESEnum_FontDateTimeType.Format6:
                    returnV = d.ToString("yyyy年M月dd日");
                    break;
                case CESEnum_FontDateTimeType.Format7:
                    returnV = d.ToString("yyyy/M/dd H:mm:ss");
                    break;


                case CESEnum_FontDateTimeType.Format8:
                    returnV = d.ToString("yyyy/M");
                    break;
                case CESEnum_FontDateTimeType.Format9:
                    returnV = d.ToString("yyyy年M月");
                    break;
                default:
                    returnV = d.ToLongDateString();
                    break;
            }

            return returnV;
        }

        /// <summary>
        /// Returns the English three-letter month name for 1 to 12, and an empty string for any
        /// other number.
        /// </summary>
        private string GetEnShortMonth(int month)
        {
            string strMonth = "";
            switch (month)
            {
                case 1:
                    strMonth = "Jan";
                    break;
                case 2:
                    strMonth = "Feb";
                    break;
                case 3:
                    strMonth = "Mar";
                    break;
                case 4:
                    strMonth = "Apr";
                    break;
                case 5:
                    strMonth = "May";
                    break;
                case 6:
                    strMonth = "Jun";
                    break;
                case 7:
                    strMonth = "Jul";
                    break;
                case 8:
                    strMonth = "Aug";
                    break;
                case 9:
                    strMonth = "Sep";
                    break;
                case 10:
                    strMonth = "Oct";
                    break;
                case 11:
                    strMonth = "Nov";
                    break;
                case 12:
                    strMonth = "Dec";
                    break;
                default:
                    break;
            }
            return strMonth;
        }

        /// <summary>
        /// As in FormatDateTime, the value must be a DateTime. AM and PM, and the morning and
        /// afternoon markers of formats 7 and 8, are fixed strings chosen from the hour, not the
        /// culture's designators.
        /// </summary>
        private string FormatTime(object v, CESEnum_FontTimeType timeType)
        {
            string returnV = "";
            DateTime d = (DateTime)v;
            switch (timeType)
            {
                case CESEnum_FontTimeType.Format1:
                    returnV = d.ToString("H:mm");
                    break;
                case CESEnum_FontTimeType.Format2:
                    returnV = d.ToString("h:mm") + " " + (d.Hour >= 12 ? "PM" : "AM");
                    break;
                case CESEnum_FontTimeType.Format3:
                    returnV = d.ToString("H:mm:ss");
                    break;
                case CESEnum_FontTimeType.Format4:
                    returnV = d.ToString("h:mm:ss") + " " + (d.Hour >= 12 ? "PM" : "AM");
                    break;
                case CESEnum_FontTimeType.Format5:
                    returnV = d.ToString("H时mm分");
                    break;
                case CESEnum_FontTimeType.Format6:
                    returnV = d.ToString("H时mm分ss秒");
                    break;
                case CESEnum_FontTimeType.Format7:
                    returnV = (d.Hour >= 12 ? "下午" : "上午") + " " + d.ToString("h:mm");
                    break;
                case CESEnum_FontTimeType.Format8:
                    returnV = (d.Hour >= 12 ? "下午" : "上午") + " " + d.ToString("h:mm:ss");
                    break;
                default:
                    returnV = d.ToLongTimeString();
                    break;
            }
            return returnV;
        }

        /// <summary>
        /// Converts the caller's data into a DataSet. Each outer key becomes a table, each inner
        /// key a WordData column, and each ArrayList item the value for that row. Rows are added as
        /// needed, so a shorter list leaves DBNull in the remaining rows of its column.
        /// </summary>
        private void FillData(Dictionary<string, Dictionary<string, object>> tbls, bool mailMerge = false)
        {
            DataSet ds = new DataSet();

            foreach (string key in tbls.Keys)
            {
                DataTable d = new DataTable();
                d.TableName = key.ToString();
                // Outside mail merge, a key whose text after the last '|' is 1 is treated as
                // single-record, and only the first item of each list is used. Example: "T|1"
                // yields one row, while "T|0" yields one row per item; a key with no '|' is
                // compared as a whole.
                Boolean isForm1 = key.ToString().Substring(key.ToString().LastIndexOf('|') + 1) == 1.ToString() && !mailMerge;
                Dictionary<string, object> fs = tbls[key];
                foreach (string f in fs.Keys)
                {
                    d.Columns.Add(f.ToString(), typeof(WordData));
                }
                foreach (string f in fs.Keys)
                {
                    ArrayList l = fs[f] as ArrayList;
                    for (int i = 0; i < (isForm1 ? Math.Min(1, l.Count) : l.Count); i++)
                    {
                        if (d.Rows.Count < i + 1)
                        {
                            d.Rows.Add(d.NewRow());
                        }
                        d.Rows[i][f.ToString()] = l[i] as WordData;
                    }
                }
                ds.Tables.Add(d);
            }

            FillData(ds, mailMerge);

            //增加数据保存到文件表
            SaveData2DB(ds);

            // In mail merge the ES_ bookmarks are removed afterwards, since the copied body
            // content carries each bookmark name many times.
            if (mailMerge)
            {
                DelESBookMark();
            }


        }

        private void FillData(DataSet ds, bool mailMerge = false)
        {
            // The order matters. InitMarkId seeds the bookmark counter that ExpendTable uses.
            // ClearNoFillContent blanks every ES_ bookmark without a matching column before
            // anything is copied. InitMaxId seeds the relationship, media and drawing counters
            // used for pictures. Mail merge uses the first table only.
            InitMarkId();
            ClearNoFillContent(ds);
            InitMaxId();
            if (mailMerge)
            {
                if (ds.Tables.Count > 0)
                {
                    FillData(ds.Tables[0], true);
                }
            }
            else
            {
                foreach (DataTable d in ds.Tables)
                {
                    FillData(d);
                }
            }
        }
        /// <summary>
        /// 保存数据，用于在线编辑
        /// </summary>
        public void SaveData2DB(DataSet ds)
        {
            // Returns at once unless SaveData is set. Otherwise it connects with st and passes
            // RtId and the whole data set to SaveWordTmpData.
            if (!SaveData)
                return;
            cESM m = new cESM();
            m.Connect(st, "", "");
            m.SaveWordTmpData(RtId, ds);
        }
        /// <summary>
        /// 添加数据引用标记
        /// </summary>
        private void Addmark(XmlDocument xml, List<DataDefine> defs, XmlNamespaceManager ns)
        {
            // Element templates in the w namespace, cloned for every definition. When the tag
            // begins mid-text, the start run is split, and a bookmarkStart goes before the run
            // holding the tag. When text follows the tag, the end run is split, and a bookmarkEnd
            // with the same id goes after it. Example: a run "ab{{x}}cd" with the tag at 2 to 7
            // becomes runs "ab", "{{x}}" and "cd", with the markers around the middle run.
            XmlElement rs = xml.CreateElement("w:bookmarkStart", ns.LookupNamespace("w"));
            rs.Attributes.Append(xml.CreateAttribute("w:id", ns.LookupNamespace("w")));
            rs.Attributes.Append(xml.CreateAttribute("w:name", ns.LookupNamespace("w")));

            XmlElement re = xml.CreateElement("w:bookmarkEnd", ns.LookupNamespace("w"));
            re.Attributes.Append(xml.CreateAttribute("w:id", ns.LookupNamespace("w")));
            XmlNode t = null;
            foreach (DataDefine d in defs)
            {
                string name = cstES_Prefix + d.Name;

                int id = GetMaxId(cstIND_MarkId);
                // The run is cloned so the tail keeps its formatting. The original keeps the head,
                // and the clone, inserted right after it, becomes the start node with offset 0.
                if (d.StartIndex > 0)
                {
                    t = d.StartNode.ParentNode.Clone();
                    t.SelectSingleNode("./w:t", ns).InnerText = d.StartNode.InnerText.Substring(d.StartIndex);
                    d.StartNode.InnerText = d.StartNode.InnerText.Substring(0, d.StartIndex);
                    d.StartNode.ParentNode.ParentNode.InsertAfter(t, d.StartNode.ParentNode);

                    // When the tag begins and ends in the same node, the end moves to the clone
                    // too, and its offset shrinks by the cut: 7 − 2 = 5.
                    if (d.StartNode == d.EndNode)
                    {
                        d.EndNode = d.StartNode.ParentNode.NextSibling.SelectSingleNode("./w:t", ns);
                        d.EndIndex = d.EndIndex - d.StartIndex;
                    }
                    d.StartNode = d.StartNode.ParentNode.NextSibling.SelectSingleNode("./w:t", ns);
                    d.StartIndex = 0;



                }
                t = rs.Clone();
                t.Attributes["w:id"].Value = id.ToString();
                t.Attributes["w:name"].Value = name;
                d.StartNode.ParentNode.ParentNode.InsertBefore(t, d.StartNode.ParentNode);
                // Text after the tag is split off into a cloned run placed after the end run, so
                // the bookmark covers only the tag.
                if (d.EndNode.InnerText.Length > d.EndIndex)
                {
                    t = d.EndNode.ParentNode.Clone();
                    t.SelectSingleNode("./w:t", ns).InnerText = d.EndNode.InnerText.Substring(d.EndIndex);
                    d.EndNode.InnerText = d.EndNode.InnerText.Substring(0, d.EndIndex);
                    d.EndNode.ParentNode.ParentNode.InsertAfter(t, d.EndNode.ParentNode);

                    d.EndIndex = d.EndNode.InnerText.Length;

                }
                t = re.Clone();
                t.Attributes["w:id"].Value = id.ToString();
                d.EndNode.ParentNode.ParentNode.InsertAfter(t, d.EndNode.ParentNode);
            }
        }

        /// <summary>
        /// 清除未填充的内容，将域名称之间的所有节点替换为空格，保留空壳
        /// </summary>
        private void ClearNoFillContent(DataSet ds)
        {
            // Collects the ES_ names of all columns in all tables. Bookmarks named in this list
            // keep their content for filling; every other ES_ bookmark is blanked by the overload
            // below. The search covers top-level body paragraphs, cell paragraphs of tables at any
            // depth, and header and footer paragraphs.
            List<string> names = new List<string>();

            foreach (DataTable d in ds.Tables)
            {
                foreach (DataColumn c in d.Columns)
                {
                    names.Add(cstES_Prefix + c.ColumnName);
                }
            }

            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);

            foreach (XmlNode no in xml.SelectNodes("//w:body/w:p", ns))
            {
                ClearNoFillContent(xml, no, ns, names);
            }

            Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();

            foreach (XmlNode no in xml.SelectNodes(".//w:tbl", ns))
            {
                foreach (XmlNode n in no.SelectNodes("./w:tr/w:tc/w:p", ns))
                {
                    ClearNoFillContent(xml, n, ns, names);
                }
            }
            string[] headerFooterList = new string[]{
                    cstFN_Header1,
                    cstFN_Header2,
                    cstFN_Header3,
                    cstFN_Footer1,
                    cstFN_Footer2,
                    cstFN_Footer3
                    };

            foreach (string fn in headerFooterList)
            {
                XmlDocument xml1 = XmlDoc(fn);
                if (xml1 == null)
                    continue;
                XmlNamespaceManager ns1 = GetNamespace(xml1);

                foreach (XmlNode n in xml1.SelectNodes("//w:p", ns))
                {
                    ClearNoFillContent(xml1, n, ns1, names);
                }
            }

        }

        /// <summary>
        /// Applies the same blanking walk as MakeXmlNodeByMark to each ES_ bookmark of the
        /// paragraph that is not in exceptBookmark. A bookmark with nothing after it is skipped;
        /// otherwise a run must follow it.
        /// </summary>
        private void ClearNoFillContent(XmlDocument xml, XmlNode node, XmlNamespaceManager ns, List<string> exceptBookmark)
        {
            foreach (XmlNode start in node.SelectNodes("./w:bookmarkStart[starts-with(@w:name,'ES_')]", ns))
            {
                if (exceptBookmark.Contains(Pubfunc.getNodeAttr(start, "w:name", "")))
                {
                    continue;
                }
                XmlNode s = start;
                XmlNode e = node.SelectSingleNode("./w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
                XmlNode n = s.NextSibling;
                if (n == null)
                {
                    continue;
                }
                while (n.Name != "w:r")
                {
                    n = n.NextSibling;
                }

                if (n.LastChild.Name == "w:drawing")
                {
                    n.RemoveChild(n.LastChild);
                    AppendChild(n, "w:t");
                }
                n.SelectSingleNode("./w:t", ns).InnerText = " ";
                ((XmlElement)n.SelectSingleNode("./w:t", ns)).SetAttribute("xml:space", "preserve");

                s = n.NextSibling;

                while (s != e)
                {
                    s = s.NextSibling;
                    if (s == null)
                    {
                        break;
                    }
                    if (s.PreviousSibling.Name == "w:bookmarkStart" || s.PreviousSibling.Name == "w:bookmarkEnd")
                    {
                        continue;
                    }
                    s.PreviousSibling.ParentNode.RemoveChild(s.PreviousSibling);
                }
            }
        }


        /// <summary>
        /// Removes the ES_ bookmark markers but keeps the content between them. It covers top-level
        /// body paragraphs, cell paragraphs of every table, and header and footer paragraphs.
        /// </summary>
        private void DelESBookMark()
        {
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);
            foreach (XmlNode no in xml.SelectNodes("//w:body/w:p", ns))
            {
                DeleteMark(xml, no, ns);
            }

            Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();

            foreach (XmlNode no in xml.SelectNodes(".//w:tbl", ns))
            {
                foreach (XmlNode n in no.SelectNodes("./w:tr/w:tc/w:p", ns))
                {
                    DeleteMark(xml, n, ns);
                }
            }
            string[] headerFooterList = new string[]{
                    cstFN_Header1,
                    cstFN_Header2,
                    cstFN_Header3,
                    cstFN_Footer1,
                    cstFN_Footer2,
                    cstFN_Footer3
                    };

            foreach (string fn in headerFooterList)
            {
                XmlDocument xml1 = XmlDoc(fn);
                if (xml1 == null)
                    continue;
                XmlNamespaceManager ns1 = GetNamespace(xml1);

                foreach (XmlNode n in xml1.SelectNodes("//w:p", ns))
                {
                    DeleteMark(xml1, n, ns1);
                }
            }
        }

        /// <summary>
        /// The end is looked for in the same paragraph first, then anywhere in the part by id. When
        /// neither search finds it, only the start is removed.
        /// </summary>
        private void DeleteMark(XmlDocument xml, XmlNode node, XmlNamespaceManager ns)
        {
            foreach (XmlNode s in node.SelectNodes("./w:bookmarkStart[starts-with(@w:name,'ES_')]", ns))
            {
                XmlNode e = node.SelectSingleNode("./w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
                if (e == null)
                {
                    e = xml.DocumentElement.SelectSingleNode("//w:bookmarkEnd[@w:id='" + s.Attributes["w:id"].Value + "']", ns);
                    if (e != null) { e.ParentNode.RemoveChild(e); }
                }
                else
                {
                    node.RemoveChild(e);
                }
                node.RemoveChild(s);
            }
        }


        /// <summary>
        /// Deletes any existing target and starts the Word application late-bound through its
        /// ProgID. It then opens the source, exports it to target with a numeric format argument,
        /// closes the document and quits. Any failure returns false, including an unregistered
        /// ProgID.
        /// </summary>
        public static Boolean WordToPdf(string source, string target)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                Type wordtype = Type.GetTypeFromProgID("Word.Application");
                object wordApp = Activator.CreateInstance(wordtype);
                Boolean succeeded = true;
                object doc = null;
                try
                {
                    object docs = wordtype.InvokeMember("Documents", BindingFlags.GetProperty, null, wordApp, null);
                    doc = docs.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, docs, new object[] { source });
                    doc.GetType().InvokeMember("ExportAsFixedFormat", BindingFlags.InvokeMethod, null, doc, new object[] { target, 17 });
                }
                catch
                {
                    succeeded = false;
                }

                if (doc != null)
                {
                    // The document is closed even when the export failed. Quitting is attempted
                    // separately, so a failure there does not change the result.
                    doc.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, doc, null);
                }
                try
                {
                    wordtype.InvokeMember("Quit", BindingFlags.InvokeMethod, null, wordApp, null);
                }
                catch
                {

                }
                return succeeded;



            }
            catch (Exception ex)
            {

                return false;
            }
        }

        /// <summary>
        /// Follows the same automation path as WordToPdf but saves source to target through SaveAs
        /// with a numeric format argument. An error while opening, saving or closing returns false.
        /// </summary>
        public static Boolean WordToDocx(string source, string target)
        {
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                Type wordtype = Type.GetTypeFromProgID("Word.Application");
                object wordApp = Activator.CreateInstance(wordtype);
                Boolean succeeded = true;
                try
                {
                    object docs = wordtype.InvokeMember("Documents", BindingFlags.GetProperty, null, wordApp, null);
                    object doc = docs.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, docs, new object[] { source });
                    doc.GetType().InvokeMember("SaveAs", BindingFlags.InvokeMethod, null, doc, new object[] { target, 12 });
                    doc.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, doc, null);
                }
                catch
                {
                    succeeded = false;
                }



                // Quit runs outside the inner try, so a failure there reaches the outer handler
                // and returns false.
                wordtype.InvokeMember("Quit", BindingFlags.InvokeMethod, null, wordApp, null);
                return succeeded;

            }
            catch (Exception ex)
            {

                return false;
            }
        }


        /// <param name="tmpWord"></param>
        /// <param name="data">单个元素可以是字符串、图片路径</param>
        /// <param name="outPath"></param>
        /// <param name="saveData">是否保存数据到文件服务器</param>
        public static int FillDataToWord(ESTmpWord tmpWord, Dictionary<string, Dictionary<string, object>> data, string outPath, CESTypeConnState st, Boolean saveData = true)
        {
            // The sub-template is used only when CustomSubTmp is set and SubTmpFile is not empty.
            // For PdfOnly, the filled document is an intermediate file in outPath's folder, with
            // outPath's name and the extension from FileExt(true); otherwise it goes straight to
            // outPath. Returns 1 on success.
            string tmpPath = string.IsNullOrEmpty(tmpWord.SubTmpFile) || !tmpWord.CustomSubTmp ? tmpWord.TmpFile : tmpWord.SubTmpFile;
            CESEnum_ExportFileType ext = tmpWord.ExportFileType;
            bool mailMerge = tmpWord.MailMerge;
            int row = tmpWord.MergeRow;
            int col = tmpWord.MergeCol;
            string inPath = tmpPath;
            string ext2 = tmpWord.FileExt(true);

            string outPath2 = ext == CESEnum_ExportFileType.PdfOnly ? Path.GetDirectoryName(outPath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(outPath) + ext2 : outPath;


            // The check reads the package contents, not the file extension. A template that fails
            // it is converted first, so a.doc becomes a.doc_tmp.docx beside it.
            if (!IsOpenXml(inPath))
            {
                if (!WordToDocx(tmpPath, tmpPath + "_tmp.docx"))
                {
                    return -1;
                }
                inPath = inPath + "_tmp.docx";
            }
            // The using block closes the package before the temporary copy it was opened from is
            // deleted.
            using (XmlWord xmlWord = new XmlWord(inPath))
            {
                // All settings are in place before FillData runs, since SaveData2DB and picture
                // handling read them during the fill.
                xmlWord.SetMergeRowCol(row, col);
                xmlWord.RtId = tmpWord.RtId;
                xmlWord.st = st;
                xmlWord.SaveData = saveData;
                xmlWord.FillData(data, mailMerge);
                xmlWord.Save(outPath2);

            }

            if (inPath != tmpPath)
            {
                File.Delete(inPath);
            }

            if (ext == CESEnum_ExportFileType.PdfOnly || ext == CESEnum_ExportFileType.All)
            {
                // The PDF always goes beside outPath, with outPath's name and a .pdf extension.
                string pdfPath = Path.GetDirectoryName(outPath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(outPath) + ".pdf";
                // If PDF conversion fails, -2 is returned; the intermediate document is deleted only
                // when the PDF alone was asked for. A failed docx conversion returns -1.
                if (!WordToPdf(outPath2, pdfPath))
                {
                    if (ext == CESEnum_ExportFileType.PdfOnly && File.Exists(outPath2))
                    {
                        File.Delete(outPath2);
                    }
                    return -2;
                }
                if (ext == CESEnum_ExportFileType.PdfOnly)
                {
                    File.Delete(outPath2);
                }

            }

            return 1;




        }



        /// <summary>
        /// A stream-backed package has an empty FilePath, so Save(string) builds a new file for any
        /// non-empty path, and Save() writes into the stream's zip.
        /// </summary>
        public XmlWord(Stream stream)
        {
            FilePath = string.Empty;
            ZipFile = new ZipFile(stream);
        }

        /// <summary>
        /// Returns true when the stream is a zip containing word/document.xml. Anything that cannot
        /// be read as a zip gives false.
        /// </summary>
        public static bool IsOpenXml(Stream stream)
        {
            try
            {
                using (ZipFile zipFile = new ZipFile(stream))
                {
                    foreach (var item in zipFile)
                    {
                        if (((ZipEntry)item).Name == cstFN_Document)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }


        }

        /// <summary>
        /// Path variant of the same test; a file that does not exist or is not a zip gives false.
        /// </summary>
        public static bool IsOpenXml(string path)
        {
            try
            {
                using (ZipFile zipFile = new ZipFile(path))
                {
                    foreach (var item in zipFile)
                    {
                        if (((ZipEntry)item).Name == cstFN_Document)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }


        }

        /// <summary>
        /// Pre-increments and returns the counter, so a counter at 7 hands out 8, then 9. A counter
        /// that was never seeded returns -1 every time.
        /// </summary>
        private int GetMaxId(string name)
        {
            if (IndexTable.ContainsKey(name))
            {
                return ++IndexTable[name];

            }
            return -1;
        }

        /// <summary>
        /// Creates the counter or raises it to val. A lower val is ignored, so seeding from several
        /// parts keeps the maximum.
        /// </summary>
        private void SetMaxId(string name, int val)
        {
            if (IndexTable.ContainsKey(name))
            {
                if (IndexTable[name] < val)
                {
                    IndexTable[name] = val;
                }

            }
            else
            {
                IndexTable.Add(name, val);
            }
        }

        /// <summary>
        /// Adds an image relationship and returns its id. A run in a header or footer (root w:hdr
        /// or w:ftr) uses the rels part recorded for the bookmark name; any other run uses the
        /// document's. The Target is relative to word/, so the image file is recorded in Rels under
        /// word/media/imageN plus the source extension.
        /// </summary>
        private string CreatePicRel(string path, string documentElementName, string name)
        {
            string rfn = "";
            XmlDocument rdoc = null;
            if (documentElementName.ToLower() == "w:hdr" || documentElementName.ToLower() == "w:ftr")
            {
                rfn = m_hHeaderFooterRels[name];
            }
            else
            {
                rfn = cstFN_RELS;
            }

            rdoc = XmlDoc(rfn);

            if (rdoc == null)
            {
                // A missing rels part is created here from an empty Relationships document written
                // to a temporary file in the work directory. The update is committed at once, so
                // XmlDoc can load the new part from the opened package; the temporary file is
                // deleted afterwards.
                ZipFile.BeginUpdate();
                string s1 = Pubfunc.FileSpec(st.loginInfo.workDir, "xxx.xml.rels");
                byte[] sb2 = Encoding.Default.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"></Relationships>".ToCharArray());
                FileStream f1 = File.Create(s1);
                f1.Write(sb2, 0, sb2.Length);
                f1.Flush();
                f1.Position = 0;
                SetEntity(ZipFile, rfn, f1);
                ZipFile.CommitUpdate();
                f1.Close();
                if (File.Exists(s1))
                {
                    File.Delete(s1);
                }
                rdoc = XmlDoc(rfn);
            }
            // Both counters come from InitMaxId. Example: with highest existing ids rId5 and
            // image3 in a single rels part, this gives rId7 and media/image5. InitMaxId stores one
            // above the maximum, and GetMaxId adds one more.
            int rid = GetMaxId(cstIND_RelId);
            int pid = GetMaxId(cstIND_RelPicId);
            string rids = "rId" + rid;
            string pids = "media/image" + pid + Path.GetExtension(path);
            AppendChild(rdoc.DocumentElement, "Relationship", null, new Dictionary<string, string>() {
                                {"Id",rids},
                                {"Type","http://schemas.openxmlformats.org/officeDocument/2006/relationships/image"},
                                {"Target",pids}
                            });

            // An entry already recorded keeps its first source path.
            if (!Rels.ContainsKey("word/" + pids))
            {
                Rels.Add("word/" + pids, path);
            }
            AddPicContentType(Path.GetExtension(path).TrimStart('.'));
            return rids;
        }

        /// <summary>
        /// Seeds the bookmark id counter with the highest numeric w:id of any bookmarkStart in the
        /// main document, or 0 when there is none. Non-numeric ids are ignored, and header and
        /// footer bookmarks are not counted.
        /// </summary>
        private void InitMarkId()
        {
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);
            int id = 0;
            int id1;
            foreach (XmlAttribute t in xml.SelectNodes("//w:bookmarkStart/@w:id", ns))
            {
                if (Regex.IsMatch(t.Value, "^\\d+$"))
                {
                    id1 = int.Parse(t.Value);
                    if (id1 > id)
                    {
                        id = id1;
                    }
                }
            }
            SetMaxId(cstIND_MarkId, id);
        }

        private void InitMaxId()
        {

            // Seeds the relationship counter from the highest rIdN Id and the media counter from
            // the highest media/imageN Target, over all rels parts present. It then seeds the
            // drawing ids from every content part. i and i1 carry over between parts and grow by
            // one after each, so the stored values end at least one above every id seen.
            int i = 0;
            int i1 = 0;
            Match m = null;
            XmlDocument xml = null;
            string[] list = new string[] {
                    cstFN_RELS,
                    cstFN_RELS_Header1,
                    cstFN_RELS_Header2,
                    cstFN_RELS_Header3,
                    cstFN_RELS_Footer1,
                    cstFN_RELS_Footer2,
                    cstFN_RELS_Footer3
                    };

            foreach (string fn in list)
            {
                xml = XmlDoc(fn);

                if (xml == null)
                    continue;

                m = null;
                foreach (XmlNode n in xml.DocumentElement.ChildNodes)
                {

                    // Each child of the Relationships root is expected to be an element with Id
                    // and Target attributes.
                    string id = n.Attributes["Id"].Value;
                    string t = n.Attributes["Target"].Value;
                    m = Regex.Match(id, @"^rId(?<v>\d+)$");
                    if (m.Success)
                    {
                        int j = int.Parse(m.Result("${v}"));
                        if (j > i)
                        {
                            i = j;

                        }
                    }
                    m = Regex.Match(t, @"^media/image(?<v>\d+)\.(\w+)$");
                    if (m.Success)
                    {
                        int j = int.Parse(m.Result("${v}"));
                        if (j > i1)
                        {
                            i1 = j;

                        }
                    }

                }

                SetMaxId(cstIND_RelId, ++i);

                SetMaxId(cstIND_RelPicId, ++i1);


            }

            string[] list1 = new string[] {
                cstFN_Document,
                cstFN_Header1,
                cstFN_Header2,
                cstFN_Header3,
                cstFN_Footer1,
                cstFN_Footer2,
                cstFN_Footer3
            };

            foreach (string fn in list1)
            {
                xml = XmlDoc(fn);

                if (xml == null)
                {
                    continue;
                }

                InitPicIds(xml);
            }

        }

        private void InitPicIds(XmlDocument xml)
        {
            // Raises the docPr and cNvPr counters to the highest numeric id in this part, so
            // running it over every part leaves the overall maximum. When the part's root does not
            // declare the wp or pic prefix, the query throws; the catch ignores this, and the
            // counter is only created if absent.
            XmlNamespaceManager ns = GetNamespace(xml);
            int id = 0;
            int id1;
            int cid = 0;
            int cid1;
            try
            {

                foreach (XmlAttribute t in xml.SelectNodes("//wp:docPr/@id", ns))
                {
                    if (Regex.IsMatch(t.Value, "^\\d+$"))
                    {
                        id1 = int.Parse(t.Value);
                        if (id1 > id)
                        {
                            id = id1;
                        }
                    }
                }
            }
            catch
            {
            }
            SetMaxId(cstIND_docPr, id);


            try
            {
                foreach (XmlAttribute t in xml.SelectNodes("//pic:cNvPr/@id", ns))
                {
                    if (Regex.IsMatch(t.Value, "^\\d+$"))
                    {
                        cid1 = int.Parse(t.Value);
                        if (cid1 > cid)
                        {
                            cid = cid1;
                        }
                    }
                }
            }
            catch
            {

            }
            SetMaxId(cstIND_cNvPr, cid);

        }

        /// <summary>
        /// Declares an image extension once. Known extensions are matched case-insensitively. A new
        /// one gets a Default entry with the content type image/ plus the lower-cased extension, so
        /// JPG gets image/jpg.
        /// </summary>
        private void AddPicContentType(string ext)
        {
            if (ContentTypes.Count == 0)
            {
                XmlDocument ctx = XmlDoc(cstFN_Content_Types);
                XmlNamespaceManager ns1 = GetNamespace(ctx);
                foreach (XmlAttribute att in ctx.SelectNodes("//*/@Extension", ns1))
                {
                    ContentTypes.Add(att.Value.ToLower());
                }
            }
            if (ContentTypes.Contains(ext.ToLower()))
            {
                return;
            }
            ContentTypes.Add(ext.ToLower());
            AppendChild(XmlDoc(cstFN_Content_Types).DocumentElement, "Default", null, new Dictionary<string, string>() {
                                {"Extension",ext},
                                {"ContentType","image/"+ext.ToLower()}
                            });
        }

        /// <summary>
        /// Creates a child element, appends it and adds any given attributes. A given nameUri
        /// registers the name's prefix on the document's namespace manager if absent, so later
        /// elements and XPath queries with that prefix resolve; such a name must contain a prefix.
        /// </summary>
        private XmlNode AppendChild(XmlNode node, string name, string nameUri = null, Dictionary<string, string> attrs = null)
        {
            XmlNamespaceManager ns = GetNamespace(node.OwnerDocument);
            if (nameUri != null)
            {
                if (!ns.HasNamespace(name.Substring(0, name.IndexOf(":"))))
                {
                    ns.AddNamespace(name.Substring(0, name.IndexOf(":")), nameUri);
                }
            }

            XmlNode node2 = CreateElement(node.OwnerDocument, ns, name, nameUri);
            XmlNode node1 = node.AppendChild(node2);
            if (attrs != null)
            {
                AppendAttrs(node1, ns, attrs);
            }
            return node1;
        }
        /// <summary>
        /// A prefixed name takes the namespace the manager maps to its prefix, overriding nameUri.
        /// An unprefixed name takes nameUri or the manager's default namespace, so Relationship and
        /// Default elements land in their part's namespace.
        /// </summary>
        private XmlNode CreateElement(XmlDocument xml, XmlNamespaceManager ns, string name, string nameUri = null)
        {
            if (nameUri == null)
            {
                nameUri = ns.DefaultNamespace;
            }
            if (name.IndexOf(":") != -1)
            {
                nameUri = ns.LookupNamespace(name.Substring(0, name.IndexOf(":")));
            }

            return xml.CreateElement(name, nameUri);
        }
        /// <summary>
        /// Unprefixed attribute names get no namespace. Prefixed ones, such as w:val, r:embed or
        /// xml:space, take the namespace the manager maps to the prefix.
        /// </summary>
        private XmlAttribute CreateAttribute(XmlDocument xml, XmlNamespaceManager ns, string name)
        {
            string nameUri = null;
            if (name.IndexOf(":") != -1)
            {
                nameUri = ns.LookupNamespace(name.Substring(0, name.IndexOf(":")));
            }

            return xml.CreateAttribute(name, nameUri);
        }
        private XmlNode AppendAttrs(XmlNode node, XmlNamespaceManager ns, Dictionary<string, string> attrs)
        {
            foreach (string key in attrs.Keys)
            {
                node.Attributes.Append(CreateAttribute(node.OwnerDocument, ns, key)).Value = attrs[key];
            }
            return node;
        }

        /// <summary>
        /// Reads the pixel size and the horizontal resolution, truncated to an integer dpi. The
        /// image is disposed right away so the file is not left locked.
        /// </summary>
        private Size GetPicSize(string path, ref int dpi)
        {
            Image m = Image.FromFile(path);
            dpi = (int)m.HorizontalResolution;
            Size s = m.Size;
            m.Dispose();
            return s;
        }

        /// <summary>
        /// Converts twips (1440 per inch) to pixels at the screen's horizontal DPI; 2880 twips at
        /// 96 dpi gives 192 pixels.
        /// </summary>
        private double DXA2PX(int dax)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                float x = g.DpiX;
                float y = g.DpiY;
                return (dax * 1.0 / 1440.0 * x);
            }
        }

        /// <summary>
        /// Converts pixels to EMU: 254 × 3600 = 914400 EMU per inch, divided by dpi. The long cast
        /// keeps the product from overflowing. Example: 96 px at 96 dpi is 914400 EMU, one inch.
        /// </summary>
        private long PxToEMU(int v, int dpi)
        {
            return (long)v * 254 * 3600 / dpi;
        }
        /// <summary>
        /// Builds an inline drawing skeleton with the fields SetItemVal fills in later: empty ids
        /// and names on docPr and cNvPr, an empty r:embed on the blip, and extents SetItemVal
        /// overwrites. The a, pic and a14 prefixes are registered on the document's manager as
        /// their first elements are created.
        /// </summary>
        private XmlNode CreatePicNode(XmlDocument xml)
        {
            XmlNamespaceManager ns = GetNamespace(xml);
            XmlNode node = CreateElement(xml, ns, "w:drawing");
            string pictureNamespace = "http://schemas.openxmlformats.org/drawingml/2006/picture";
            XmlNode inline = AppendChild(node, "wp:inline", null, new Dictionary<string, string>() { 
                {"distT","0"},
                {"distB","0"},
                {"distL","0"},
                {"distR","0"}
            });
            AppendChild(inline, "wp:extent", null, new Dictionary<string, string>() {
            {"cx","360000"},
            {"cy","360000"}
        });
            AppendChild(inline, "wp:docPr", null, new Dictionary<string, string>() {
                {"id",""},
                {"name",""}
            });
            AppendChild(inline, "wp:cNvGraphicFramePr");
            XmlNode graphic = AppendChild(inline, "a:graphic", "http://schemas.openxmlformats.org/drawingml/2006/main");
            XmlNode graphicData = AppendChild(graphic, "a:graphicData", null, new Dictionary<string, string>() { 
                {"uri",pictureNamespace}
            });
            XmlNode pic = AppendChild(graphicData, "pic:pic", pictureNamespace);
            XmlNode nvPicPr = AppendChild(pic, "pic:nvPicPr");
            AppendChild(nvPicPr, "pic:cNvPr", null, new Dictionary<string, string>() {
                {"id",""},
                {"name",""}
            });
            AppendChild(nvPicPr, "pic:cNvPicPr");
            XmlNode blipFill = AppendChild(pic, "pic:blipFill", null, new Dictionary<string, string>() { 
                {"rotWithShape","1"}
            });
            XmlNode blip = AppendChild(blipFill, "a:blip", null, new Dictionary<string, string>() { 
                {"r:embed",""},
                {"cstate","print"}
            });
            XmlNode extLst = AppendChild(blip, "a:extLst");
            XmlNode ext1 = AppendChild(extLst, "a:ext", null, new Dictionary<string, string>() {
                {"uri","{28A0092B-C50C-407E-A947-70E740481C1C}"}
            });
            AppendChild(ext1, "a14:useLocalDpi", "http://schemas.microsoft.com/office/drawing/2010/main", new Dictionary<string, string>() { 
                {"val","0"}
            });
            XmlNode stretch = AppendChild(blipFill, "a:stretch");
            AppendChild(stretch, "a:fillRect");
            XmlNode spPr = AppendChild(pic, "pic:spPr");
            XmlNode xfrm = AppendChild(spPr, "a:xfrm");
            AppendChild(xfrm, "a:off", null, new Dictionary<string, string>() { 
                {"x","0"},
                {"y","0"}
            });
            AppendChild(xfrm, "a:ext", null, new Dictionary<string, string>() { 
                {"cx","360000"},
                {"cy","360000"}
            });
            XmlNode prstGeom = AppendChild(spPr, "a:prstGeom", null, new Dictionary<string, string>() { 
                {"prst","rect"}
            });
            AppendChild(prstGeom, "a:avLst");
            return node;
        }

        /// <summary>
        /// 获取word是否有esbookmark
        /// </summary>
        public Boolean WordHasESBookmark()
        {
            // Checks every bookmarkStart in the main document at any depth. The name is
            // upper-cased first, so the ES_ prefix matches in any case, unlike the XPath
            // starts-with tests elsewhere.
            XmlDocument xml = MainXmlDocument;

            XmlNamespaceManager ns = GetNamespace(xml);

            foreach (XmlNode no in xml.SelectNodes("//w:bookmarkStart", ns))
            {
                string sBookMarkName = Pubfunc.getNodeAttr(no, "w:name", "");
                if (!string.IsNullOrEmpty(sBookMarkName) && sBookMarkName.ToUpper().StartsWith(cstES_Prefix))
                {
                    return true;
                }
            }
            return false;
        }
        /// <param name="path">清除明细数据后文档地址</param>
        public void ClearTmpDetailData(string path)
        {
            // Undoes an earlier expansion and saves the result to path. XPath 1.0 has no
            // ends-with, so the query compares the tail of the name with _RNGEND, which matches
            // both the _R_ and _C_ markers. For a row marker, the marker pair is removed first.
            // Rows from the marked one downward are then deleted until a row holding an ES_
            // bookmark, the template row, is reached.
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);

            foreach (XmlNode no in xml.SelectNodes("//w:bookmarkStart[substring(@w:name, string-length(@w:name) - string-length('_RNGEND') + 1) = '_RNGEND']", ns))
            {
                XmlNode no2 = xml.SelectSingleNode("//w:bookmarkEnd[@w:id='" + no.Attributes["w:id"].Value + "']", ns);
                if (no.Attributes["w:name"].Value.EndsWith(cstES_Postfix_R))
                {
                    XmlNode tr = GetFirstParentNode(no2, "w:tr");

                    no.ParentNode.RemoveChild(no);

                    no2.ParentNode.RemoveChild(no2);
                    // Removing the marker first matters, because its own ES_ name would otherwise
                    // stop the loop at the marked row. Trace with rows D1 (marker), D2, D3 and T:
                    // D1, D2 and D3 are each removed one step after the walk moves past them, and
                    // T stops it.
                    while (tr != null && tr.Name == "w:tr")
                    {
                        if (tr.SelectNodes("./w:tc/w:p/w:bookmarkStart[starts-with(@w:name,'ES_')]", ns).Count > 0)
                        {
                            break;
                        }
                        tr = tr.NextSibling;
                        if (tr != null)
                        {
                            tr.PreviousSibling.ParentNode.RemoveChild(tr.PreviousSibling);
                        }

                    }
                }
                else if (no.Attributes["w:name"].Value.EndsWith(cstES_Postfix_C))
                {
                    XmlNode tc = GetFirstParentNode(no2, "w:tc");

                    no.ParentNode.RemoveChild(no);

                    no2.ParentNode.RemoveChild(no2);
                    // Same walk across cells for a column marker, stopping at the first cell that
                    // still holds an ES_ bookmark.
                    while (tc != null && tc.Name == "w:tc")
                    {
                        if (tc.SelectNodes("./w:p/w:bookmarkStart[starts-with(@w:name,'ES_')]", ns).Count > 0)
                        {
                            break;
                        }
                        tc = tc.NextSibling;
                        if (tc != null)
                        {
                            tc.PreviousSibling.ParentNode.RemoveChild(tc.PreviousSibling);
                        }
                    }
                }
            }
            Save(path);

        }

        /// <summary>
        /// 检查书签完整性
        /// </summary>
        public void CheckBookMark(string path)
        {
            // Finds ES_ bookmark starts whose matching end is not under the same parent; the
            // per-paragraph lookups elsewhere need both under one parent. Each such start is
            // copied before the first run of the element holding its end, and the original is
            // removed. Starts whose end exists nowhere are left alone. The package is saved to
            // path only when at least one such start was found.
            XmlDocument xml = MainXmlDocument;
            XmlNamespaceManager ns = GetNamespace(xml);

            List<XmlNode> list = new List<XmlNode>();
            foreach (XmlNode no in xml.SelectNodes("//w:bookmarkStart[starts-with(@w:name,'ES_')]", ns))
            {
                if (no.ParentNode.SelectSingleNode("./w:bookmarkEnd[@w:id='" + no.Attributes["w:id"].Value + "']", ns) == null)
                {
                    list.Add(no);
                }
            }
            if (list.Count > 0)
            {
                foreach (XmlNode no in list)
                {
                    XmlNode no2 = xml.SelectSingleNode("//w:bookmarkEnd[@w:id='" + no.Attributes["w:id"].Value + "']", ns);
                    if (no2 != null)
                    {
                        XmlNode n3 = no2.ParentNode.SelectSingleNode("./w:r", ns);
                        if (n3 != null)
                        {
                            n3.ParentNode.InsertBefore(no.CloneNode(false), n3);
                        }
                        no.ParentNode.RemoveChild(no);
                    }
                }
                Save(path);
            }
        }
    }
}
