/*
 * Keeps a locally installed game build in step with a remote copy and starts it on request. Start
 * wires up the UI and begins an hourly loop. Each pass fetches a remote version string and
 * compares it with version.txt inside the extracted folder. If they differ, it downloads a zip,
 * waits until no client process runs, replaces the folder, extracts it and marks the executable as
 * runnable. The state field changes only through GetProgressStateText, so each label update also
 * sets the state that MayLaunch polls to enable the button.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Application = UnityEngine.Application;

public class Launcher : MonoBehaviour
{
    string downloadVersionUrl = "https://game-downloads.example/download/version.txt";
    string downloadUrl = "https://game-downloads.example/download/WOP_Linux.zip";
    string execName = "WOP.x86_64";

    ProgressBar progressBar;
    Label progressBarLabel;
    Button actionButton;

    string downloadPath;
    string extractPath;
    /// <summary>
    /// Holds a ProgressState value as an int; it is written only as a side effect of
    /// GetProgressStateText.
    /// </summary>
    int state = (int)ProgressState.INITIALIZING;

    void Start()
    {
        // The zip is temporary and is deleted right after extraction; the extracted folder is what
        // persists between runs.
        downloadPath = Path.Combine(Application.persistentDataPath, "game_build.zip");
        extractPath = Path.Combine(Application.persistentDataPath, "game_build");

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        progressBar = root.Q<ProgressBar>("ProgressBar");
        actionButton = root.Q<Button>("ActionButton");

        actionButton.clicked += LaunchProcess;

        // hover effect
        actionButton.RegisterCallback<MouseEnterEvent>(mouseEvent => {
            actionButton.style.color = Color.yellow;
        });
        actionButton.RegisterCallback<MouseLeaveEvent>(mouseEvent => {
            actionButton.style.color = Color.white;
        });

        // for action button enable/disable
        actionButton.schedule.Execute(() => {
            // Polled every 100 ms because a client starting or exiting raises no UI event; the
            // button is enabled only while the state is READY and no client process exists.
            actionButton.SetEnabled(MayLaunch());
        }).Every(100);

        // A null name matches the first Label inside the progress bar, which is the label whose
        // text the coroutines rewrite.
        progressBarLabel = progressBar.Q<Label>(null);

        StartCoroutine(DownloadLoop());
    }

    // coroutine for checking and downloading a new version to the client
    IEnumerator DownloadLoop()
    {
        // One pass runs at startup, then one after each hour.
        while (true)
        {
            // download process
            yield return StartCoroutine(DownloadAndCheckVersion());

            // wait 1 hour before check again
            yield return new WaitForSeconds(60 * 60);
        }
    }

    bool IsCurrentVersion(string version)
    {
        // A missing folder, a missing version.txt or any text mismatch all count as out of date.
        // The comparison is exact, so even a trailing newline that differs triggers a full
        // download.
        if (!Directory.Exists(extractPath))
        {
            return false;
        }

        string versionLocalPath = Path.Combine(extractPath, "version.txt");
        if (File.Exists(versionLocalPath))
        {
            string localVersion = File.ReadAllText(versionLocalPath);
            if (localVersion != version)
            {
                return false;
            }
        }
        else
        {
            return false; // or no version file
        }

        return true;
    }

    bool MayLaunch()
    {
        return state == (int)ProgressState.READY && !IsClientRunning();
    }

    IEnumerator DownloadAndCheckVersion()
    {
        progressBarLabel.text = GetProgressStateText((int)ProgressState.CHECKING_VERSION);

        using UnityWebRequest www = UnityWebRequest.Get(downloadVersionUrl);
        UnityWebRequestAsyncOperation operation = www.SendWebRequest();

        while (!operation.isDone)
        {
            yield return null; // wait until done
        }

        if (www.result != UnityWebRequest.Result.Success)
        {
            // There is no retry before the next hourly pass, and the state leaves the button
            // disabled until then.
            progressBarLabel.text = GetProgressStateText((int)ProgressState.ERROR_VERSION);
            yield break;
        }
        
        // compare downloaded version with local version
        if (!IsCurrentVersion(www.downloadHandler.text))
        {
            // Started without yield, so the loop's one-hour wait begins while the download is
            // still running.
            StartCoroutine(DownloadClient());
        }
        else
        {
            progressBarLabel.text = GetProgressStateText((int)ProgressState.READY);
            progressBar.value = 100;
        }
    }

    IEnumerator DownloadClient()
    {
        progressBarLabel.text = GetProgressStateText((int)ProgressState.DOWNLOADING);

        using UnityWebRequest www = UnityWebRequest.Get(downloadUrl);
        UnityWebRequestAsyncOperation operation = www.SendWebRequest();

        while (!operation.isDone)
        {
            // only 80% for network download / 20% for installing
            progressBar.value = www.downloadProgress * 100.0f;
            // Network progress fills only the first 80 percent. For example, a downloadProgress of
            // 0.5 gives 50, then 40, shown as "downloading.. (40%)". The bar jumps to 100 after
            // installing.
            progressBar.value = progressBar.value * 0.8f;
            progressBarLabel.text = GetProgressStateText((int)ProgressState.DOWNLOADING) + " (" + progressBar.value.ToString("0") + "%)";

            yield return null; // wait until done
        }

        if (www.result != UnityWebRequest.Result.Success)
        {
            progressBarLabel.text = GetProgressStateText((int)ProgressState.ERROR_DOWNLOAD);
            yield break;
        }

        progressBarLabel.text = GetProgressStateText((int)ProgressState.INSTALLING);

        // Waits once a second for any running client to exit, because the folder holding its
        // executable is deleted next.
        while (IsClientRunning())
        {
            yield return new WaitForSeconds(1);
        }

        if (Directory.Exists(extractPath))
        {
            // ExtractToDirectory without an overwrite flag throws if a target file already exists,
            // so the old build must be gone first.
            Directory.Delete(extractPath, true);
        }

        // get downloaded bytes
        byte[] zipFile = www.downloadHandler.data;

        // The bytes go to disk because ExtractToDirectory reads from a file path.
        File.WriteAllBytes(downloadPath, zipFile);
        ZipFile.ExtractToDirectory(downloadPath, extractPath);
        File.Delete(downloadPath);

        // Runs before READY is set, so the button cannot enable before the executable bit is in
        // place.
        FixPermissionsProcess();

        progressBar.value = 100;

        progressBarLabel.text = GetProgressStateText((int)ProgressState.READY);
    }

    bool IsClientRunning()
    {
        // Matches by process name only, so a process with that name from any location counts as a
        // running client.
        Process[] processes = Process.GetProcessesByName(execName);
        return processes.Length > 0;
    }

    void LaunchProcess()
    {
        Process process = new Process();

        string processPath = Path.Combine(extractPath, execName);

        process.StartInfo.FileName = processPath;
        process.StartInfo.WorkingDirectory = extractPath;
        process.StartInfo.UseShellExecute = true;
        process.Start();
    }

    void FixPermissionsProcess()
    {
        string processPath = Path.Combine(extractPath, execName);

        // set chmod +x via command process
        Process fixPermissions = new Process
        {
            StartInfo =
            {
                FileName = "chmod",
                Arguments = "+x \"" + processPath + "\"",
                CreateNoWindow = true,
                UseShellExecute = false
            }
        };
        fixPermissions.Start();
        // Blocks until chmod finishes, which keeps the permission change ahead of the READY state.
        fixPermissions.WaitForExit();
    }
    
    string GetProgressStateText(int state)
    {
        // Sets the shared state even when the caller only wants the text. A value outside the enum
        // still sets the state and returns an empty string.
        this.state = state;
        switch (state)
        {
            case (int)ProgressState.INITIALIZING:
                return "initializing..";
            case (int)ProgressState.CHECKING_VERSION:
                return "checking version..";
            case (int)ProgressState.DOWNLOADING:
                return "downloading..";
            case (int)ProgressState.INSTALLING:
                return "installing..";
            case (int)ProgressState.ERROR_DOWNLOAD:
                return "error: download network";
            case (int)ProgressState.ERROR_VERSION:
                return "error: version network";
            case (int)ProgressState.READY:
                return "ready";
            default:
                return "";
        }
    }

    enum ProgressState
    {
        INITIALIZING = 0,
        CHECKING_VERSION = 1,
        DOWNLOADING = 2,
        INSTALLING = 3,
        ERROR_DOWNLOAD = 4,
        ERROR_VERSION = 5,
        READY = 6
    }
}
