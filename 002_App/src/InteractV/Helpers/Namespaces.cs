// Namespaces the script's files import but in which no type of theirs is missing. Each is declared
// here, empty, so that those using directives name an existing namespace.
namespace InteractV.Catalogs { }
namespace InteractV.Diagnostics { }
namespace InteractV.Menu { }
namespace InteractV.Services { }
namespace InteractV.Speech { }
namespace InteractV.Utilities { }
