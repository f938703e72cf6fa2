// Namespaces that files here import with `using` but take nothing from; declared empty so the
// imports resolve.
namespace Views.Util { }
