/*
 * Base class for the game systems: InitSys caches the AudioSvc found on the same object for the
 * subclasses to use.
 */
using UnityEngine;

public class SystemRoot : MonoBehaviour
{
    protected AudioSvc audioSvc;

    public virtual void InitSys()
    {
        audioSvc = GetComponent<AudioSvc>();
    }
}
