/*
 * Carries a verification outcome: a validity flag and error text.
 */
namespace AutoBak2.LiSeClient;

public sealed record JwtVerifyResult(
    bool Valid,
    string Error
);
