/*
 * Declares a release text constant and two three-valued enumerations, Provider and Verdict.
 */
namespace Ralvenor.Core
{
    /// <summary>Release identifier.</summary>
    public static class Version { public const string Text = "0.7.0-ralvenor.12"; }

    public enum Provider { Claude, Codex, Antigravity }
    public enum Verdict { Ok, Confirm, Deny }
}
