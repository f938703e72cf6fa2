// Stand-in for Mono.Android's Android.Views menus: IMenu and IMenuItem, with MenuBuilder and MenuItemImpl as
// the kept menu (the activity's options menu, a popup menu) that the host runner lists and presses.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Views
{
    public static partial class Menu
    {
        public const int None = 0;
    }

    public partial interface IMenu
    {
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem GetItem(int index);
    }

    public partial interface IMenuItem
    {
        int ItemId { get; }
        int Order { get; }
        IMenuItem SetIcon(int iconRes);
        void SetShowAsAction(ShowAsAction actionEnum);
    }

    public partial class MenuInflater : Java.Lang.Object
    {
        /// <summary>
        /// The context is ignored and no inflating is done here.
        /// </summary>
        public MenuInflater(Context context) { }
    }

    // A menu's items, kept in order.
    public partial class MenuBuilder : Java.Lang.Object, IMenu
    {
        private readonly List<MenuItemImpl> _Items = new List<MenuItemImpl>();

        public IList<MenuItemImpl> Items => _Items;

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItemImpl(groupId, itemId, order, title);
            int i = _Items.Count;
            while (i > 0 && _Items[i - 1].Order > order) i--;
            _Items.Insert(i, item);
            return item;
        }

        public IMenuItem GetItem(int index) { return _Items[index]; }
    }

    public partial class MenuItemImpl : Java.Lang.Object, IMenuItem
    {
        /// <summary>
        /// The groupId argument is dropped and no group is kept for the item, unlike Android's
        /// MenuItem, whose GroupId returns it.
        /// </summary>
        internal MenuItemImpl(int groupId, int itemId, int order, string title)
        {
            ItemId = itemId; Order = order; Title = title;
        }

        public int ItemId { get; }
        public int Order { get; }
        public string Title { get; }
        public int IconRes { get; private set; }
        public ShowAsAction ShowAsAction { get; private set; }

        public IMenuItem SetIcon(int iconRes) { IconRes = iconRes; return this; }
        public void SetShowAsAction(ShowAsAction actionEnum) { ShowAsAction = actionEnum; }
        public override string ToString() { return Title; }
    }
}
