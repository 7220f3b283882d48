// Stand-in for the outside library Cydemex.Script.Common: runs SQL on a connection inside its
// transaction, and sets and rolls back save points of that transaction.
using System.Data.SqlClient;
using ScriptEngineInterface;

namespace Cydemex.Script.Common
{
    public class TransactedSqlExecuter : ITransactedSqlExecuter
    {
        public TransactedSqlExecuter(SqlConnection connection, SqlTransaction transaction)
        {
            SqlConnection = connection;
            SqlTransaction = transaction;
        }

        public SqlConnection SqlConnection { get; private set; }
        public SqlTransaction SqlTransaction { get; private set; }

        public void ExecSQL(string sql, int timeout)
        {
            using (SqlCommand cmd = new SqlCommand(sql, SqlConnection, SqlTransaction))
            {
                cmd.CommandTimeout = timeout;
                cmd.ExecuteNonQuery();
            }
        }

        public void SaveTransaction(string name)
        {
            SqlTransaction.Save(name);
        }

        public void RollbackTransaction(string name)
        {
            SqlTransaction.Rollback(name);
        }
    }
}
