/*
 * The three outcomes of LicenseManager's evaluation: a running trial, a valid key, or neither.
 */
namespace SqlAssistant.Core.Licensing
{
    public enum LicenseState
    {
        Trial,
        Licensed,
        Expired
    }
}
