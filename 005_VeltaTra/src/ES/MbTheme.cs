/*
 * Holds one mobile theme's id and name, plus flags for being the selected theme and for being
 * read-only.
 */
namespace ES
{
    public class MbTheme
    {
        public int ThemeId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// 是否被选中
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// 是否只读
        /// </summary>
        public bool Readonly { get; set; }
    }
}
