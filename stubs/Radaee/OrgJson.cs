// Stand-in for the Org.Json namespace (Android's JSON classes), which the PDF editor imports but does
// not use: the namespace only has to exist.
namespace Org.Json
{
    internal static class NamespaceAnchor { }
}
