// Stand-in for ModernHttpClient: its message handler, here the framework's own HttpClientHandler.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler { }
}
