/*
 * Result codes for a pinning rule check, grouped by the prefixes OK_, E_ and W_ and numbered
 * consecutively from zero.
 */
namespace PKIPinningSubsystem
{
    enum RuleResultCode
    {
        OK_PINNED = 0,
        OK_EXCEPTION_PUBLICKEY = 1,
        OK_EXCEPTION_OTHERS = 2,
        OK_NOT_FOUND = 3,
        E_INVALID_CN_OR_SAN = 4,
        E_EXPIRED_PINNED_RULE_FOUND = 5,
        E_SIGN_OR_PKL_UNDEFINED = 6,
        E_RULE_CONFIG_NOT_CORRECT = 7,
        W_NOT_PINNED = 8,
        W_DISALLOWED_KEY_LENGTH = 9,
        W_DISALLOWED_DIGEST = 10,
        W_DISALLOWED_COUNTRY = 11
    }
}
