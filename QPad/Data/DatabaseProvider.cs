/*
 * Names the three kinds of database the data layer tells apart.
 */
namespace QPad.Data;

public enum DatabaseProvider
{
    SqlServer,
    Sqlite,
    PostgreSql,
}
