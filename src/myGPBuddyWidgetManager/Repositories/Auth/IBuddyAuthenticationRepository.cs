/*
 * Checks asynchronously whether the authentication service can be reached.
 */
using System.Threading.Tasks;

namespace myGPBuddyWidgetManager.Repositories.Auth
{
    public interface IBuddyAuthenticationRepository
    {
        Task<bool> IsAccessibleAsync();
    }
}
