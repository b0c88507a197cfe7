// Stand-in for the game client: the build turns it into StreamingAssets/Managed/ClientDLL.bytes, which
// UpdateWorker loads once the update is done. It only says that it started, then ends the frame loop.
using UnityEngine;

public class Driver : MonoBehaviour
{
    void Start()
    {
        Debug.Log("Driver: the game client started");
        Application.Quit();
    }
}
