// Stand-in for Mono.Android's Java.Net, Java.Math and Java.Security: the app imports these
// namespaces (DrabelioActivity.cs, Listview/Window.cs, EncryptedPreferences.cs) but calls nothing
// of them; each holds one type so that the namespace exists.
namespace Java.Net
{
    public sealed partial class URLEncoder : Java.Lang.Object { private URLEncoder() { } }
}

namespace Java.Math
{
    public partial class BigInteger : Java.Lang.Object { private BigInteger() { } }
}

namespace Java.Security
{
    public abstract partial class MessageDigest : Java.Lang.Object { private MessageDigest() { } }
}
