// Stand-in for the Genetec Security Center SDK requests between roles and clients: a handler is added per
// request/response type pair and a request sent with those types is answered by it.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Genetec.Sdk.Workflows
{
    public class RequestCompletion<T>
    {
        private readonly TaskCompletionSource<T> m_response = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        public void SetResponse(T response) => m_response.TrySetResult(response);

        internal Task<T> Response => m_response.Task;
    }

    public class RequestManager
    {
        private readonly ConcurrentDictionary<(Type, Type), Delegate> m_handlers = new ConcurrentDictionary<(Type, Type), Delegate>();

        public void AddRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
        {
            m_handlers[(typeof(TRequest), typeof(TResponse))] = handler;
        }

        /// <summary>Sends the request to its handler and waits for the response (30 s unless told otherwise).</summary>
        public TResponse SendRequest<TRequest, TResponse>(TRequest request, TimeSpan? timeout = null)
        {
            if (!m_handlers.TryGetValue((typeof(TRequest), typeof(TResponse)), out var handler))
            {
                throw new InvalidOperationException($"No handler for {typeof(TRequest).Name} -> {typeof(TResponse).Name}");
            }
            var completion = new RequestCompletion<TResponse>();
            ((Action<TRequest, RequestCompletion<TResponse>>)handler)(request, completion);
            if (!completion.Response.Wait(timeout ?? TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException($"No response to {typeof(TRequest).Name}");
            }
            return completion.Response.Result;
        }
    }
}
