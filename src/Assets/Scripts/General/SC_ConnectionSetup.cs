using SGCore;
using UnityEngine;

/// <summary>
/// Starts SenseCom's SenseGlove connections, and disposes them on request.
/// </summary>
public class SC_ConnectionSetup : MonoBehaviour
{
    /// <summary>
    /// Stops the SenseGlove connections.
    /// </summary>
    public void DisposeSG()
    {
        SGConnect.Dispose();
    }

    void Start()
    {
        SGConnect.Init();
    }
}
