using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// A box that asks to confirm or cancel an action.
/// </summary>
public class SC_BleConfirmBox : MonoBehaviour
{
    [SerializeField] Text popupText;
    [SerializeField] Button confirmBtn;
    [SerializeField] Button cancelBtn;

    /// <summary>
    /// Invoked when the confirm button is clicked.
    /// </summary>
    public UnityEvent ConfirmClicked = new UnityEvent();

    /// <summary>
    /// Invoked when the cancel button is clicked.
    /// </summary>
    public UnityEvent CanceledClicked = new UnityEvent();

    /// <summary>
    /// The question in the box.
    /// </summary>
    public string PopupText
    {
        set { if (popupText != null) { popupText.text = value; } }
    }

    void OnEnable()
    {
        if (confirmBtn != null) { confirmBtn.onClick.AddListener(ConfirmClicked.Invoke); }
        if (cancelBtn != null) { cancelBtn.onClick.AddListener(CanceledClicked.Invoke); }
    }

    void OnDisable()
    {
        if (confirmBtn != null) { confirmBtn.onClick.RemoveListener(ConfirmClicked.Invoke); }
        if (cancelBtn != null) { cancelBtn.onClick.RemoveListener(CanceledClicked.Invoke); }
    }
}
