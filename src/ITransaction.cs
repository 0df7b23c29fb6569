/*
 * Begin and commit operations that PathMapperLock calls around its locked work.
 */
namespace Ellemex.Framework.ObjectIdPathMapper
{
    internal interface ITransaction
    {
        void BeginTransaction();
        void CommitTransaction();
    }
}
