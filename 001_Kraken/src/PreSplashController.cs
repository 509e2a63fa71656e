/*
 * Gates entry to the Splash scene on Android until the main expansion (OBB) file exists and can be
 * read. On other platforms it moves on at once. If external storage is unavailable, it shows a
 * message and stops there. If the file is missing or unreadable, it records the reason, asks
 * GooglePlayDownloader to fetch it, shows a download screen, and polls every quarter second until
 * the file can be read. Both the startup check and the poll call MoveToNextScene, and the
 * movingToNextScene flag makes the scene load happen only once.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;

public class PreSplashController : MonoBehaviour
{
    public Text status;
    public Button downloadButton;
    public Image spinner;

    bool nativeActivityStarted;
    Coroutine checkCoroutine;

    bool movingToNextScene;

    void Start()
    {
        // Non-Android builds skip the expansion check and go straight to Splash.
        if (Application.platform != RuntimePlatform.Android)
        {
            Debug.Log("PreSplash: Non-Android moving to Splash");
            MoveToNextScene();
            return;
        }


        string appExpansionFilePath = GooglePlayDownloader.GetExpansionFilePath();

        // A null path ends the flow here: a message screen with no download button and no polling.
        if (appExpansionFilePath == null)
        {
            ShowMessageScreen((string)new LocalizedString("External storage is not available!"));
            Fabric.Answers.Answers.LogCustom("OBB_ExternalStorageNotAvailable");
        }
        else
        {
            string mainOBBPath = GooglePlayDownloader.GetMainOBBPath(appExpansionFilePath);
            // Both conditions must hold; an OBB that exists but cannot be read is treated like a
            // missing one.
            if (mainOBBPath != null && GooglePlayDownloader.CanReadMainObbFile())
            {
                Fabric.Answers.Answers.LogCustom("OBB_Exists");
                Debug.Log("PreSplash: Expansion files found, moving to Splash");
                MoveToNextScene();
            }
            else
            {
                // The first branch that matches decides which analytics event records why a
                // download is needed.
                if (mainOBBPath == null)
                {
                    Fabric.Answers.Answers.LogCustom("OBB_NotDownloaded");
                }
                else if(!GooglePlayDownloader.CanReadMainObbFile())
                {
                    Fabric.Answers.Answers.LogCustom("OBB_PermissionsRequired");
                }

                OpenOBBDownloader();
                ShowDownloadScreen();

                // Starts at most one polling loop.
                if (checkCoroutine == null)
                {
                    checkCoroutine = StartCoroutine(CheckObbExists());
                }
            }
        }
    }

    void ShowLoadingScreen(string statusMessage)
    {
        status.text = statusMessage;
        spinner.gameObject.SetActive(true);
        downloadButton.gameObject.SetActive(false);
    }

    void ShowMessageScreen(string message)
    {
        status.text = message;
        spinner.gameObject.SetActive(false);
        downloadButton.gameObject.SetActive(false);
    }

    void ShowDownloadScreen()
    {
        status.text = (string)new LocalizedString("Additional files are required to play the game.");
        spinner.gameObject.SetActive(false);
        downloadButton.gameObject.SetActive(true);
    }

    public void OpenOBBDownloader()
    {
        GooglePlayDownloader.FetchOBB();
    }

    void MoveToNextScene()
    {
        // Guards against a second scene load and a second OBB_Success event, which non-Android
        // builds also log.
        if(!movingToNextScene)
        {
            ShowLoadingScreen((string)new LocalizedString("Loading, please wait..."));
            StartCoroutine(MoveToNextSceneCoroutine());
            movingToNextScene = true;

            Fabric.Answers.Answers.LogCustom("OBB_Success");
        }
    }

    IEnumerator MoveToNextSceneCoroutine()
    {
        AsyncOperation operation = SceneManager.LoadSceneAsync("Splash");
        // Yields each frame until the asynchronous load of Splash completes, which replaces this
        // scene.
        while (!operation.isDone)
        {
            yield return null;
        }
    }

    IEnumerator CheckObbExists()
    {
        // Re-reads the expansion path on every pass because storage may become available after
        // Start.
        while (true)
        {
            string expPath = GooglePlayDownloader.GetExpansionFilePath();
            string mainObbPath = GooglePlayDownloader.GetMainOBBPath(expPath);
            bool canReadMainObbFile = GooglePlayDownloader.CanReadMainObbFile();

            if (mainObbPath != null && canReadMainObbFile)
            {
                Debug.LogFormat("Expansion file at {0} is found and can be read.  Moving to next scene", mainObbPath);
                MoveToNextScene();
                break;
            }

            // Realtime wait, so a time scale of zero does not stall the polling.
            yield return new WaitForSecondsRealtime(0.25f);
        }

        // Only reached after a successful check, since the loop has no other exit.
        checkCoroutine = null;
    }
}
