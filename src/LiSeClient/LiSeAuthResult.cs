namespace AutoBak2.LiSeClient;

/// <summary>
/// Outcome of a single activation or validation attempt, with a message for the user.
/// </summary>
public sealed record LiSeAuthResult(
    bool Success,
    string Message
);
