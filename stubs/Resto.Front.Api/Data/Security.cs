// Stand-in for the iikoFront plug-in API: user credentials.
namespace Resto.Front.Api.Data.Security
{
    /// <summary>Opaque credentials passed back into write calls.</summary>
    public interface ICredentials
    {
    }
}
