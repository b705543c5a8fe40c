namespace DropToPhone;

/// <summary>The product's name and links, as the web pages show them.</summary>
internal static class AppInfo
{
    public const string DisplayName = "Casey's Drop to Phone";
    public const string WebsiteUrl = "https://droptophone.example";
    public const string PrivacyPolicyUrl = "https://droptophone.example/PRIVACY_POLICY.html";
}
