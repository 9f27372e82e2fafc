/*
 * Hands out a new, unopened OracleConnection on each call; the caller must open and dispose it.
 */
using Oracle.ManagedDataAccess.Client;
using selrolin.tools;

namespace selrolin.service;

public static class OracleDbConnection
{
    public static OracleConnection GetConnection()
    {
        return new OracleConnection(EncryptedSettings.ConnectionString());
    }
}
