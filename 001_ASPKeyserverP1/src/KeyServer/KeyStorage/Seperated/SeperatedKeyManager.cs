namespace KeyServer.KeyStorage.Seperated
{
    public partial class SeperatedKeyManager : IKeyManager
    {
        protected IKeyParser Parser { get; set; }

        protected IKeyStorage Storage { get; set; }

        public SeperatedKeyManager(IKeyParser parser, IKeyStorage storage)
        {
            Parser = parser;
            Storage = storage;
        }

        public OpResult Remove(string search)
        {
            if (!Storage.Remove(search))
                return OpResult.UnknownError;
            return OpResult.Success;
        }

        public void Clear()
        {
            Storage.Clear();
        }
    }
}
