/*
 * Carries an installer error as a code plus a user-facing message. That message also becomes the
 * base Exception message, and an optional technical context travels alongside it. Coded is a
 * factory equivalent to the constructor.
 */
namespace DboCertSetup.Core.Errors;

/// <summary>Пользовательские ошибки установщика с кодом (Coded).</summary>
public sealed class AppException : Exception
{
    public string Code { get; }

    public string UserMessage { get; }

    public string? TechnicalContext { get; }

    public AppException(string code, string userMessage, string? technicalContext = null)
        : base(userMessage)
    {
        Code = code;
        UserMessage = userMessage;
        TechnicalContext = technicalContext;
    }

    public static AppException Coded(
        string code,
        string userMessage,
        string? technicalContext = null)
        => new(code, userMessage, technicalContext);
}
