/*
 * A set of properties describing a node and grid view state, with no behaviour of its own.
 */
namespace DorreRen.Public
{
    public class StateSet
    {
        public string NodeKey { get; set; }

        public NodeType NodeType { get; set; }

        public int Toolbar_from { get; set; }

        public bool IsLogOut { get; set; }

        public GridType GridType { get; set; }

        public int Col_Id { get; set; }

        public int Col_Name { get; set; }


    }
}
