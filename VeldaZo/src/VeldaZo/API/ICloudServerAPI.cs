/*
 * Refit builds the HTTP client from this interface, posting each model as a JSON body and
 * returning the raw response string.
 */
using VeldaZo.Models;
using Refit;
using System.Threading.Tasks;

namespace VeldaZo.API
{
    interface ICloudServerAPI
    {
        [Post("/api/login")]
        Task<string> LoginUser([Body] LoginUser user);

        [Post("/api/task")]
        Task<string> UserTask([Body] UserTask value);

    }
}
