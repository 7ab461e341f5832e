/*
 * Contract for a record store keyed by stream id, holding string-to-string maps. Get and Remove
 * are synchronous, while Put and Update return tasks. The factory builds a helper for a given
 * config.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations.DBHelper
{
    public interface IDBHelper
    {
        Dictionary<string, string> GetItemFromDB(string streamId);
        Task PutItemToDBAsync(string streamId, Dictionary<string, string> itemInfo);
        void RemoveItemFromDB(string streamId);
        Task UpdateItemInDBAsync(string streamId, Dictionary<string, string> itemInfo);
    }

    public interface IDBHelperFactory
    {
        IDBHelper GetDBHelper(IConfig config);
    }
}
