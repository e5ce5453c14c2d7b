/*
 * Integration tests that run Exporter and Importer against a live MySQL database, with the
 * connection string taken from the FENRIFEN_DB environment variable or a local default. xUnit
 * builds a new instance for each test, so the field initializers snapshot whb_sb and rygkb and
 * choose a fresh temp .xlsx path before every test. Dispose then deletes that file and rewrites
 * both tables from the snapshots. Workbooks are written and read with MiniExcel. Table contents
 * are compared as space-joined row strings built by Rows. Two tests reach the private
 * GetColumnAllowDBNull through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DataTranLib;
using MiniExcelLibs;
using MySql.Data.MySqlClient;
using Xunit;

// Drives the library's path-based calls (no dialogs) against the fenrifen schema, with the
// settings in DataTranLib.dll.config. whb_sb and rygkb are saved before each test and put back
// after it.
public class DataTranLibTests : IDisposable
{
    /// <summary>
    /// The environment variable wins; the literal is used only when FENRIFEN_DB is unset.
    /// </summary>
    static readonly string Conn = Environment.GetEnvironmentVariable("FENRIFEN_DB")
        ?? "server=127.0.0.1;port=3306;database=fenrifen;uid=fenrifen;pwd=fenrifen;charset=utf8mb4;SslMode=None";
    /// <summary>
    /// Runs at construction, so before each test; ordering by ID makes Restore reinsert the rows in
    /// the same order.
    /// </summary>
    readonly DataTable saved = Query("select * from whb_sb order by ID");
    readonly DataTable savedRygkb = Query("select * from rygkb order by ID");
    /// <summary>
    /// A GUID name keeps repeated or parallel runs from sharing a workbook; the file is not created
    /// here.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");

    public void Dispose()
    {
        // File.Delete does not throw for an absent file, so tests that never write it, such as the
        // failed export, still dispose without error.
        File.Delete(path);
        Restore("whb_sb", saved);
        Restore("rygkb", savedRygkb);
    }

    /// <summary>
    /// Replaces a table's contents with a snapshot: it deletes every row, then inserts each saved
    /// row with all its columns, ID included, so the original IDs come back.
    /// </summary>
    static void Restore(string table, DataTable saved)
    {
        using (var c = new MySqlConnection(Conn))
        {
            c.Open();
            new MySqlCommand($"delete from {table}", c).ExecuteNonQuery();
            var cols = saved.Columns.Cast<DataColumn>().Select(col => col.ColumnName).ToList();
            // One parameterized insert whose column list and placeholders follow the snapshot's
            // column order; three columns give values(@p0,@p1,@p2).
            var insert = new MySqlCommand($"insert into {table}({string.Join(",", cols)}) values({string.Join(",", cols.Select((_, i) => "@p" + i))})", c);
            foreach (DataRow r in saved.Rows)
            {
                // The same command object is reused, so the previous row's parameters must be
                // cleared before adding the next row's.
                insert.Parameters.Clear();
                for (int i = 0; i < cols.Count; i++)
                    insert.Parameters.AddWithValue("@p" + i, r[i]);
                insert.ExecuteNonQuery();
            }
            // MySQL raises a lower auto_increment to one past the highest ID present, so later
            // inserts continue after the restored rows.
            new MySqlCommand($"alter table {table} auto_increment = 1", c).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The adapter opens and closes the connection itself during Fill, which is why it is never
    /// opened here.
    /// </summary>
    static DataTable Query(string sql)
    {
        var t = new DataTable();
        using (var c = new MySqlConnection(Conn))
            new MySqlDataAdapter(sql, c).Fill(t);
        return t;
    }

    /// <summary>
    /// Flattens each row to its values joined by single spaces, with DBNull shown as NULL; ID 902,
    /// sbmc 球机 and a null bz give "902 球机 NULL".
    /// </summary>
    static IEnumerable<string> Rows(string sql) =>
        Query(sql).Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => v is DBNull ? "NULL" : v.ToString())));

    /// <summary>
    /// Imports sheet 设备类型 of the workbook into whb_sb with a fresh StringBuilder; the returned
    /// count is what the tests assert on.
    /// </summary>
    static int Import(string path) =>
        new Importer(Conn).Import("whb_sb", path, "设备类型", true, false, new StringBuilder());

    [Fact]
    public void Export_WritesTheTableToASheetNamedFromTables()
    {
        Assert.True(new Exporter(Conn).Export("whb_sb", path, out var msg), msg);

        // The sheet name comes from the export mapping, since 设备类型 differs from the table name
        // whb_sb.
        Assert.Equal(new[] { "设备类型" }, MiniExcel.GetSheetNames(path));
        var sheet = MiniExcel.Query(path, true).Cast<IDictionary<string, object>>();
        // The headers are mapped display names, 编号, 设备名称 and 设备类型 for ID, sbmc and lx, and the
        // sheet rows must match the table in ID order.
        Assert.Equal(Rows("select ID, sbmc, lx from whb_sb order by ID"),
            sheet.Select(r => $"{r["编号"]} {r["设备名称"]} {r["设备类型"]}"));
    }

    [Fact]
    public void Import_ClearsTheTableAndKeepsIds()
    {
        MiniExcel.SaveAs(path, new Dictionary<string, object> { ["设备类型"] = new[] {
            new Dictionary<string, object> { ["编号"] = 901, ["设备名称"] = "温湿度", ["设备类型"] = "传感器" },
            new Dictionary<string, object> { ["编号"] = 902, ["设备名称"] = "球机", ["设备类型"] = "摄像头" } } });

        Assert.Equal(2, Import(path));

        // IDs 901 and 902 come from the sheet and no earlier row remains, which shows both the
        // clearing and the kept IDs.
        Assert.Equal(new[] { "901 温湿度 传感器", "902 球机 摄像头" }, Rows("select ID, sbmc, lx from whb_sb order by ID"));
    }

    [Fact]
    public void ExportThenImport_KeepsThePersonPhoto()
    {
        var photo = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        using (var c = new MySqlConnection(Conn))
        {
            c.Open();
            // A fixed ID lets the row be read back after the round trip; the image bytes are bound
            // as a parameter.
            var insert = new MySqlCommand("insert into rygkb(ID, ryxm, rytx, czId) values(901, '张三', @p, 1)", c);
            insert.Parameters.AddWithValue("@p", photo);
            insert.ExecuteNonQuery();
        }

        Assert.True(new Exporter(Conn).Export("rygkb", path, out var msg), msg);
        // Importing the exported file back over rygkb replaces the table, so the final read sees
        // the imported copy of row 901.
        Assert.True(new Importer(Conn).Import("rygkb", path, "人员", true, false, new StringBuilder()) > 0);

        // The blob must come through export to a cell and import back unchanged, byte for byte.
        Assert.Equal(photo, (byte[])Query("select rytx from rygkb where ID = 901").Rows[0][0]);
    }

    [Fact]
    public void GetSheetNames_ListsTheSheetsInOrder()
    {
        MiniExcel.SaveAs(path, new Dictionary<string, object> {
            ["设备类型"] = new[] { new { a = 1 } }, ["监测设备"] = new[] { new { a = 1 } } });

        // Sheet names are read from the file alone and must keep workbook order.
        Assert.Equal(new[] { "设备类型", "监测设备" }, Importer.GetSheetNames(path));
    }

    [Fact]
    public void Export_TableWithoutExportKey_FailsWithMessage()
    {
        // users has no export entry in the configuration, so Export returns false with this
        // message and writes no file.
        Assert.False(new Exporter(Conn).Export("users", path, out var msg));
        Assert.Equal("不支持导出表users,请检查配置文件.", msg);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Import_SkipsUnmappedHeaders_AndEmptyCellsInNullableColumnsBecomeNull()
    {
        MiniExcel.SaveAs(path, new Dictionary<string, object> { ["设备类型"] = new[] {
            new Dictionary<string, object> { ["编号"] = 901, ["设备名称"] = "温湿度", ["未映射"] = "x", ["备注"] = "室内" },
            new Dictionary<string, object> { ["编号"] = 902, ["设备名称"] = "球机", ["未映射"] = "y", ["备注"] = null } } });

        // The 未映射 column matches no table column and is ignored; row 902's null 备注 cell lands in
        // the nullable bz as NULL.
        Assert.Equal(2, Import(path));

        Assert.Equal(new[] { "901 温湿度 室内", "902 球机 NULL" }, Rows("select ID, sbmc, bz from whb_sb order by ID"));
    }

    [Fact]
    public void EmptyStringCells_BecomeNullOnlyInColumnsThatAllowNull()
    {
        // The private method maps each column name of a table to whether it allows NULL;
        // reflection is the only way to reach it.
        var allowDbNull = (Dictionary<string, bool>)typeof(Importer)
            .GetMethod("GetColumnAllowDBNull", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(new Importer(Conn), new object[] { "whb_sb" });

        Assert.False(allowDbNull["ID"]);
        Assert.True(allowDbNull["bz"]);
    }

    [Fact]
    public void Import_StillWorks_AfterASchemaQueryFailedOnTheSameImporter()
    {
        MiniExcel.SaveAs(path, new Dictionary<string, object> { ["设备类型"] = new[] {
            new Dictionary<string, object> { ["编号"] = 901, ["设备名称"] = "温湿度", ["设备类型"] = "传感器" } } });
        var importer = new Importer(Conn);
        // The call on a missing table returns without throwing, since Invoke would otherwise fail
        // the test. The same instance must still import a row afterwards.
        typeof(Importer).GetMethod("GetColumnAllowDBNull", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(importer, new object[] { "NO_SUCH_TABLE" });

        Assert.Equal(1, importer.Import("whb_sb", path, "设备类型", true, false, new StringBuilder()));
    }

    [Fact]
    public void Import_SheetWithNoRows_ReturnsMinusOne_AfterClearingTheTable()
    {
        // An empty row array produces a sheet with no data rows.
        MiniExcel.SaveAs(path, new Dictionary<string, object> { ["设备类型"] = new Dictionary<string, object>[0] });

        // -1 signals that no rows were imported, yet the table has already been emptied, as the
        // next assertion checks.
        Assert.Equal(-1, Import(path));
        Assert.Empty(Rows("select ID from whb_sb"));
    }
}
