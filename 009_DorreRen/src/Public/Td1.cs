/*
 * A plain data holder with a name and an age.
 */
namespace DorreRen.Public
{
    public class Td1
    {
        public string Name { get; set; }

        public int Age { get; set; }
    }
}
