/*
 * Reports tutorial progress to the server: whether the first download finished, and the current
 * stage of a tutorial track. Both calls send their values as given and ask the remote client to
 * attach the user id. Only ReportDownloadStep lets the success callback be omitted.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JALMELIO;

public class TutorialManager : BaseManager
{
    // 记录下载步骤是否已完成
    public static void ReportDownloadStep(bool downloadFinished, RemoteSuccessCallback<JObject> success = null, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        var _args = new Dictionary<string, object>
        {
            { "finished", downloadFinished },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/tutorial/set_first_download/", _args, success, failure, retry, needsUserId: true);
    }

    // 记录当前教程步骤
    public static void ReportTutorialStage(int tutorialTrack, int tutorialStage, RemoteSuccessCallback<JObject> success, RemoteFailureCallback<JObject> failure = null, bool retry = true)
    {
        // Track and stage are always sent together, so each stage number is reported against the
        // given track.
        var _args = new Dictionary<string, object>
        {
            { "tutorial_track", tutorialTrack },
            { "tutorial_stage", tutorialStage },
        };
        KrakenApplication.Instance.remoteClient.PerformRemoteCall("game/tutorial/set_tutorial_stage/", _args, success, failure, retry, needsUserId: true);
    }
}
