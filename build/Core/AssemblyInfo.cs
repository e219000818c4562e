// 011's library files (DBHelper, DBInit...) were built into each database tool; the tools reach their
// internal members as they did then.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CreateDB")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PackDB")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DropDB")]
