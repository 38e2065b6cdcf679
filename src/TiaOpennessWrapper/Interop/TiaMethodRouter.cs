/*
 * Maps method names to asynchronous handlers and dispatches requests to them by exact,
 * case-sensitive name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TiaOpennessWrapper.Interop
{
    internal class TiaMethodRouter
    {
        private readonly Dictionary<string, Func<object, Task<object>>> _routes =
            new Dictionary<string, Func<object, Task<object>>>(StringComparer.Ordinal);

        internal void Register(string method, Func<object, Task<object>> handler)
        {
            // Indexer assignment means that registering a name again replaces the earlier handler
            // instead of throwing.
            _routes[method] = handler;
        }

        internal IReadOnlyCollection<string> RegisteredMethods
        {
            // The key collection is a live view, so methods registered later show up in it.
            get { return _routes.Keys; }
        }

        internal Task<object> RouteAsync(string method, object parameters)
        {
            Func<object, Task<object>> handler;
            if (_routes.TryGetValue(method, out handler))
            {
                return handler(parameters);
            }

            // An unknown name is not thrown as an exception; it returns a completed task carrying
            // an ErrorResult that lists every registered method.
            return Task.FromResult<object>(new ErrorResult<bool, string, string>(
                false,
                "Unknown method: " + method,
                "Registered methods: " + string.Join(", ", _routes.Keys)));
        }
    }
}
