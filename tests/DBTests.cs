/*
 * xUnit tests that call the shared DB.instance and check its results against table t and function
 * page, which the constructor drops and rebuilds before each test; a failing statement is expected
 * to surface as a SqlException.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using ComData;
using Xunit;

public class DBTests
{
    DB db = DB.instance;

    public DBTests()
    {
        // Rows are (1, 'a'), (2, NULL), (3, 'c'); page skips size * page - size rows, so the
        // defaults give ids 1 and 2, and page 2 of size 2 skips two rows.
        db.ExecuteNonQuery("DROP TABLE IF EXISTS t CASCADE; CREATE TABLE t(id int, name text); INSERT INTO t VALUES"
            + " (1, 'a'), (2, NULL), (3, 'c'); CREATE FUNCTION page(page int = 1, size int = 2) RETURNS SETOF t"
            + " LANGUAGE sql AS 'TABLE t LIMIT size OFFSET size * page - size'");
    }

    [Fact]
    public void NonQueryRunsStatement()
    {
        db.ExecuteNonQuery("DELETE FROM t WHERE id < 3");
        // count(*) is a bigint, so the expected value is 1L rather than 1.
        Assert.Equal(1L, db.ExecuteScalar("SELECT count(*) FROM t"));
    }

    [Fact]
    public void ScalarIsNullWithoutRowDBNullForNull()
    {
        Assert.Null(db.ExecuteScalar("SELECT 1 WHERE false"));
        Assert.Equal(DBNull.Value, db.ExecuteScalar("SELECT name FROM t WHERE id = 2"));
    }

    [Fact]
    public void ReaderStreamsRows()
    {
        // A second call keeps the shared instance busy on another thread while the reader is
        // opened, and the reader must still yield row 3 after that call has finished.
        var other = new Thread(() => db.ExecuteNonQuery("SELECT pg_sleep(0.5)"));
        other.Start();
        Thread.Sleep(100);
        using var reader = db.ExecuteDataReader("SELECT name FROM t WHERE id = 3");
        other.Join();
        Assert.True(reader.Read());
        Assert.Equal("c", reader[0]);
    }

    [Fact]
    public void DataTableHoldsRows() => Assert.Equal(3, db.ExecuteDataTable("TABLE t").Rows.Count);

    [Fact]
    public void DataSetHasTablePerResultSet() => Assert.Equal(3, db.ExecuteDataSet("SELECT 1; TABLE t").Tables[1].Rows.Count);

    [Fact]
    public void PageListPassesNamedParameters()
    {
        var page = new[] { new DB.ParamInfo { Name = "@page", Value = 2 } };
        Assert.Equal(3, db.ExecutePageList("page", page).Rows[0][0]);
        Assert.Equal(2, db.ExecutePageList("page", null).Rows.Count);
    }

    [Fact]
    public void PageListNullValueTakesDefaultDBNullPassesNull()
    {
        var size = new[] { new DB.ParamInfo { Name = "@size" } };
        // With no Value, size keeps its default of 2; with DBNull.Value it is NULL, and PostgreSQL
        // reads LIMIT NULL as no limit and OFFSET NULL as zero, so all three rows come back.
        Assert.Equal(2, db.ExecutePageList("page", size).Rows.Count);
        size[0].Value = DBNull.Value;
        Assert.Equal(3, db.ExecutePageList("page", size).Rows.Count);
    }

    [Fact]
    public void BadStatementThrowsAndNextCallWorks()
    {
        Assert.Throws<SqlException>(() => db.ExecuteScalar("SELECT * FROM missing"));
        // SELECT 1 yields an int, hence 1 and not 1L.
        Assert.Equal(1, db.ExecuteScalar("SELECT 1"));
    }
}
