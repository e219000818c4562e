/*
 * Extends a template class with mobile display data: a folder name and an icon path with its
 * properties.
 */
namespace ES
{
    /// <summary>
    /// 移动表格的数据类
    /// </summary>
    public class MbTmpClass: ESTmpClass
    {
        public MbTmpClass()
        { }
        /// <summary>
        /// Copies the base class identity fields; FolderName starts out equal to the class name.
        /// </summary>
        public MbTmpClass(ESTmpClass cls)
        { 
            ClassId = cls.ClassId;
            ClassName = cls.ClassName;
            FolderName = cls.ClassName;
            FullName = cls.FullName;
            Path = cls.Path;
            SuperId = cls.SuperId;
        }
        /// <summary>
        /// 文件夹名称
        /// </summary>
        public string FolderName { get; set; }
        /// <summary>
        /// 图标，保存图片路径
        /// </summary>
        public string Icon { get; set; }
        /// <summary>
        /// 图标属性，默认为空
        /// </summary>
        public string IconProp { get; set; }
    }
}
