// The generated resource ids (Lanlavo.Resource) are named plain Resource in every namespace of the
// app, as the code writes them (Resource.Drawable.icon in Controls, Launcher, Listview, Recview, UI).
global using Resource = global::Lanlavo.Resource;
