using System.Collections.Generic;

namespace Allevik.Client
{
    /// <summary>
    /// What FlatFile's loaders return: the proxy and the messages of the view tuning run after it loaded.
    /// </summary>
    public class LoadedClientProxy
    {
        public LoadedClientProxy(IClientProxy clientProxy, IEnumerable<string> viewTunerOperations)
        {
            ClientProxy = clientProxy;
            ViewTunerOperations = viewTunerOperations;
        }

        public IClientProxy ClientProxy { get; }
        public IEnumerable<string> ViewTunerOperations { get; }
    }
}
