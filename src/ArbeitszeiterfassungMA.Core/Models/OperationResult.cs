/*
 * Carries success or failure plus a message. Instances come only from Ok and Fail because the
 * setters are private.
 */
namespace ArbeitszeiterfassungMA.Models
{
    public sealed class OperationResult
    {
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public static OperationResult Ok(string message)
        {
            return new OperationResult { Success = true, Message = message };
        }

        public static OperationResult Fail(string message)
        {
            return new OperationResult { Success = false, Message = message };
        }
    }
}
