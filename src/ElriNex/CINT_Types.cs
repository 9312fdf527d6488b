namespace ElriNex
{
    /// <summary>
    /// Offset of each installed language's block of texts in the string resources.
    /// </summary>
    public enum CINT_LANG_TYPES
    {
        LANG_EN = 0,
        LANG_DE = 100,
        LANG_FR = 200,
        LANG_IT = 300,
        LANG_ES = 400,
        LANG_ZH_CN = 500,
        LANG_JA = 600,
        LANG_KO = 700,
        LANG_PT_BR = 800,
        LANG_RU = 900,
        LANG_PL = 1000,
        LANG_HU = 1100,
        LANG_TR = 1200,
        LANG_VI = 1300
    }

    /// <summary>
    /// Base ids of the localized texts; a language's offset is added to each.
    /// </summary>
    public enum CINT_LOCALIZE_TXT
    {
        strLocLoginUserName = 100,
        strLocQCOnCallInstallReqWarning = 101,
        strLocPreferencesLoginFailedRetry = 102,
        ApplicationStatus = 103,
        strLocLoadUpdateMsg = 104,
        strLocUpdatedNotApplied = 105,
        strLocUpdatedApplied = 106,
        strLocPanelServer = 107,
        strLocDatabase = 108,
        strLocLatestVersionNoUpdate = 115,
        strLocInvalidVersion = 116,
        strLocNoFileFound = 117,
        strLocInstallDirectoryNotFound = 118
    }
}
