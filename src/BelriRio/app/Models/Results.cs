/*
 * Defines the possible outcomes of login and registration attempts.
 */
namespace BelriRio;

public enum LoginResult
{
    Ok,
    NoSuchAccount,
    WrongPassword,
    Invalid,
    Locked,
    Unreachable,
}

public enum RegisterResult
{
    Created,
    NameTaken,
    Invalid,
    Unreachable,
}
