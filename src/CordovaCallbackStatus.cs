/*
 * Enumerates callback result codes, with NO_RESULT at zero and each later member numbered one
 * higher than the one before.
 */
namespace CordovaApp.Windows
{
    public enum CordovaCallbackStatus
    {
        NO_RESULT = 0,
        OK,
        CLASS_NOT_FOUND_EXCEPTION,
        ILLEGAL_ACCESS_EXCEPTION,
        INSTANTIATION_EXCEPTION,
        MALFORMED_URL_EXCEPTION,
        IO_EXCEPTION,
        INVALID_ACTION,
        JSON_EXCEPTION,
        ERROR
    }
}
