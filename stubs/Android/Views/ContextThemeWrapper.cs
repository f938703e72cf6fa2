// Stand-in for Mono.Android's Android.Views.ContextThemeWrapper: the base of activities (themes aren't applied).
using System;
using Android.Runtime;

namespace Android.Views
{
    public partial class ContextThemeWrapper
    {
        public ContextThemeWrapper() { }
        protected ContextThemeWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}
