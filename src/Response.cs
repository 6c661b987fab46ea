/*
 * Carries one call's outcome as three plain strings: status, error and message.
 */
namespace GalveLio
{
    public class Response
    {
        public string Status { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
    }
}
