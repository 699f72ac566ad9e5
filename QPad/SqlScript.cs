/*
 * Runs a SQL script against SQLite or SQL Server over one opened connection. The script is split
 * into batches, and each batch is logged through SqlLog and then executed. Every result set that
 * has columns is read whole into cells and handed to Dumper as a table. Database errors surface as
 * SqlScriptException with a script line.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using QPad.Data;
using QPad.Export;

namespace QPad;

/// <summary>Runs a SQL tab's script in the runner, batch by batch over ADO.NET, each result set dumped as a table.</summary>
public static class SqlScript
{
    public static async Task RunAsync(DatabaseProvider provider, string connectionString, string script)
    {
        var token = ScriptDb.CancellationToken;
        await using DbConnection connection = provider == DatabaseProvider.Sqlite
            ? new SqliteConnection(connectionString)
            : new SqlConnection(connectionString);
        await connection.OpenAsync(token);
        // Each batch runs batch.Count times in a row on the same connection; a count of zero skips
        // it.
        foreach (var batch in SqlBatcher.Split(script))
            for (int run = 0; run < batch.Count; run++)
            {
                SqlLog.Log(batch.Text);
                try
                {
                    await RunBatchAsync(connection, batch.Text, token);
                }
                catch (DbException x)
                {
                    // SQL Server tells the line within the batch; SQLite does not, so its errors stand at the batch's start.
                    int line = batch.StartLine + (x is SqlException { LineNumber: > 0 } server ? server.LineNumber - 1 : 0);
                    throw new SqlScriptException(x.Message, line, x);
                }
            }
    }

    static async Task RunBatchAsync(DbConnection connection, string sql, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(token);
        do
        {
            // Inside do-while, continue jumps to the NextResultAsync check, so a result set
            // without columns is skipped but later result sets are still read.
            if (reader.FieldCount == 0) continue;
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var rows = new List<IReadOnlyList<ExportCell>>();
            while (await reader.ReadAsync(token))
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Dumper.Cell(reader.GetValue(i))).ToList());
            Dumper.Table(new ExportTable(null, columns, rows));
        } while (await reader.NextResultAsync(token));
    }
}
