using System.Security.Authentication;

namespace FastShare;

/// <summary>
/// A reason people can act on for the failures a transfer meets often. Anything else keeps its
/// own message unchanged, which is how callers tell a translated reason from a raw one.
/// </summary>
public static class FailureText
{
    public static string Of(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.NotFound } => "Not found on the other PC (moved or deleted)",
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "The other PC does not allow this",
        HttpRequestException { StatusCode: HttpStatusCode.Locked } => "In use by a program on the other PC",
        HttpRequestException { StatusCode: HttpStatusCode.Conflict } => "Changed on the other PC while it was being sent - Retry failed files",
        HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError } => "The other PC could not send it (a problem on its side)",
        HttpRequestException { InnerException: AuthenticationException } => "The other PC's identity did not match - reconnect with its code",
        HttpRequestException { InnerException: IOException { InnerException: SocketException } }
            or IOException { InnerException: SocketException } => "The connection to the other PC was lost",
        // Disk full on Windows (ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL) and ENOSPC elsewhere.
        IOException { HResult: unchecked((int)0x80070027) or unchecked((int)0x80070070) or 28 } => "Not enough free space on this PC",
        PathTooLongException => "The name is too long for this PC",
        UnauthorizedAccessException => "Access denied (no permission, or the file is read-only)",
        _ => ex.Message,
    };
}
