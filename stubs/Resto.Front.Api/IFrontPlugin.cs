// Stand-in for the iikoFront plug-in API: the plug-in entry contract.
namespace Resto.Front.Api { public interface IFrontPlugin : System.IDisposable { } }
