using System.Data;
using PelreVel;

namespace KeyServer.KeyStorage.Seperated
{
    public partial class SqlKeystorage : IKeyStorage
    {
        private IKeyParser _parser;
        private IDbConnection _connection;

        public SqlKeystorage(IKeyParser parser, IDbConnection connection)
        {
            _parser = parser;
            _connection = connection;
        }
    }
}
