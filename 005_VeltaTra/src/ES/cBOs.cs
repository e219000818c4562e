/*
 * Keys business objects as "O_" plus ObjId and skips any object whose key already exists.
 */
namespace ES
{
    public class cBOs : BOList<cBO>
    {
        public void Add(cBO item)
        {
            string ikey = "O_" + item.ObjId.ToString();
            if (this.ContainsKey(ikey))
            {
                return;
            }
            this.Add(ikey, item, item.ObjId);
        }
    }
}
