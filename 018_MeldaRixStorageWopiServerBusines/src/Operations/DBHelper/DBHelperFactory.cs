/*
 * Hands out one lazily created factory. Each GetDBHelper call then builds a new FileDBHelper bound
 * to the config it is given, so no helper is shared between calls.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper
{
    public class DBHelperFactory : IDBHelperFactory
    {
        private static IDBHelperFactory instance;

        public static IDBHelperFactory GetInstance()
        {
            if (instance == null)
            {
                instance = new DBHelperFactory();
            }
            return instance;
        }

        public IDBHelper GetDBHelper(IConfig config)
        {
            return new FileDBHelper(config);
        }
    }
}
