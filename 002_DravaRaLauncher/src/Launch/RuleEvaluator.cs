/*
 * Decides from its rule list whether a library or conditional argument applies on this machine,
 * matching each rule's feature, operating system and architecture conditions.
 */
using DravaRa.Launcher.Platform;

namespace DravaRa.Launcher.Launch;

/// <summary>Evaluates Mojang argument/library rules for the current platform.</summary>
internal static class RuleEvaluator
{
    public static bool Allows(List<RuleInfo>? rules)
    {
        if (rules is null || rules.Count == 0)
        {
            return true;
        }

        // Rules run in order and the last matching one decides, so no match means disallowed.
        // Example: allow, then disallow for os osx, gives false on osx and true elsewhere.
        var allowed = false;
        foreach (var rule in rules)
        {
            if (Matches(rule))
            {
                allowed = string.Equals(rule.Action, "allow", StringComparison.OrdinalIgnoreCase);
            }
        }

        return allowed;
    }

    private static bool Matches(RuleInfo rule)
    {
        // Feature flags (demo, custom resolution, …) are never enabled by this launcher.
        if (rule.Features is { Count: > 0 } && rule.Features.Values.Any(enabled => enabled))
        {
            return false;
        }

        // A rule with no os condition matches any platform.
        if (rule.Os is null)
        {
            return true;
        }

        if (!string.IsNullOrEmpty(rule.Os.Name)
            && !string.Equals(rule.Os.Name, PlatformInfo.MojangOsName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The architecture matches when it equals any alias of the current one.
        if (!string.IsNullOrEmpty(rule.Os.Arch)
            && !PlatformInfo.MojangArchAliases.Contains(rule.Os.Arch, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }
}
