// Namespaces the controllers import and that hold no types in this tree.
namespace NorveRix.Extend { }
namespace LandaRiaServer.Database { }
