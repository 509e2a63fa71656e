// Stand-in for the Elias adaptive music engine's Unity player (EliasPlayer): keeps whether it runs and the action presets run; plays no sound.
using System.Collections.Generic;
using UnityEngine;

public class EliasPlayer : MonoBehaviour
{
    private readonly List<string> presetsRun = new List<string>();

    public bool IsRunning { get; private set; }

    public bool StartElias()
    {
        if (IsRunning)
        {
            return false;
        }
        IsRunning = true;
        presetsRun.Clear();
        return true;
    }

    public void Stop()
    {
        IsRunning = false;
    }

    /// <summary>Runs a preset of the music (a theme, level and so on); only a running player takes one.</summary>
    public bool RunActionPreset(string presetName, bool waitForEndOfBar)
    {
        if (!IsRunning || string.IsNullOrEmpty(presetName))
        {
            return false;
        }
        presetsRun.Add(presetName);
        return true;
    }
}
