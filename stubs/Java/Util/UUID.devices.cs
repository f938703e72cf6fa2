// Stand-in for java.util.UUID (Mono.Android's Java.Util.UUID), as far as the Bluetooth transport uses it.
using System;

namespace Java.Util
{
    public sealed partial class UUID : Java.Lang.Object
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            // Unlike Java, Guid.Parse also takes braced or dashless text, and it throws
            // FormatException rather than IllegalArgumentException.
            return new UUID(Guid.Parse(name));
        }

        public override string ToString()
        {
            return value.ToString("D");
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}
