/*
 * Implements VeldaZo.API.ICloudServerAPI by handing each call to a Refit IRequestBuilder. Each
 * method puts its parameter in an object array and asks the builder for the request function that
 * matches the method name and parameter types. It runs that function against the shared HttpClient
 * and casts the result to Task<string>. The client and the builder are set once in the constructor
 * and are used by every call.
 */
namespace Refit.Implementation {
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [System.Diagnostics.DebuggerNonUserCode]
    [SolsatoRefitInternalGenerated.Preserve]
    [System.Reflection.Obfuscation(Exclude=true)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    internal static class Generated {
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [System.Diagnostics.DebuggerNonUserCode]
        [SolsatoRefitInternalGenerated.Preserve]
        [System.Reflection.Obfuscation(Exclude=true)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        class VeldaZoAPIICloudServerAPI : VeldaZo.API.ICloudServerAPI {
            /// <summary>
            /// Set only in the constructor and passed unchanged to every request function.
            /// </summary>
            public System.Net.Http.HttpClient Client { get; }
            readonly IRequestBuilder requestBuilder;
            
            /// <summary>
            /// Neither argument is checked for null, so a null builder fails at the first call
            /// rather than here.
            /// </summary>
            public VeldaZoAPIICloudServerAPI(System.Net.Http.HttpClient client, IRequestBuilder requestBuilder) {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            public System.Threading.Tasks.Task<string> LoginUser(VeldaZo.Models.LoginUser user) {
                var arguments = new object[] { user };
                // The name and the type array together select the request function, so any change
                // to this method's parameters must be matched here; the cast throws if the result
                // is not a Task<string>.
                return (System.Threading.Tasks.Task<string>)requestBuilder.BuildRestResultFuncForMethod("LoginUser", new System.Type[] { typeof(VeldaZo.Models.LoginUser) })(Client, arguments);
            }
            
            public System.Threading.Tasks.Task<string> UserTask(VeldaZo.Models.UserTask value) {
                var arguments = new object[] { value };
                return (System.Threading.Tasks.Task<string>)requestBuilder.BuildRestResultFuncForMethod("UserTask", new System.Type[] { typeof(VeldaZo.Models.UserTask) })(Client, arguments);
            }
            
            /// <summary>
            /// Calls made through the interface reach this explicit version, which has the same
            /// body as the public method.
            /// </summary>
            System.Threading.Tasks.Task<string> VeldaZo.API.ICloudServerAPI.LoginUser(VeldaZo.Models.LoginUser user) {
                var arguments = new object[] { user };
                return (System.Threading.Tasks.Task<string>)requestBuilder.BuildRestResultFuncForMethod("LoginUser", new System.Type[] { typeof(VeldaZo.Models.LoginUser) })(Client, arguments);
            }
            
            System.Threading.Tasks.Task<string> VeldaZo.API.ICloudServerAPI.UserTask(VeldaZo.Models.UserTask value) {
                var arguments = new object[] { value };
                return (System.Threading.Tasks.Task<string>)requestBuilder.BuildRestResultFuncForMethod("UserTask", new System.Type[] { typeof(VeldaZo.Models.UserTask) })(Client, arguments);
            }
        }
    }
}
