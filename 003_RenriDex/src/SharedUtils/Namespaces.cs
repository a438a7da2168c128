// Namespaces of the SharedUtils library that some files import (using SharedUtils.Win32; ...).
// None of their types is called by RenriDex, so they are declared empty.
namespace SharedUtils.c14n { }
namespace SharedUtils.Win32 { }
namespace SharedUtils.Properties { }
namespace SharedUtils.DBLayer { }
namespace SharedUtils.ConfigSection { }
namespace SharedUtils.AssinaturaDigital { }
