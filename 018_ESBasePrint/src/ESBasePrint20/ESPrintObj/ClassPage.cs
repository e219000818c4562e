/*
 * Plain holder for three integer page values, with no logic of its own.
 */
namespace ESBasePrint20.ESPrintObj
{
    internal class ClassPage
    {
        internal int Sh { get; set; }

        internal int PhysWidth { get; set; }

        internal int PhysHeight { get; set; }
    }
}
