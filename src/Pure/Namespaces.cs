// Namespaces that some files import but take nothing from.
namespace Hoard.ModelData { }

namespace HoardText { }
