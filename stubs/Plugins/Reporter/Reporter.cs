// Stand-in for the "Unity Logs Viewer" Reporter: collects the log while it lives; doShow shows it (to the console here).
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    private static Reporter instance;

    private readonly List<string> logs = new List<string>();

    public bool show { get; private set; }

    /// <summary>The reporter of the running game, made on first use.</summary>
    public static Reporter Instance
    {
        get
        {
            if (instance == null)
            {
                GameObject go = new GameObject("Reporter");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Reporter>();
            }
            return instance;
        }
    }

    public void doShow()
    {
        show = true;
        lock (logs)
        {
            System.Console.WriteLine("---- Reporter: " + logs.Count + " log entries ----");
            foreach (string entry in logs)
            {
                System.Console.WriteLine(entry);
            }
        }
    }

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        Application.logMessageReceivedThreaded += OnLog;
    }

    private void OnDestroy()
    {
        Application.logMessageReceivedThreaded -= OnLog;
    }

    private void OnLog(string condition, string stackTrace, LogType type)
    {
        lock (logs)
        {
            logs.Add(type + ": " + condition);
        }
    }
}
