/*
 * The constructor starts listening and answers the first request on a callback thread with a fixed
 * status and UTF-8 body, recording its raw URL. Later requests get no answer. Dispose closes the
 * listener, freeing the prefix for the next test.
 */
using System;
using System.Net;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Answers one request on the prefix with the given status and body, and keeps its URL.
    /// </summary>
    sealed class TestProvider : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public string RequestUrl { get; private set; }

        public TestProvider(string prefix, int status, string body)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            // Only one context is requested, which is why each provider serves a single request.
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                // Set on the callback thread; tests read it only after their request has been
                // answered.
                RequestUrl = context.Request.RawUrl;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }, null);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
