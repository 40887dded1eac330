/*
 * Drives DB.instance's query calls against a three-row fruit table that it rebuilds first,
 * printing the row count, each name through a reader and through a DataTable, the first value of
 * each result set, and one page from fruit_page.
 */
using System;
using System.Data;
using ComData;

DB db = DB.instance;
db.ExecuteNonQuery("DROP TABLE IF EXISTS fruit CASCADE; CREATE TABLE fruit(id int, name text);"
    + " INSERT INTO fruit VALUES (1, 'apple'), (2, 'pear'), (3, 'plum'); CREATE FUNCTION fruit_page(page int)"
    + " RETURNS SETOF fruit LANGUAGE sql AS 'TABLE fruit LIMIT 2 OFFSET 2 * page - 2'");
Console.WriteLine("scalar: " + db.ExecuteScalar("SELECT count(*) FROM fruit"));
using (var reader = db.ExecuteDataReader("SELECT name FROM fruit"))
    while (reader.Read()) Console.WriteLine("reader: " + reader[0]);
foreach (DataRow row in db.ExecuteDataTable("TABLE fruit").Rows)
    Console.WriteLine("table: " + row["name"]);
foreach (DataTable table in db.ExecuteDataSet("SELECT min(name) FROM fruit; TABLE fruit").Tables)
    Console.WriteLine("set: " + table.Rows[0][0]);
// With page 2 the function's OFFSET is 2 * 2 - 2, so two of the three rows are skipped and one
// name prints.
foreach (DataRow row in db.ExecutePageList("fruit_page", new[] { new DB.ParamInfo { Name = "@page", Value = 2 } }).Rows)
    Console.WriteLine("page 2: " + row["name"]);
