using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a value between 0 and 1 as a fill.
/// </summary>
public class SC_ProgressBar : MonoBehaviour
{
    [SerializeField] Image fill;

    /// <summary>
    /// Fills the bar to value01.
    /// </summary>
    public void SetControlValue(float value01)
    {
        if (fill != null) { fill.fillAmount = Mathf.Clamp01(value01); }
    }
}
