namespace Launcher.Core.Authentication;

/// <summary>The backend answered with a non-success status.</summary>
public sealed class PellaTiaApiException : Exception
{
    public PellaTiaApiException(int statusCode, string? body)
        : base($"The PellaTia backend answered {statusCode}.")
    {
        StatusCode = statusCode;
        Body = body;
    }

    public int StatusCode { get; }

    /// <summary>The raw response body, null when it was empty.</summary>
    public string? Body { get; }
}
