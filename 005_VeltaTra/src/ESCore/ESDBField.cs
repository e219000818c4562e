/*
 * Holds one database field's definition as mutable public state, plus "_0" copies of Id, Name,
 * InnerType, IsPk and IsVirtual that DefChanged_ and TypeChanged_ compare against the current
 * values. AfterSave_ copies the current Id, Name, InnerType and IsVirtual into those copies and
 * marks the field as existing in the database. ToXml_ and FromXml move a field to and from a
 * "Field" XML element whose first child is a "dataType" element. ESDBFields keys each added field
 * by its Name and Id in a BOList.
 */
using System.Xml;

namespace ESCore
{
    public class ESDBField : BOItem
    {
        // Fields
        public int Id { get; internal set; }
        public int Id_0 { get; internal set; }
        public string DtName = "";
        public string DtRefName = "";
        public int DtId;
        public int No;
        public string Name = "";
        public string Name_0 { get; internal set; }
        public string DataType = "";
        public CESEnum_BaseType BaseType = CESEnum_BaseType.esBaseTypeNum;
        public string InnerType = "";
        public string InnerType_0 { get; internal set; }
        public bool NotNull;
        public string RealName { get; set; }
        public bool IsPk;
        public bool IsPk_0 { get; internal set; }
        public string PicType = "";
        public int L;
        public string Expr = "";
        public bool WaitAdd;
        public bool IsIdentity { get; internal set; }
        public bool IsVirtual_0 { get; internal set; }
        public bool IsVirtual { get; set; }
        public bool IsUnique { get; set; }
        public string DataFormat = "";
        public bool DataEncrypt;
        public bool DataEncrypt_0;
        public bool DataDecrypt;
        public bool DataDecrypt_0;
        // DataTypes
        internal int DataDec;
        internal int DataLen;
        internal string DataTypeDescription = "";
        internal string DataTypeMatchPattern = "";
        internal bool DataTypeOtherCanDesign;
        internal bool DataTypePreDefined;

        // Properties
        public int FormatClass
        {
            // When DataFormat is non-empty it is parsed as XML and the integer "class" attribute
            // of the "numeral" element directly under the root is returned; null or empty
            // DataFormat gives 0. Malformed XML, a missing "numeral" node or a non-integer class
            // makes the getter throw.
            get
            {
                if (!string.IsNullOrEmpty(this.DataFormat))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.LoadXml(this.DataFormat);
                    return int.Parse(((XmlElement)xml.DocumentElement.SelectSingleNode("numeral")).GetAttribute("class"));
                }
                return 0;
            }
        }

        // New
        public ESDBField()
        {
        }

        // Property Operations
        internal bool DefChanged_
        {
            // True when the name, inner type or primary-key flag differs from its "_0" copy. A
            // change of inner type alone also shows in TypeChanged_.
            get
            {
                return ((((this.Name != this.Name_0) || (this.InnerType != this.InnerType_0)) || (this.IsPk != this.IsPk_0)));
            }
        }
        internal bool TypeChanged_
        {
            get
            {
                return (this.InnerType != this.InnerType_0);
            }
        }
        /// <summary>
        /// Call after the field has been written, so that later change checks start from this
        /// state. Id_0, Name_0, InnerType_0 and IsVirtual_0 take the current values, and ExistsInDB
        /// becomes true.
        /// </summary>
        internal override void AfterSave_()
        {
            this.Id_0 = this.Id;
            this.Name_0 = this.Name;
            this.InnerType_0 = this.InnerType;
            this.IsVirtual_0 = IsVirtual;
            ExistsInDB = true;
        }
        /// <summary>
        /// Builds a detached "Field" element in the given document; the caller must append it.
        /// Booleans are written as "1" or "0", and IdxId, Hidden, IsCond and OrdType are always
        /// written as "0".
        /// </summary>
        internal XmlElement ToXml_(XmlDocument xml)
        {
            XmlElement fld = xml.CreateElement("Field");
            fld.SetAttribute("FldName", this.Name);
            fld.SetAttribute("FldNo", this.No.ToString());
            fld.SetAttribute("DataType", this.DataType);
            fld.SetAttribute("BaseType", ((int)this.BaseType).ToString());
            fld.SetAttribute("InnerType", this.InnerType);
            fld.SetAttribute("NotNull", (this.NotNull ? "1" : "0"));
            fld.SetAttribute("RealName", this.RealName);
            fld.SetAttribute("IfPk", (this.IsPk ? "1" : "0"));
            fld.SetAttribute("IdxId", "0");
            fld.SetAttribute("PicType", this.PicType);
            fld.SetAttribute("Len", this.L.ToString());
            fld.SetAttribute("Expr", this.Expr);
            fld.SetAttribute("IsIdentity", (this.IsIdentity ? "1" : "0"));
            fld.SetAttribute("Id", this.Id.ToString());
            fld.SetAttribute("DataFormat", this.DataFormat);
            fld.SetAttribute("Hidden", "0");
            fld.SetAttribute("IsCond", "0");
            fld.SetAttribute("OrdType", "0");
            // The nested dataType element repeats DataType, BaseType, InnerType and IsIdentity and
            // adds the internal type details. FromXml expects it to be the first child.
            XmlElement dt = xml.CreateElement("dataType");
            fld.AppendChild(dt);
            dt.SetAttribute("Name", this.DataType);
            dt.SetAttribute("BaseType", ((int)this.BaseType).ToString());
            dt.SetAttribute("DataDec", this.DataDec.ToString());
            dt.SetAttribute("DataLen", this.DataLen.ToString());
            dt.SetAttribute("description", this.DataTypeDescription);
            dt.SetAttribute("InnerType", this.InnerType);
            dt.SetAttribute("MatchPattern", this.DataTypeMatchPattern);
            dt.SetAttribute("otherCanDesign", (this.DataTypeOtherCanDesign) ? "1" : "0");
            dt.SetAttribute("PreDefined", (this.DataTypePreDefined) ? "1" : "0");
            dt.SetAttribute("isIdentity", (this.IsIdentity) ? "1" : "0");
            return fld;
        }
        /// <summary>
        /// Reads the layout written by ToXml_. A flag counts as true for any value other than "0",
        /// so a missing attribute, which GetAttribute returns as empty, reads as true. A missing
        /// numeric attribute makes int.Parse throw. Id and the "_0" copies are not set here.
        /// </summary>
        internal void FromXml(XmlElement elem)
        {
            this.Name = elem.GetAttribute("FldName");
            this.No = int.Parse(elem.GetAttribute("FldNo"));
            this.DataType = elem.GetAttribute("DataType");
            this.BaseType = (CESEnum_BaseType)int.Parse(elem.GetAttribute("BaseType"));
            this.InnerType = elem.GetAttribute("InnerType");
            this.NotNull = (elem.GetAttribute("NotNull") != "0");
            this.RealName = elem.GetAttribute("RealName");
            this.IsPk = (elem.GetAttribute("IfPk") != "0");
            this.PicType = elem.GetAttribute("PicType");
            this.L = int.Parse(elem.GetAttribute("Len"));
            this.Expr = elem.GetAttribute("Expr");
            this.IsIdentity = (elem.GetAttribute("IsIdentity") != "0");
            this.DataFormat = elem.GetAttribute("DataFormat");

            // Takes the first child node as the dataType element. Its Name, BaseType, InnerType
            // and isIdentity replace the values just read from the Field attributes.
            XmlElement dt = (XmlElement)elem.FirstChild;
            this.DataType = dt.GetAttribute("Name");
            this.BaseType = (CESEnum_BaseType)int.Parse(dt.GetAttribute("BaseType"));
            this.DataDec = int.Parse(dt.GetAttribute("DataDec"));
            this.DataLen = int.Parse(dt.GetAttribute("DataLen"));
            this.DataTypeDescription = dt.GetAttribute("description");
            this.InnerType = dt.GetAttribute("InnerType");
            this.DataTypeMatchPattern = dt.GetAttribute("MatchPattern");
            this.DataTypeOtherCanDesign = (dt.GetAttribute("otherCanDesign") != "0");
            this.DataTypePreDefined = (dt.GetAttribute("PreDefined") != "0");
            this.IsIdentity = (dt.GetAttribute("isIdentity") != "0");
        }
    }

    public class ESDBFields : BOList<ESDBField>
    {
        /// <summary>
        /// Keys the field by its Name and its Id through the base list's Add.
        /// </summary>
        public void Add(ESDBField f)
        {
            this.Add(f.Name, f, f.Id);
        }
        /// <summary>
        /// Builds a field from only the given values. DataType, InnerType and the other members
        /// keep their defaults, for example empty strings and zero.
        /// </summary>
        public void Add(int id, string name, string realName, CESEnum_BaseType baseType, bool notNull, bool isUnique)
        {
            ESDBField f = new ESDBField();
            f.Id = id;
            f.Name = name;
            f.RealName = realName;
            f.BaseType = baseType;
            f.NotNull = notNull;
            f.IsUnique = isUnique;
            this.Add(f.Name, f, id);
        }
    }
}
