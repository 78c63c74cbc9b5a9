namespace Quaretix.InShop.Modules
{
    /// <summary>
    /// Content security policy of a template folder: which domain a linked resource is trusted
    /// under.
    /// </summary>
    public interface IDirContentSecurityPolicy
    {
        /// <summary>The trusted domain (or pattern) covering the link; null when the link is not trusted.</summary>
        string GetTrustworthyDomain(string linkUrl);
    }
}
