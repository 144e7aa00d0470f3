/*
 * Plays the serialized ready clip once, through the serialized audio source, when PlayReadySound
 * is called.
 */
using UnityEngine;

public class AudioPlayer : MonoBehaviour
{
    [SerializeField]
    private AudioSource audioSource;
    [SerializeField]
    private AudioClip readyClip;

    public void PlayReadySound()
    {
        audioSource.PlayOneShot(readyClip);
    }
}
