namespace Google.Hpe.Utils;

/// <summary>Makes personal data fit for logs.</summary>
public static class PiiObfuscator
{
    /// <summary>
    /// The address with all of its local part but the first character hidden, e.g.
    /// <c>j***@example.com</c>.
    /// </summary>
    public static string Obfuscate(string email)
    {
        int at = email.IndexOf('@');
        string domain = at < 0 ? "" : email.Substring(at);
        return (email.Length == 0 ? "" : email.Substring(0, 1)) + "***" + domain;
    }
}
