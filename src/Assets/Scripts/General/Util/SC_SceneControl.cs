using UnityEngine.SceneManagement;

/// <summary>
/// Switches between SenseCom's scenes.
/// </summary>
public static class SC_SceneControl
{
    /// <summary>
    /// SenseCom's scenes, named as in the build.
    /// </summary>
    public enum SCScene
    {
        MainMenu,
    }

    /// <summary>
    /// Loads the scene of that name.
    /// </summary>
    public static void GoToScene(SCScene scene)
    {
        SceneManager.LoadScene(scene.ToString());
    }

    /// <summary>
    /// Loads the main menu.
    /// </summary>
    public static void ReturnToMainMenu()
    {
        GoToScene(SCScene.MainMenu);
    }
}
