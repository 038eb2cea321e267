/*
 * Plays a clip loaded from Resources by path through the single UI AudioSource, replacing the
 * previous clip.
 */
using UnityEngine;

public class AudioSvc : MonoBehaviour
{
    public AudioSource uiAudio;

    public void PlayUIAudio(string path)
    {
        AudioClip au = Resources.Load<AudioClip>(path);
        uiAudio.clip = au;
        uiAudio.Play();
    }
}
