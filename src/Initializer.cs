/*
 * Loads the scene named "GSPro" as soon as this object wakes, replacing the current scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class Initializer : MonoBehaviour
{
    private void Awake()
    {
        SceneManager.LoadScene("GSPro");
    }
}
