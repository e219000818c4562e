using CLDBCommon;

namespace CLESBLL
{
    /// <summary>
    /// Base for class-tree entries. ClassId is the public id; ClassId_0 is the copy taken on save,
    /// and IsNew reads only that copy.
    /// </summary>
    public abstract class cBOClass : BOItem
    {
        /// <summary>
        ///  当前Class Id
        /// </summary>
        public int ClassId { get; set; }

        private int _ClassId=0;
        internal int ClassId_0
        {
            get { return _ClassId; }
            set { _ClassId = value; }
        }
        /// <summary>
        /// 类的
        /// </summary>
        public virtual string ClassName { get; set; }
        /// <summary>
        /// Comma-joined path from the parent's full name, e.g. SuperFullName "A,B" and ClassName
        /// "C" give "A,B,C"; if either part is empty the other is returned alone.
        /// </summary>
        public string ClassFullName
        {
            get
            {
                if (string.IsNullOrEmpty(SuperFullName))
                    return ClassName;
                else if (string.IsNullOrEmpty(ClassName))
                    return SuperFullName;
                else
                    return SuperFullName + "," + ClassName;
            }
        }
        /// <summary>
        ///  父类 Class id
        /// </summary>
        public int SuperId { get; set; }
        /// <summary>
        /// 父类  Class name
        /// </summary>
        public virtual string SuperFullName { get; set; }
        /// <summary>
        ///  在菜单树中的同级菜单的编号，升序排列，编号越小越靠前
        /// </summary>
        public int OrdNum { get; set; }
        public string Path { get; set; }
        /// <summary>
        ///  类型，目前是Menu. 类型的区分目前主要是用来区分设计的界面这个子系统管理的项目。
        /// </summary>
        public ESClassType ClassType { get; set; }


        /// <summary>
        /// Runs after a successful save: marks the object as stored and copies ClassId into
        /// ClassId_0 so IsNew turns false.
        /// </summary>
        internal override void AfterSave_()
        {
            //如果不去赋值的最大的可能是在于这个保存后的ObjId 没有回写到相应的容器。
            this.ExistsInDB =true;
            this.ClassId_0 = this.ClassId;
        }

        /// <summary>
        /// 只能使用实例方法来判定当前类对象是否保存在数据库中，不能使用静态方法或者直接判定
        /// </summary>
        /// <returns></returns>
        public bool IsNew()
        {
            // New while the saved copy of the id is still 0 or the object is not marked as stored;
            // either condition alone is enough.
            return (this._ClassId == 0 || !this.ExistsInDB);  //两个同时判定会比较安全 
        }
    }

    public class cBOClasss : BOList<cBOClass>
    {
        /// <summary>
        /// Keys are "K" plus ClassId, e.g. id 12 gives "K12"; unsaved items with id 0 all share the
        /// key "K0".
        /// </summary>
        public void Add(cBOClass item)
        {
            this.Add(string.Format("K{0}", item.ClassId), item, 0);
        }
    }


}
