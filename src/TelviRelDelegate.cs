/*
 * Declares the callback that receives a request's XML reply once asynchronous processing finishes.
 */
namespace TelviRel {

    /// <summary>
    /// Runs on the background worker thread, and gets an empty string when the request fails or its
    /// root element matches no handler.
    /// </summary>
    public delegate void SocratesRequestCompleted(string message);

}
