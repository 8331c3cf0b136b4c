/*
 * Defines a contract for uploading roster data and for fetching results by token, along with the
 * kinds of result data a fetch can ask for.
 */
namespace Safe.API
{
    interface IAdapter
    {
        string UploadRoster(string rosterName, string rosterData, string key, bool overwrite, string rosterCategories);

        string GetResults(string token, DataKey dataKey, string key);
    }

    /// <summary>
    /// The adapter sends these by member name, not number, so renaming a member changes the request
    /// while renumbering does not.
    /// </summary>
    public enum DataKey
    {
        Status = 0,
        Feedback = 1,
        HundredPointAlertness = 2,
        SamnPerelliAlertness = 3,
        KarolinskaAlertness = 4,
        KarolinskaProbability = 5,
        VigilanceDegradation = 6,
        ComplexReactionDegradation = 7,
        PercentageMissedResponses = 8,
        SleepPeriods = 9,
        Schedule = 10,
        TimeAboveThreshold = 11,
        TableOfScheduleDetailsIds = 12
    }
}
