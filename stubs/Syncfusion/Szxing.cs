// Stand-in for the Szxing.Szxing.Barcode namespace (a barcode library) that the grid cells alias but
// do not use: the namespace only has to exist.
namespace Szxing.Szxing.Barcode
{
    internal static class NamespaceAnchor { }
}
