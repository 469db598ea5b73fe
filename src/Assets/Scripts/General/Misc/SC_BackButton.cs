using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Simple script to go back to the main menu when a return button is clicked.
/// </summary>
public class SC_BackButton : MonoBehaviour
{
    /// <summary>
    /// The button.
    /// </summary>
    public Button backBtn;


    /// <summary>
    /// Returns you to the main menu.
    /// </summary>
    public void BackBtnClicked()
    {
        SC_SceneControl.ReturnToMainMenu();
    }


    /// <summary>
    /// Adds the BackBtnClicked to the buttons onclick.
    /// </summary>
    private void OnEnable()
    {
        // Registering here and removing in OnDisable keeps repeated enable and disable cycles from
        // stacking duplicate listeners on the button.
        if (backBtn != null) { backBtn.onClick.AddListener(BackBtnClicked); }
    }


    /// <summary>
    /// Removes the BackBtnClicked from the buttons onclick.
    /// </summary>
    private void OnDisable()
    {
        // This must remove the same method group that OnEnable added.
        if (backBtn != null) { backBtn.onClick.RemoveListener(BackBtnClicked); }
    }
}
