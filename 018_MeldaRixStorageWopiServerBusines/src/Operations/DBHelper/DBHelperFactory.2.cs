namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper
{
    using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

    /// <summary>
    /// Use this interface for dependency injection of factory
    /// </summary>
    public interface IDBHelperFactory
    {
        /// <summary>
        /// Gets the DB helper
        /// </summary>
        /// <param name="config">config params</param>
        /// <returns>DB helper</returns>
        IDBHelper GetDBHelper(IConfig config);
    }

    /// <summary>
    /// Use this factory to create fileDB
    /// </summary>
    public class DBHelperFactory : IDBHelperFactory
    {
        /// <summary>
        /// instance the shared factory instance
        /// </summary>
        private static IDBHelperFactory instance;

        /// <summary>
        /// Gets the instance
        /// </summary>
        /// <returns>instance</returns>
        public static IDBHelperFactory GetInstance()
        {
            // Lazy singleton without locking; concurrent first calls may each create an instance,
            // which is harmless because the factory holds no state.
            if (instance == null)
            {
                instance = new DBHelperFactory();
            }

            return instance;
        }

        /// <summary>
        /// Gets the DB helper
        /// </summary>
        /// <param name="config">config params</param>
        /// <returns>DB helper</returns>
        public IDBHelper GetDBHelper(IConfig config)
        {
            // A new helper is created per call, bound to the given config's FileDBPath.
            return new FileDBHelper(config);
        }
    }
}
