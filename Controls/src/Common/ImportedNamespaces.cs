// Namespaces that files import with `using` but take nothing from; declared empty so the imports
// resolve.
namespace Dialogs { }
namespace Discount { }
namespace Inputs { }
namespace MobileReach { }
namespace UI.Policies { }
namespace Util { }
namespace ZedLib { }
