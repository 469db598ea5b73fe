using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the last lines of a log in a Text.
/// </summary>
public class SC_RollingLogBuffer : MonoBehaviour
{
    [SerializeField] Text logText;
    [SerializeField] int maxLines = 8;

    readonly Queue<string> lines = new Queue<string>();

    /// <summary>
    /// Adds a line, dropping the oldest once there are more than maxLines.
    /// </summary>
    public void Log(string message)
    {
        lines.Enqueue(message);
        while (lines.Count > maxLines) { lines.Dequeue(); }
        if (logText != null) { logText.text = string.Join("\n", lines); }
    }
}
