/*
 * Plain data holder for adding a file: type, fn and name.
 */
namespace EsWeb.Models
{
    public class AddFileModel
    {
        public int type = 0;
        public string fn = "";
        public string name = "";
    }
}
