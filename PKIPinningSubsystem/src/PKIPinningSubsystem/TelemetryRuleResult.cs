/*
 * Telemetry outcomes for a rule check, with None as zero.
 */
namespace PKIPinningSubsystem
{
    enum TelemetryRuleResult
    {
        None = 0,
        RuleNotPinnedInMSList = 1,
        RuleValidForOtherTopTLD = 2,
        RuleSuspExt = 3,
        RuleNoEKU = 4
    }
}
