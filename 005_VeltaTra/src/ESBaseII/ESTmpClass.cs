namespace ESBaseII
{
    // A template category, one
    // row of ES_TmpClass. The _0 fields keep the values as loaded, for the key checks on save.
    /// <summary>
    /// 模板分类对象类
    /// </summary>
    public class ESTmpClass : BOItem
    {
        public int ClassId = 0;
        public int ClassId_0 = 0;
        /// <summary>Parent category; 0 is a root.</summary>
        public int SuperId = 0;
        public int SuperId_0 = 0;
        public string ClassName = "";
        public string ClassName_0 = "";
        public int OrdNum = 0;
        public string OrdPath = "";
        /// <summary>Ids from the root down, joined by ".".</summary>
        public string Path = "";
        public string FullName = "";
        public string SuperFullName = "";
        public int OtherCanUpd = 0;

        /// <summary>
        /// After a save the loaded values become the new key values.
        /// </summary>
        internal override void AfterSave_()
        {
            ExistsInDB = true;
            ClassId_0 = ClassId;
            SuperId_0 = SuperId;
            ClassName_0 = ClassName;
        }
    }

    /// <summary>
    /// 模板分类对象集合类
    /// </summary>
    public class ESTmpClasss : BOList<ESTmpClass> { }
}
