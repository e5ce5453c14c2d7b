/*
 * Checks the command line, then runs the library's dialog-driven export or import. The first
 * argument picks Exporter or Importer, the second is the connection string and the rest are table
 * names. A single table goes to the one-table overload and several go to the list overload.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DataTranLib;

// Example: runs the library's dialog-driven export or import.
// Usage: DataTranLib.Example.exe export|import "<connection string>" TABLE [TABLE...]
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 3 || (args[0] != "export" && args[0] != "import"))
        {
            Console.Error.WriteLine("usage: DataTranLib.Example export|import \"<connection string>\" TABLE [TABLE...]");
            // Bad arguments exit with code 2.
            return 2;
        }
        Application.EnableVisualStyles();
        var conn = args[1];
        var tables = args.Skip(2).ToList();
        if (args[0] == "export")
        {
            if (tables.Count == 1)
                new Exporter(conn).Export(tables[0]);
            else
                new Exporter(conn).Export(tables);
        }
        else
        {
            if (tables.Count == 1)
                new Importer(conn).Import(tables[0]);
            else
                new Importer(conn).Import(tables);
        }
        return 0;
    }
}
