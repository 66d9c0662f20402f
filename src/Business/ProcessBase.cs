/*
 * Hides the core base class's transaction scope factories with overloads that pass the Enterprise
 * connection type, so deriving business classes open scopes on that database without naming it.
 * Each overload forwards its options, and the command timeout where given, unchanged to the
 * matching core overload.
 */
using System.Data.SqlClient;
using System.Transactions;
using Melretro.Newsfeed.Core;

namespace Melretro.Newsfeed.Service.Business
{
    abstract class ProcessBase : Melretro.Newsfeed.Core.ProcessBase
    {
        public static new DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption)
        {
            return Melretro.Newsfeed.Core.ProcessBase.NewTransactionScope(scopeOption, DatabaseConnectionType.Enterprise);
        }
        public static new DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions)
        {
            return Melretro.Newsfeed.Core.ProcessBase.NewTransactionScope(scopeOption, DatabaseConnectionType.Enterprise, transactionOptions);
        }
        public static new DatabaseTransactionScope NewTransactionScope(TransactionScopeOption scopeOption, TransactionOptions transactionOptions, int commandTimeout)
        {
            return Melretro.Newsfeed.Core.ProcessBase.NewTransactionScope(scopeOption, DatabaseConnectionType.Enterprise, transactionOptions, commandTimeout);
        }
    }
}
