/*
 * Options store: news and help-centre URLs, the show-at-startup flag and a once-saved patch
 * secret.
 */
namespace CyvaRo.DataAccess
{
    public interface IDatabaseHelper
    {
        string GetNewsURL();
        bool GetShowWhenStartupValue();
        bool SaveShowWhenStartupValue(bool show);
        void SavePatchSecret();
        bool IsFirstInstall();
        string GetHelpCentreURL();
    }
}
