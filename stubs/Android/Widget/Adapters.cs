// Stand-in for Mono.Android's Android.Widget adapters: IAdapter, IListAdapter, ISpinnerAdapter, BaseAdapter and
// ArrayAdapter. An adapter keeps its data set observers and tells them when the data changed.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Database;
using Android.Runtime;
using Android.Views;

namespace Android.Widget
{
    public partial interface IAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        int ViewTypeCount { get; }
        int GetItemViewType(int position);
        void RegisterDataSetObserver(DataSetObserver observer);
        void UnregisterDataSetObserver(DataSetObserver observer);
    }

    public partial interface IListAdapter : IAdapter
    {
        bool AreAllItemsEnabled();
        bool IsEnabled(int position);
    }

    public partial interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        private readonly List<DataSetObserver> _Observers = new List<DataSetObserver>();

        public BaseAdapter() { }
        protected BaseAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent)
        {
            return GetView(position, convertView, parent);
        }

        public virtual int ViewTypeCount => 1;
        public virtual int GetItemViewType(int position) { return 0; }
        public virtual bool AreAllItemsEnabled() { return true; }
        public virtual bool IsEnabled(int position) { return true; }

        public virtual void RegisterDataSetObserver(DataSetObserver observer)
        {
            // A null or already registered observer is skipped quietly in this stub, unlike
            // Android's BaseAdapter, which throws for both.
            if (observer != null && !_Observers.Contains(observer)) _Observers.Add(observer);
        }

        public virtual void UnregisterDataSetObserver(DataSetObserver observer)
        {
            // An observer that is not registered is ignored here, where Android throws.
            _Observers.Remove(observer);
        }

        public virtual void NotifyDataSetChanged()
        {
            // Observers hear of a change in the order they registered, whereas Android calls them
            // from the last registered back to the first.
            foreach (var o in _Observers.ToArray()) o.OnChanged();
        }
    }

    // The Java side of an ArrayAdapter: items are handed out as Java objects.
    public partial class ArrayAdapter : BaseAdapter
    {
        /// <summary>
        /// The resource id is ignored, so rows are plain text views, unlike Android, which builds
        /// each row from that layout.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId) { Context = context; }

        public Context Context { get; }

        internal virtual int ItemCount => 0;
        internal virtual object ItemAt(int position) { return null; }

        public override int Count => ItemCount;
        public override Java.Lang.Object GetItem(int position) { return new ItemHolder(ItemAt(position)); }
        public override long GetItemId(int position) { return position; }

        // Without an override a row is a text view of the item's text.
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(Context);
            view.Text = ItemAt(position)?.ToString() ?? "";
            return view;
        }

        internal sealed class ItemHolder : Java.Lang.Object
        {
            internal ItemHolder(object item) { Item = item; }
            internal readonly object Item;
            public override string ToString() { return Item?.ToString(); }
        }
    }

    public partial class ArrayAdapter<T> : ArrayAdapter
    {
        private readonly List<T> _Items = new List<T>();

        public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId) { }

        internal override int ItemCount => _Items.Count;
        internal override object ItemAt(int position) { return _Items[position]; }

        public new T GetItem(int position) { return _Items[position]; }

        public int GetPosition(T item) { return _Items.IndexOf(item); }

        public void Add(T item)
        {
            _Items.Add(item);
            NotifyDataSetChanged();
        }

        public void Clear()
        {
            _Items.Clear();
            NotifyDataSetChanged();
        }
    }
}
